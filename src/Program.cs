/*
 * Entry point: CreateHostBuilder turns on Dapper's underscore column matching for the whole
 * process before building the default host with Startup, and Main builds and runs it until
 * shutdown.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

namespace Belbeno.Oik.Web
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            // Dapper fills plan_tma into PlanTma, user_id into UserId and so on.
            Dapper.DefaultTypeMap.MatchNamesWithUnderscores = true;
            return Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder => webBuilder.UseStartup<Startup>());
        }
    }
}

/*
 * Starts the real host built by Program, with no test overrides, to show that the licence refusal
 * stops it. It also checks how TmStartup joins host and server names into connection strings.
 * Standard error is redirected to a StringWriter before the host is built, so the refusal message
 * can be read back afterwards.
 */
using System;
using System.Threading.Tasks;
using Belbeno.Oik.Web.Infrastructure.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Belbeno.Oik.Web.Tests
{
    [Collection("oik")]
    public class StartTests
    {
        [Fact]
        public async Task RealStartStopsOnLicenceRefusal()
        {
            var errors = new System.IO.StringWriter();
            Console.SetError(errors);
            // Port 0 lets the system pick any free port to listen on.
            using var host = Program.CreateHostBuilder(new[] { "--urls", "http://127.0.0.1:0" }).Build();
            var lifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();
            var stopping = new TaskCompletionSource();
            // Registered before StartAsync, so a stop request raised during start-up is still
            // caught.
            lifetime.ApplicationStopping.Register(() => stopping.TrySetResult());
            try
            {
                await host.StartAsync();
            }
            catch (OperationCanceledException)
            {
                // The host gives up starting once TmStartup has asked it to stop.
            }
            // Waits up to 30 seconds for the stop request, then stops the host so its resources
            // are released before the output is checked.
            await stopping.Task.WaitAsync(TimeSpan.FromSeconds(30));
            await host.StopAsync();
            Assert.Contains("Лицензионный файл запрещает использование Веб-Клиент10", errors.ToString());
        }

        [Fact]
        public void ConnectionStrings()
        {
            var config = new OikConfig { Host = "a", Tm = "T", Rb = "R", BackupHost = "", BackupTm = "U", BackupRb = "V" };
            // With an empty BackupHost the result is just host\name. Once a backup host is set,
            // its own host\name follows in braces.
            Assert.Equal("a\\T", TmStartup.CreateTmConnectionString(config));
            Assert.Equal("a\\R", TmStartup.CreateRbConnectionString(config));
            config.BackupHost = "b";
            Assert.Equal("a\\T{b\\U}", TmStartup.CreateTmConnectionString(config));
            Assert.Equal("a\\R{b\\V}", TmStartup.CreateRbConnectionString(config));
        }
    }
}

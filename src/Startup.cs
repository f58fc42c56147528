/*
 * Wires the web host: framework services, JWT authentication with permission policies, the native
 * TM APIs as singletons, and the hosted services that connect to and serve the servers.
 * ConfigureServices runs before Configure and stores the security settings that Configure later
 * reads. Configure builds the middleware pipeline: error handling, compression and static files,
 * API docs, routing, authentication, authorization and controllers. It ends with the single-page
 * client, which handles requests that earlier steps leave unhandled.
 */
using System.Text;
using AutoMapper;
using FluentValidation.AspNetCore;
using Belbeno.Oik.Tm.Helpers;
using Belbeno.Oik.Tm.Interfaces;
using Belbeno.Oik.Tm.Native.Interfaces;
using Belbeno.Oik.Web.Infrastructure.Extensions;
using Belbeno.Oik.Web.Infrastructure.Models;
using Belbeno.Oik.Web.Infrastructure.Services;
using Belbeno.Oik.Web.Infrastructure.Util;
using MediatR;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NSwag.AspNetCore;
using NSwag.Generation.AspNetCore;
using Telerik.Reporting.Services.Engine;
using Telerik.Reporting.Services.AspNetCore;
using ZymLabs.NSwag.FluentValidation;

namespace Belbeno.Oik.Web
{
    public class Startup
    {
        private readonly IConfiguration         _configuration;
        private          SecurityConfig         _securityConfiguration;

        public Startup(IConfiguration configuration)
        {
            _configuration = configuration;
            // Registers the code-page encodings process-wide, so Encoding.GetEncoding can return
            // legacy non-Unicode encodings as well as the built-in ones.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        public void ConfigureServices(IServiceCollection services)
        {
            // Enable Synchronous IO for TM Dll (old apis do not support async io)
            services.Configure<KestrelServerOptions>(options => { options.AllowSynchronousIO = true; });

            // Add framework services.
            services
                .AddControllers()
                .AddNewtonsoftJson()
                .AddFluentValidation(options => 
                    options.RegisterValidatorsFromAssemblyContaining<Startup>(lifetime: ServiceLifetime.Transient));
            // Adds Brotli and Gzip compression, with SVG added to the compressible types.
            services.AddResponseCompression(CompressionUtil.ConfigureCompressionOptions());
            // With AllowNullCollections, a null source collection maps to null instead of an empty
            // collection.
            services.AddAutoMapper(options => { options.AllowNullCollections = true; }, typeof(Startup));
            services.AddMediatR(typeof(Startup));
            services.AddOpenApiDocument(OpenApiUtil.ConfigureOpenApiDocumentOptions());
            services.AddSingleton<FluentValidationSchemaProcessor>();

            // Authentication and authorization
            services
                .AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
                .AddJwtBearer(AuthorizationUtil.ConfigureJwtBearerOptions());
            // Adds one policy per UserPermissions member, named after it.
            services.AddAuthorization(AuthorizationUtil.ConfigureAuthorizationOptions());
            
            // Outside development, the built client app is served from this folder.
            services.AddSpaStaticFiles(configuration => { configuration.RootPath = "ClientApp/build"; });

            // Dependency Injection - Services
            services.AddHttpContextAccessor();
            services.AddSingleton<AppBuildInfo>();
            services.AddSingleton<UserService>();
            services.AddScoped<IReportResolver, TelerikReportResolver>();
            
            // Dependency Injection - Models
            services.AddSingleton(_configuration.GetSection("Oik").Get<OikConfig>() ?? new OikConfig());
            // Kept in a field because Configure reads AllowAnonymous from it. A missing "Security"
            // section yields default settings.
            _securityConfiguration = _configuration.GetSection("Security").Get<SecurityConfig>() ?? new SecurityConfig();
            services.AddSingleton(_securityConfiguration);
            
            // Dependency Injection - Tm
            services.AddSingleton<ITmNative, Tm.Native.Api.TmNative>();
            services.AddSingleton<ITmsApi, Tm.Api.TmsApi>();
            services.AddSingleton<IOikSqlApi, Tm.Api.OikSqlApi>();
            services.AddSingleton<IOikDataApi, Tm.Api.OikDataApi>();
            services.AddSingleton<ICommonInfrastructure, Tm.Helpers.CommonInfrastructure>();
            // A single ServerService instance is registered here. The factories below expose that
            // same instance as ICommonServerService and as a hosted service, so this registration
            // must stay.
            services.AddSingleton<ServerService>();
            services.AddSingleton<ICommonServerService>(provider => provider.GetService<ServerService>());
            // Hosted services start in registration order, so TmStartup opens the native
            // connections before ServerService and UserService start.
            services.AddHostedService<TmStartup>();
            services.AddSingleton<IHostedService>(provider => provider.GetService<ServerService>());
            
            // Resolves the singleton registered above, so the injected UserService and the hosted
            // one are the same object.
            services.AddSingleton<IHostedService>(provider => provider.GetService<UserService>());
            
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, IMapper mapper)
        {
            // Invalid AutoMapper mappings throw at startup, but only in development.
            if (env.IsDevelopment())
                mapper.ValidateConfiguration();

            // The exception handler comes first so it catches exceptions thrown by every later
            // middleware.
            app
                .UseExceptionHandler(ExceptionUtil.ContextMiddleware())
                .UseResponseCompression()
                .UseDefaultFiles()
                .UseStaticFiles();

            // In development the client is served through the dev-server proxy set up below
            // instead of from build files.
            if(!env.IsDevelopment())
                app.UseSpaStaticFiles();
            
            // Routing must come before authentication and authorization, and those before
            // endpoints, so each endpoint's authorization metadata is checked for the
            // authenticated user.
            app
                .UseOpenApi()
                .UseReDoc()
                .UseStatusCodePages()
                .UseRouting()
                .UseAuthentication()
                .UseAuthorization()
                .UseEndpoints(
                endpoints =>
                {
                    // With AllowAnonymous set, every controller skips authorization. Otherwise
                    // every controller requires the default policy, which needs an authenticated
                    // user.
                    if (_securityConfiguration.AllowAnonymous)
                        endpoints.MapControllers().WithMetadata(new AllowAnonymousAttribute());
                    else
                        endpoints.MapControllers().RequireAuthorization();
                }).UseSpa(
                configuration =>
                {
                    // UseSpa is last, so any request not handled earlier is served by the client
                    // app.
                    configuration.Options.SourcePath = "ClientApp";

                    // In development, SPA requests are proxied to the client dev server on local
                    // port 3000.
                    if (env.IsDevelopment())
                        configuration.UseProxyToSpaDevelopmentServer("http://localhost:3000");
                });
        }
    }
}

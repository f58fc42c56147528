using System;
using Microsoft.Extensions.DependencyInjection;
using NSwag.Generation.AspNetCore;
using ZymLabs.NSwag.FluentValidation;

namespace Belbeno.Oik.Web.Infrastructure.Util
{
    public static class OpenApiUtil
    {
        /// <summary>
        /// The validators' rules go into the schemas through the FluentValidation schema processor.
        /// </summary>
        public static Action<AspNetCoreOpenApiDocumentGeneratorSettings, IServiceProvider> ConfigureOpenApiDocumentOptions() =>
            (settings, serviceProvider) =>
            {
                settings.Title = "Belbeno.Oik.Web";
                settings.SchemaSettings.SchemaProcessors.Add(serviceProvider.GetRequiredService<FluentValidationSchemaProcessor>());
            };
    }
}

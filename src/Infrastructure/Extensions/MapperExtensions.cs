using AutoMapper;

namespace Belbeno.Oik.Web.Infrastructure.Extensions
{
    public static class MapperExtensions
    {
        /// <summary>
        /// Throws if any map leaves a destination member unmapped.
        /// </summary>
        public static void ValidateConfiguration(this IMapper mapper) =>
            mapper.ConfigurationProvider.AssertConfigurationIsValid();
    }
}

/*
 * Configures response compression with Brotli and Gzip, compressing the default MIME types plus
 * SVG images.
 */
using System;
using Microsoft.AspNetCore.ResponseCompression;
using System.Linq;
// ReSharper disable RedundantNameQualifier

namespace Belbeno.Oik.Web.Infrastructure.Util
{
    public static class CompressionUtil
    {
        public static Action<ResponseCompressionOptions> ConfigureCompressionOptions()
        {
            return options =>
            {
                // When the client accepts both encodings with equal preference, the provider
                // registered first is chosen.
                options.Providers.Add<BrotliCompressionProvider>();
                options.Providers.Add<GzipCompressionProvider>();
                options.MimeTypes = ResponseCompressionDefaults.MimeTypes.Concat(new[] { "image/svg+xml" });
            };
        }
    }
}

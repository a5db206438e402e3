/*
 * Reads the logo PNG bytes for a dark or light background from the assembly's embedded resources
 * and decodes them into a SkiaSharp image. Bytes and image are each kept in a cache keyed by the
 * flag. Image calls Png, so one call to Image fills both caches for that flag.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using SkiaSharp;

namespace JalteTia.Rendering
{
    /// <summary>Google Maps logo for a map overlay - embedded PNGs, one for
    /// dark and one for light backgrounds, with the clearance it needs
    /// around it.</summary>

    public static class GoogleMapsLogo
    {
        public const string AccessibleName = "Google Maps";
        public const float Width = 105f;
        public const float Height = 22f;
        public const float ClearSide = 10f;
        public const float ClearTop = 10f;
        public const float ClearBottom = 5f;
        public const float MinAreaWidth = 200f;

        static readonly ConcurrentDictionary<bool, byte[]> pngCache =
            new ConcurrentDictionary<bool, byte[]>();
        static readonly ConcurrentDictionary<bool, SKImage> imageCache =
            new ConcurrentDictionary<bool, SKImage>();

        /// <summary>
        /// Under concurrent first calls GetOrAdd can run the factory more than once, but only one
        /// array is stored and returned to later callers.
        /// </summary>
        public static byte[] Png(bool onDark)
            => pngCache.GetOrAdd(onDark, static b =>
            {
                var name = ResourceStrings.LogoPrefix() + (b ? ResourceStrings.LogoOnDark() : ResourceStrings.LogoOnLight()) + ResourceStrings.LogoExtension();
                // A missing resource throws here before anything is added to the cache, so a later
                // call tries the lookup again.
                using var stream = typeof(GoogleMapsLogo).Assembly.GetManifestResourceStream(name)
                    ?? throw new InvalidOperationException(ResourceStrings.MissingResource() + name + ResourceStrings.MissingResourceEnd());
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                return buffer.ToArray();
            });

        /// <summary>Memoised decode - the image decodes once per colour.</summary>
        public static SKImage Image(bool onDark)
            => imageCache.GetOrAdd(onDark, static b => SKImage.FromEncodedData(Png(b)));
    }
}

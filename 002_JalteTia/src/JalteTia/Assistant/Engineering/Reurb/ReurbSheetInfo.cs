using SkiaSharp;
using JalteTia.Assistant.Engineering.Urban;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>The brand, logo, date and style shared by every sheet of a set
/// of plans.</summary>
public sealed class ReurbSheetInfo
{
        /// <summary>The brand whose details go on the sheets.</summary>
        public required DocBrand Brand { get; init; }

        /// <summary>The logo's bytes, as read from the brand's logo file, or
        /// the factory image when that file could not be read.</summary>
        public byte[] Logo { get; init; }

        /// <summary>The date written on the sheets.</summary>
        public string Date { get; init; } = string.Empty;

        /// <summary>The plan style resolved from the brand and the logo.</summary>
        public PlanStyle Style { get; init; } = PlanStyle.Default;

        /// <summary>Builds the sheet info for a brand: reads its logo file and
        /// resolves its plan style.</summary>
        /// <returns>The sheet info, resolved once so every sheet shares it.</returns>
        public static ReurbSheetInfo Of(DocBrand brand, string date)
        {
                // Stays null when the brand has no logo path or reading fails, so the factory
                // image below takes over.
                byte[] logo = null;
                if (brand.LogoPath is { } path)
                {
                        // Only IO and access errors are swallowed; any other exception still
                        // propagates to the caller.
                        try
                        {
                                logo = File.ReadAllBytes(path);
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        {
                        }
                }
                // Resolved before the style, so the style is always built from the logo that
                // actually goes on the sheets.
                logo ??= BrandSlots.FactoryImage(GeoStamp.BrandTag);
                return new ReurbSheetInfo
                {
                        Brand = brand,
                        Logo = logo,
                        Date = date,
                        Style = PlanStyle.Of(brand.PlanStamp, brand.PlanColor, logo)
                };
        }
}

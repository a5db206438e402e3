using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalteTia.Geo.Areas
{
    /// <summary>One attribute lookup against one layer.</summary>
    /// <param name="LayerId">The layer to ask.</param>
    /// <param name="Field">The attribute field to filter on.</param>
    /// <param name="Value">The value to match.</param>
    /// <param name="Like">
    /// Substring match rather than equality.
    /// </param>
    public sealed record AreaSearchQuery(string LayerId, string Field, string Value, bool Like = false);

    /// <summary>What kind of thing the search box says, and therefore where to look.</summary>
    public enum AreaSearchKind
    {
        /// <summary>Nothing usable typed.</summary>
        None,

        /// <summary>A SIGEF parcel id, a GUID.</summary>
        SigefParcel,

        /// <summary>A rural cadaster (CAR) code, <c>UF-0000000-&lt;token&gt;</c>.</summary>
        CarCode,

        /// <summary>A rural property code: thirteen digits, with or without separators.</summary>
        PropertyCode,

        /// <summary>
        /// An SNCI certificate: digits and separators, but not thirteen digits.
        /// </summary>
        SnciCertificate,

        /// <summary>A SIPRA certificate, two letters and six to twelve digits.</summary>
        Sipra,

        /// <summary>A person or estate name.</summary>
        Name,
    }

    /// <summary>
    /// Decides what a typed search is, and what attribute query answers it.
    /// </summary>
    /// <threadsafety static="true" instance="false"/>
    public static partial class AreaSearch
    {
        /// <summary>What a search that found nothing says.</summary>
        public const string NothingFound = "Nada encontrado nas camadas ligadas";

        /// <summary>What the text looks like, chosen entirely by its characters.</summary>
        public static AreaSearchKind Recognize(string text)
        {
            // Order of the checks matters: a GUID also contains only hex and dashes, and a CAR
            // code ends in hex and dots, so each is tested before the looser digit pattern.
            string value = (text ?? string.Empty).Trim();
            if (value.Length == 0) return AreaSearchKind.None;
            // Any GUID-shaped text is a SIGEF parcel, whatever its case.
            if (Guid().IsMatch(value)) return AreaSearchKind.SigefParcel;
            if (Car().IsMatch(value)) return AreaSearchKind.CarCode;
            // Sipra is tested before Numeric because its two letters keep it from matching the
            // digits-only pattern anyway, and before Name so "AB123456" is not read as a name.
            if (Sipra().IsMatch(value)) return AreaSearchKind.Sipra;
            // Separators are ignored when counting: "1234.5678.901-23" has thirteen digits and is
            // a property code.
            if (Numeric().IsMatch(value))
                // Thirteen digits make a property code; any other count a certificate.
                return value.Count(char.IsAsciiDigit) == 13
                    ? AreaSearchKind.PropertyCode
                    : AreaSearchKind.SnciCertificate;
            // One or two characters that fit no pattern are too short to search by name.
            return value.Length < 3 ? AreaSearchKind.None : AreaSearchKind.Name;
        }

        /// <summary>
        /// The layers to ask and how to ask each, in the order the counts should read.
        /// </summary>
        public static IReadOnlyList<AreaSearchQuery> Queries(string text, IReadOnlyCollection<string> enabled)
        {
            // Trimmed here too so the value sent matches the text that was recognized.
            string value = (text ?? string.Empty).Trim();
            List<AreaSearchQuery> all = Recognize(value) switch
            {
                AreaSearchKind.SigefParcel => [new AreaSearchQuery(
                    AreaCatalog.Sigef, "id_parcela", value.ToLowerInvariant())],
                AreaSearchKind.CarCode => [new AreaSearchQuery(
                    AreaCatalog.Car, "cod_imovel", NormalizeCar(value))],
                AreaSearchKind.PropertyCode =>
                [
                    new AreaSearchQuery(AreaCatalog.Snci, "cod_imovel", value),
                    new AreaSearchQuery(AreaCatalog.Sigef, "codigo_CCI", value),
                ],
                AreaSearchKind.SnciCertificate =>
                [new AreaSearchQuery(AreaCatalog.Snci, "cod_certificado", value)],
                AreaSearchKind.Sipra =>
                [new AreaSearchQuery(
                    AreaCatalog.Assentamentos, "num_cert_sipra", value.ToUpperInvariant())],
                AreaSearchKind.Name =>
                [new AreaSearchQuery(AreaCatalog.Assentamentos, "nome_imovel", value, Like: true)],
                _ => new List<AreaSearchQuery>(),
            };

            // Queries against layers that are not switched on are dropped, so a recognized search
            // can still give an empty list.
            return [.. all.Where(q => enabled.Contains(q.LayerId))];
        }

        /// <summary>The layer a search aims at, or <c>null</c> when there is nothing to ask.</summary>
        public static string LayerFor(string text) => Recognize(text) switch
        {
            AreaSearchKind.SigefParcel => AreaCatalog.Sigef,
            AreaSearchKind.CarCode => AreaCatalog.Car,
            AreaSearchKind.PropertyCode or AreaSearchKind.SnciCertificate => AreaCatalog.Snci,
            AreaSearchKind.Sipra or AreaSearchKind.Name => AreaCatalog.Assentamentos,
            _ => null,
        };

        /// <summary>
        /// Upper-cases a CAR code, and drops any further dashes and the
        /// <c>":"</c> marks from its token.
        /// </summary>
        public static string NormalizeCar(string code)
        {
            // Upper-casing runs before the split, so the state prefix and the token compare the
            // same way.
            string value = (code ?? string.Empty).Trim().ToUpperInvariant();
            // Fewer than three parts means there is no token to clean, and the code comes back as
            // it is.
            string[] parts = value.Split('-');
            return parts.Length < 3
                ? value
                : $"{parts[0]}-{parts[1]}-{string.Concat(parts.Skip(2)).Replace(":", string.Empty, StringComparison.Ordinal)}";
        }

        /// <summary>
        /// Anchored at both ends, so a GUID inside longer text is not recognized.
        /// </summary>
        [GeneratedRegex(@"^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$")]
        private static partial Regex Guid();

        /// <summary>
        /// The token takes hex digits and dots only, 16 to 48 of them, so a token with ":" marks is
        /// not recognized as a CAR code even though NormalizeCar strips them.
        /// </summary>
        [GeneratedRegex(@"^[A-Za-z]{2}-\d{7}-[0-9A-Fa-f.]{16,48}$")]
        private static partial Regex Car();

        [GeneratedRegex(@"^[A-Za-z]{2}\d{6,12}$")]
        private static partial Regex Sipra();

        /// <summary>
        /// Spaces are allowed, so "123 456" is numeric; a lone "." or "/" also matches and becomes
        /// a certificate.
        /// </summary>
        [GeneratedRegex(@"^[\d.\-/ ]+$")]
        private static partial Regex Numeric();
    }
}

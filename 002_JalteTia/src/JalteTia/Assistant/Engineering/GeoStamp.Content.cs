/*
 * Builds what one stamp cell shows from a context: a caption taken from the cell or else its field
 * definition, the text lines, and the keys whose data came back blank. Content first resolves the
 * cell's field, then either fills «KEY» markers in the cell's own text, or branches on the field's
 * kind, or maps the field's key to a single line. Each lookup goes through the local Take, which
 * reads the value via Source and records blanks, so Missing and Filled in the layout get their
 * missing keys from here.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using JalteTia.Core.Model;

namespace JalteTia.Assistant.Engineering;

public static partial class GeoStamp
{
    /// <summary>
    /// What a cell shows in the context: its caption, its lines and the keys of the data it lacks
    /// (project tags in capitals, SIGEF sheet keys otherwise). A cell with its own text shows that
    /// text, each «KEY» marker in it replaced by the key's value.
    /// </summary>
    public static GeoStampContent Content(GeoStampCell cell, GeoStampContext c)
    {
        var field = Field(cell.Field);
        var caption = cell.Caption ?? field?.Label ?? string.Empty;
        var missing = new List<string>();
        string Take(string key)
        {
            var value = Source(key, c);
            // A value that is blank after trimming counts as missing, and a key used by several
            // markers is listed only once.
            if (value.Trim().Length == 0 && !missing.Contains(key)) missing.Add(key);
            return value;
        }
        // The cell's own text wins over its field; markers are replaced first and the result is
        // then split on newlines, so a value holding a newline adds lines.
        if (cell.Text is { Length: > 0 } text)
            return new(caption, Regex.Replace(text, "«([^»]+)»", m => Take(m.Groups[1].Value)).Split('\n'), missing);
        // With no own text and no known field, only the caption is shown.
        if (field is null) return new(caption, [], missing);
        switch (field.Kind)
        {
            case GeoStampKind.Image:
                // The picture tag's value names the image; a blank value leaves the image id null
                // and marks the tag missing.
                var image = Take(ImageTag(field.Key));
                return new(caption, [], missing, image.Length > 0 ? image : null, c.ImagePath(image));
            case GeoStampKind.Areas:
                // Each gleba gives one line and a slot row of name, area in hectares to four
                // places, and perimeter in metres to two.
                return new(caption, [.. c.Glebas.Select(g => g.Name + ": " + g.AreaHa.ToString("N4", Culture) + " ha")], missing)
                { Slots = [.. c.Glebas.Select(g => (IReadOnlyList<string>)[g.Name, g.AreaHa.ToString("N4", Culture) + " ha", g.PerimeterM.ToString("N2", Culture) + " m"])] };
            case GeoStampKind.Signatures:
            case GeoStampKind.GovBr:
                // Both kinds show a single slot holding the responsible's name and registration.
                return new(caption, [], missing) { Slots = [[Take(CompanyProfile.Responsible), Take(CompanyProfile.Registration)]] };
        }
        // Values not read through Take, such as the drawing, computed totals, file name and sheet,
        // are never reported missing; sheet 2 of 5 shows "02/05", and unknown keys give an empty
        // line.
        var line = field.Key switch
        {
            "Project.Title" => Take("TITULO"),
            "Product" => c.Drawing,
            "Property.Name" => Take("nome_imovel"),
            "Project.Scale" => c.Scale > 0 ? "1:" + c.Scale.ToString(CultureInfo.InvariantCulture) : Take(ProjectData.ScaleTag),
            "Property.Address" => Take("ENDERECO_EMPREENDIMENTO"),
            "Property.District" => Take("BAIRRO_EMPREENDIMENTO"),
            "Property.Registration" => Take("matricula"),
            "SigefProperty.CpfCnpj" => Take("cpf_cnpj"),
            "SigefProperty.Sncr" => Take("sncr"),
            "SigefProperty.Cns" => Take("cns"),
            "Project.CrsProjection" => c.Projection.Length > 0 ? c.Projection : c.Zone,
            "SigefProperty.OnAreaHa" or "Quantities.TotalArea" => (c.Area / 10000).ToString("N4", Culture),
            "SigefProperty.PerimeterM" or "Quantities.TotalPerimeter" => c.Perimeter.ToString("N2", Culture),
            "Company.Name" => Take("NOME_EMPRESA"),
            "Company.Cnpj" => Take("CNPJ"),
            "Company.Address" => Take("ENDERECO"),
            "Company.AddressState" => Take("MUNICIPIO_E_UF"),
            "Company.Phone" or "Engineering.Drawing.Phone" => Take("TELEFONE"),
            "Company.Email" => Take("E_MAIL"),
            "Company.Website" => Take(CompanyProfile.Site),
            "Responsible.Name" or "Engineering.Drawing.Name" => Take(CompanyProfile.Responsible),
            "Engineering.Drawing.Registration" => Take(CompanyProfile.Registration),
            "File.Name" => c.File,
            "Project.Sheet" => c.Sheet.ToString("00", CultureInfo.InvariantCulture) + "/" + c.Sheets.ToString("00", CultureInfo.InvariantCulture),
            "Project.Format" => Take("FORMATO"),
            _ => string.Empty,
        };
        // A value field always yields exactly one line, even when it is empty.
        return new(caption, [line], missing);
    }

    /// <summary>A key's value in the context: a project tag (capitals) from the project data, else a SIGEF sheet field of the property.</summary>
    private static string Source(string key, GeoStampContext c) =>
        key.ToUpperInvariant() == key ? c.Project[key] : SigefSheet.Field(key)?.Get(c.Property) ?? string.Empty;

    /// <summary>The project picture tag an image field shows.</summary>
    private static string ImageTag(string key) => key == "Project.Logo" ? CompanyProfile.StampLogo : CompanyProfile.StampCompact;
}

using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using JalteTia.App.Controls;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Parsed address: street, number, district, city and zip as separate parts,
/// stored as one comma-joined string and reassembled by <see cref="Join"/>.
/// </summary>
public sealed record AddressParts(
    string Street = "",
    string Number = "",
    string District = "",
    string City = "",
    string Zip = "")
{
    /// <summary>
    /// Five digits, optional hyphen, three digits: "01310-100" and "01310100" both match.
    /// </summary>
    private static readonly Regex Cep =
        new(@"^\d{5}-?\d{3}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Accepts "s/n"-style markers, plain or ranged numbers like "120-124", and highway marks like
    /// "km 12.5"; anything else stays in its segment.
    /// </summary>
    private static readonly Regex House =
        new(@"^(s/n|sn|s\.n|\d+(-\d+)?|km\s*\d+(\.\d+)?)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Comma-joins the trimmed non-blank parts, the shape
    /// <see cref="Split"/> reads back.</summary>
    public string Join() => string.Join(", ",
        new[] { Street, Number, District, City, Zip }
            .Select(part => part.Trim())
            .Where(part => part.Length > 0));

    /// <summary>
    /// Splits the stored composite back into its parts. The number is lifted
    /// out only when it is the second comma segment, which is the shape
    /// <see cref="Join"/> writes ("Rua X, 700, Bairro…"); anything else is
    /// treated as one legacy blob and left fully populated in
    /// <see cref="Street"/>, so such a row opens exactly as it was stored.
    /// </summary>
    public static AddressParts Split(string? text)
    {
        // Null and whitespace both come back as all-empty parts.
        var trimmed = (text ?? string.Empty).Trim();
        var none = new AddressParts();
        if (trimmed.Length == 0)
            return none;

        var segments = trimmed.Split(',')
            .Select(part => part.Trim())
            .ToList();
        // An empty segment (",," or a trailing comma) can't survive the trimmed re-join, so the
        // text is kept whole up front.
        if (segments.Any(part => part.Length == 0))
            return new AddressParts(Street: trimmed);

        // A postcode is taken only from the last segment and never when it is the only one, so a
        // bare "01310-100" stays as the street.
        var zip = segments.Count > 1 && Cep.IsMatch(segments[^1])
            ? segments[^1] : string.Empty;
        if (zip.Length > 0)
            segments.RemoveAt(segments.Count - 1);

        // Index 1 is tested after the zip is removed, so "Rua X, 700, 01310100" still yields
        // number "700" and no district or city.
        var number = segments.Count > 1 && House.IsMatch(segments[1])
            ? segments[1] : string.Empty;
        if (number.Length > 0)
            segments.RemoveAt(1);

        // Only one to three segments map to parts; with four or more the field order can't be
        // known, so the whole string stays in Street.
        var parts = segments.Count switch
        {
            1 => new AddressParts(segments[0], number, Zip: zip),
            2 => new AddressParts(segments[0], number, City: segments[1], Zip: zip),
            3 => new AddressParts(segments[0], number, segments[1], segments[2], zip),
            _ => new AddressParts(Street: trimmed),
        };

        // Never reorder what the user typed: if reassembly would not give
        // back the exact string, keep it whole rather than guess.
        return parts.Join() == trimmed ? parts : new AddressParts(Street: trimmed);
    }
}

/// <summary>
/// The five address text boxes — street, number, district, city, postcode —
/// plus their two label-column rows. Street and number share the first row;
/// district, city and zip the second.
/// </summary>
public sealed class AddressFields
{
    public AddressFields(string name, string group, string label = "Endereço")
    {
        Street = new TextBox { Name = name + "Street", Watermark = "Rua, avenida, loja" };
        Number = new TextBox { Name = name + "Number", Watermark = "Nº" };
        District = new TextBox { Name = name + "District", Watermark = "Bairro" };
        City = new TextBox { Name = name + "City", Watermark = "Município" };
        Zip = new TextBox { Name = name + "Zip", Watermark = "CEP" };

        // Widths 64 and 84 fix the number and CEP boxes; city passes 0.
        First = FieldLine.Create(group, label,
            new FieldPart(Street),
            new FieldPart(Number, 64, "Nº"));
        Second = FieldLine.Create(group, "Bairro",
            new FieldPart(District),
            new FieldPart(City, 0, "Município"),
            new FieldPart(Zip, 84, "CEP"));
    }

    public TextBox Street { get; }

    public TextBox Number { get; }

    public TextBox District { get; }

    public TextBox City { get; }

    public TextBox Zip { get; }

    /// <summary>The "Endereço" row.</summary>
    public Grid First { get; }

    /// <summary>The bairro / município / CEP row.</summary>
    public Grid Second { get; }

    public IReadOnlyList<TextBox> Boxes => [Street, Number, District, City, Zip];

    /// <summary>
    /// The joined composite. Setting it lays a stored value back across the
    /// five boxes via <see cref="AddressParts.Split"/>.
    /// </summary>
    public string Text
    {
        // Null box texts count as blank, so Join drops them and no stray ", " appears.
        get => new AddressParts(
            Street.Text ?? string.Empty,
            Number.Text ?? string.Empty,
            District.Text ?? string.Empty,
            City.Text ?? string.Empty,
            Zip.Text ?? string.Empty).Join();
        set
        {
            // Every box is overwritten, clearing values left from a previously shown address.
            var parts = AddressParts.Split(value);
            Street.Text = parts.Street;
            Number.Text = parts.Number;
            District.Text = parts.District;
            City.Text = parts.City;
            Zip.Text = parts.Zip;
        }
    }

    /// <summary>Hides or shows both rows together.</summary>
    public bool IsVisible
    {
        // Reads only the first row; the setter keeps both rows in step.
        get => First.IsVisible;
        set
        {
            First.IsVisible = value;
            Second.IsVisible = value;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalteTia.Assistant.Engineering.Reurb;

namespace JalteTia.Assistant.Engineering.Urban;

/// <summary>One signature line for a legal abstract: who, identification, what is being signed (the side and
/// its stretch on the polygon where that person borders it).</summary>
public sealed record UrbanSignatureLine(string Who, string Name, string Document, string Reference, string Stretch, bool Notify);

/// <summary>Derives the signature block of a legal document from the property file and the closed polygon.</summary>
public static class UrbanSignatures
{
    /// <summary>Height of one signature row (mm).</summary>
    public const float RowMm = 9f;

    /// <summary>Role captions of the signature block.</summary>
    public const string NeighborRole = "Confrontante";

    public const string StreetRole = "Via pública (município)";
    public const string SpouseRole = "Cônjuge";

    /// <summary>Role of an occupant appended after the applicant and the spouse.</summary>
    public const string HolderRole = "Titular";

    /// <summary>Line of the engineer or architect who signs the document.</summary>
    public const string TechnicianRole = "Responsável técnico";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The signature list of a signed document, derived from the property file and the closed memorial.
    /// In the consent modes <see cref="UrbanProperty.ModeTerceiroInteressado"/> and
    /// <see cref="UrbanProperty.ModeAviso"/> every linked side that is neither notified nor the public street
    /// comes first; then the applicant, the spouse, the holders and the technician follow. With
    /// <paramref name="showPersonal"/> the CPF is printed in full, otherwise masked.</summary>
    public static List<UrbanSignatureLine> Signers(UrbanProperty data, ReurbMemorialData memorial, bool showPersonal)
    {
        var list = new List<UrbanSignatureLine>();
        // In any other consent mode no neighbour lines are produced and the block holds only the
        // representatives.
        if (data.ConsentMode == UrbanProperty.ModeTerceiroInteressado || data.ConsentMode == UrbanProperty.ModeAviso)
        {
            for (var i = 0; i < memorial.Courses.Count; i++)
            {
                // Sides with no link are left out entirely, so an unlinked side needs neither
                // signature nor notification.
                if (!data.Links.ContainsKey(i.ToString(Inv)))
                {
                    continue;
                }

                var line = Line(data, memorial, i);
                // Notified neighbours go to the notification list instead, and the street is never
                // asked to sign.
                if (!line.Notify && line.Who != StreetRole)
                {
                    list.Add(line);
                }
            }
        }

        AddRepresentatives(data, list, showPersonal);
        return list;
    }

    /// <summary>The same list for the document flows that hold no memorial; the side caption comes from the
    /// analysed <see cref="ReurbSide"/>.</summary>
    public static List<UrbanSignatureLine> Signers(UrbanProperty data, IReadOnlyList<ReurbSide> sides, bool showPersonal)
    {
        var list = new List<UrbanSignatureLine>();
        if (data.ConsentMode == UrbanProperty.ModeTerceiroInteressado || data.ConsentMode == UrbanProperty.ModeAviso)
        {
            foreach (var side in sides)
            {
                if (!data.Links.ContainsKey(side.Index.ToString(Inv)))
                {
                    continue;
                }

                var line = Line(data, side, sides.Count);
                if (!line.Notify && line.Who != StreetRole)
                {
                    list.Add(line);
                }
            }
        }

        AddRepresentatives(data, list, showPersonal);
        return list;
    }

    /// <summary>Joins the lines with the same role, name and reference into one, concatenating their
    /// stretches.</summary>
    private static void JoinByBook(List<UrbanSignatureLine> list)
    {
        for (var i = 0; i < list.Count; i++)
        {
            // j only advances when nothing was merged, because RemoveAt shifts the next candidate
            // into slot j; advancing anyway would skip it.
            for (var j = i + 1; j < list.Count;)
            {
                var a = list[i];
                var b = list[j];
                // Lines with an empty name are never merged, so unnamed neighbours on different
                // sides stay separate. Names match ignoring case, while role and reference must
                // match exactly.
                if (a.Who == b.Who && string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase) &&
                    a.Reference == b.Reference && a.Name.Length > 0)
                {
                    // Stretches join in list order, which is side order, so a neighbour on sides 2
                    // and 4 reads "side 2 stretch; side 4 stretch".
                    list[i] = a with { Stretch = a.Stretch + "; " + b.Stretch };
                    list.RemoveAt(j);
                }
                else
                {
                    j++;
                }
            }
        }
    }

    private static void AddRepresentatives(UrbanProperty data, List<UrbanSignatureLine> list, bool showPersonal)
    {
        // Merging runs before the applicant and others are appended, so only neighbour lines can
        // merge and the people added below are never folded together.
        JoinByBook(list);
        list.Add(PersonLine(UrbanServices.ApplicantRole(data.Service), data.Applicant, showPersonal));
        // The spouse is added only when a partner is declared and the spouse has a non-blank name.
        if (data.Applicant.HasPartner && data.Applicant.Spouse is { } sp && sp.Name.Trim().Length > 0)
        {
            list.Add(PersonLine(SpouseRole, sp, showPersonal));
        }

        foreach (var holder in data.Holders)
        {
            if (!holder.IsEmpty)
            {
                list.Add(PersonLine(HolderRole, holder, showPersonal));
            }
        }

        // The technician line carries the ART where person lines carry the CPF, and the title sits
        // in the reference slot.
        list.Add(new UrbanSignatureLine(TechnicianRole, data.Technician.Trim(), Art(data.Art), data.TechnicianTitle.Trim(), string.Empty, false));
    }

    private static UrbanSignatureLine Line(UrbanProperty data, ReurbMemorialData memorial, int index)
    {
        var course = memorial.Courses[index];
        data.Links.TryGetValue(index.ToString(Inv), out var link);
        var book = link == null ? null : data.Book.FirstOrDefault(b => b.Id == link.Id);
        // The bound checks index, not course.From; when the vertex list is short the fallback
        // numbers from the side, e.g. index 2 gives "V3" to "V4".
        var from = index < memorial.Vertices.Count ? memorial.Vertices[course.From].Name : "V" + (index + 1);
        var to = course.To < memorial.Vertices.Count ? memorial.Vertices[course.To].Name : "V" + (index + 2);
        // A street ("AD") has no reference; otherwise the registration wins over the address, and
        // a missing book yields an empty reference.
        var via = book?.Kind == "AD" ? string.Empty : book?.Registration.Trim().Length > 0
            ? "Matrícula " + book.Registration.Trim() : book?.Address.Trim() ?? string.Empty;
        var who = RoleCaption(book);
        // A blank name in the book falls back to the neighbour named on the course or side.
        var name = book?.Name.Trim().Length > 0 ? book.Name.Trim() : course.Neighbor;
        var extra = via;
        var stretch = SideWords(course.Side) + " do " + from + " ao " + to;
        // Document stays empty for neighbours; only person lines carry a CPF.
        return new UrbanSignatureLine(who, name, string.Empty, extra, stretch, link?.Consent == UrbanProperty.ConsentNotify);
    }


    /// <summary>Notification control: the lines whose consent is notify, the public street excluded, one per
    /// side in order.</summary>
    public static List<UrbanSignatureLine> ToNotify(UrbanProperty data, IReadOnlyList<ReurbSide> sides)
    {
        // Every side is checked, linked or not; an unlinked side is never notify, so it drops out.
        return sides.Select(s => Line(data, s, sides.Count)).Where(l => l.Notify && l.Who != StreetRole).ToList();
    }

    private static UrbanSignatureLine Line(UrbanProperty data, ReurbSide side, int total)
    {
        data.Links.TryGetValue(side.Index.ToString(Inv), out var link);
        var book = link == null ? null : data.Book.FirstOrDefault(b => b.Id == link.Id);
        var notify = link?.Consent == UrbanProperty.ConsentNotify;
        // Wraps the closing side back to face 1: with 4 sides, index 3 gives (3+1)%4+1 = 1.
        // Math.Max keeps a total of zero from dividing by zero.
        var next = (side.Index + 1) % Math.Max(1, total) + 1;
        var via = book?.Kind == "AD" ? string.Empty : book?.Registration.Trim().Length > 0
            ? "Matrícula " + book.Registration.Trim() : book?.Address.Trim() ?? string.Empty;
        var who = RoleCaption(book);
        var name = book?.Name.Trim().Length > 0 ? book.Name.Trim() : side.Neighbor;
        return new UrbanSignatureLine(who, name, string.Empty, via, SideWords(side.Name) + " pela face " + (side.Index + 1) + " ao " + next, notify);
    }


    public static string Art(string art)
    {
        var a = art.Trim();
        if (a.Length == 0)
        {
            return string.Empty;
        }

        // Text already starting with an ART or number prefix is kept as is, so "ART 123" does not
        // become "ART ART 123".
        return a.StartsWith("ART", StringComparison.OrdinalIgnoreCase) || a.StartsWith("N.º", StringComparison.OrdinalIgnoreCase) || a.StartsWith("Nº", StringComparison.OrdinalIgnoreCase)
            ? a
            : "ART " + a;
    }

    /// <summary>
    /// Only the "OO" and "LE" codes are spelled out; any other code is lower-cased with pt-BR
    /// rules.
    /// </summary>
    public static string SideWords(string side) => side == "OO" ? "oeste" : side == "LE" ? "leste" : side.ToLower(CultureInfo.GetCultureInfo("pt-BR"));

    /// <summary>Role caption per book kind: the public street or a confrontant.</summary>
    private static string RoleCaption(ReurbConfrontant? book)
    {
        return book?.Kind == "AD" ? StreetRole : NeighborRole;
    }

    private static UrbanSignatureLine PersonLine(string role, ReurbPerson p, bool showFull) =>
        new(role, p.Name.Trim(), showFull ? ReurbPrivacy.FormatCpf(p.Cpf) : ReurbPrivacy.MaskCpf(p.Cpf), string.Empty, string.Empty, false);
}

/// <summary>A rendered situation image pinned to its world frame.</summary>
public sealed record UrbanSituationImage(byte[] Png, GeoWorld World);

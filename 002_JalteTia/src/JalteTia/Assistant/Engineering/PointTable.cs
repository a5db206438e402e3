using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Terrain;
using JalteTia.Editor;
using JalteTia.Geo.Points;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// The point set sheet — every survey point of the drawing.
///
/// A row is addressed by its <c>Owner</c>: the <see cref="Insert"/> block itself for a single
/// point, or the compact holder of a point group together with the row's index inside it — such
/// a holder carries every point of its group, and the sheet shows each of those vertices as a
/// row of its own. A snapshot rather than a model: <see cref="Load"/> reads the drawing into the
/// columns, and the edits go back through <see cref="PointSurvey"/> / <see cref="PointGroups"/>,
/// one <see cref="Transaction"/> per committed cell.
/// </summary>
public sealed partial class PointTable
{
    /// <summary>The sheet's column headers, in display order.</summary>
    public static readonly string[] Headers = { "N", "E", "Norte", "Este", "Cota", "Grupo" };
    static readonly CultureInfo ic = CultureInfo.GetCultureInfo("pt-BR");

    readonly Document document;
    readonly Insert[] owner;
    readonly int[] index;   // an index within a compact holder; < 0 for the row owner itself
    readonly double[] east, north, elevation;   // elevation is NaN for a planimetric point
    readonly string[] number, description, group;

    PointTable(Document d, int n)
    {
        this.document = d;
        owner = new Insert[n];
        index = new int[n];
        east = new double[n];
        north = new double[n];
        elevation = new double[n];
        number = new string[n];
        description = new string[n];
        group = new string[n];
    }

    /// <summary>The number of rows.</summary>
    public int Count => owner.Length;

    /// <summary>The survey points of the drawing — the survey records first, then, group by
    /// group, the points of each compact holder.</summary>
    public static PointTable Load(Document d)
    {
        var survey = PointSurvey.Points(d).ToList();
        var compact = PointGroups.All(d)
            .Where(g => g is not null && g.Compact && g.Holder is not null)
            .Select(g => (g, points: PointGroups.CompactPoints(g.Holder!)))
            .ToList();
        // The arrays are sized exactly to the survey records plus every vertex of every compact
        // holder, so row ends equal to Count.
        var table = new PointTable(d, survey.Count + compact.Sum(g => g.points.Count));

        int row = 0;
        foreach ((Insert insert, SurveyPoint point) in survey)
        {
            table.owner[row] = insert;
            // -1 marks a row that is a survey record; IsCompact tests index >= 0.
            table.index[row] = -1;
            table.east[row] = insert.InsertPoint.X;
            table.north[row] = insert.InsertPoint.Y;
            // A stored elevation comes first; without one, a nonzero Z of the block stands for the
            // elevation, and a Z of exactly 0 marks the point as planimetric (NaN).
            table.elevation[row] = point.Elevation ?? (Math.Abs(insert.InsertPoint.Z) > 0 ? insert.InsertPoint.Z : double.NaN);
            table.number[row] = point.Name;
            table.description[row] = point.Description;
            table.group[row] = point.Group;
            row++;
        }

        foreach ((PointGroupInfo info, IReadOnlyList<SurfacePoint> points) in compact)
        {
            for (int i = 0; i < points.Count; i++)
            {
                table.owner[row] = info.Holder!;
                table.index[row] = i;
                table.east[row] = points[i].X;
                table.north[row] = points[i].Y;
                table.elevation[row] = points[i].Z;
                // Compact vertices have no number or description of their own; the empty strings
                // keep the text filter from meeting null.
                table.number[row] = string.Empty;
                table.description[row] = string.Empty;
                table.group[row] = info.Name;
                row++;
            }
        }
        return table;
    }

    /// <summary>The holder block of a row — the survey record itself, or the compact holder its
    /// point is one of.</summary>
    public Insert Owner(int row) => owner[row];

    /// <summary>Whether a row's point is one vertex of a compact holder.</summary>
    public bool IsCompact(int row) => index[row] >= 0;

    /// <summary>The row's point — its position in model space (the elevation is the third
    /// coordinate, NaN → 0).</summary>
    public Vector3d Position(int row) => new(east[row], north[row], double.IsNaN(elevation[row]) ? 0 : elevation[row]);

    /// <summary>The text of one column of one row, as the sheet shows it.</summary>
    public string Text(int row, PointTableColumn column) => column switch
    {
        PointTableColumn.Number => IsCompact(row) ? "No " + (index[row] + 1).ToString(CultureInfo.InvariantCulture) + " do pontão" : number[row],
        PointTableColumn.East => east[row].ToString("F3", ic),
        PointTableColumn.North => north[row].ToString("F3", ic),
        PointTableColumn.Elevation => double.IsNaN(elevation[row]) ? "planimetria" : elevation[row].ToString("F3", ic),
        PointTableColumn.Description => description[row],
        _ => group[row],
    };

    /// <summary>The filter boxes's condition words — a column followed by a comparison and a number
    /// (<c>cota &gt;= 100</c>, <c>z&lt;98.5</c>), the column by its name or as x, y or z. Any other
    /// word is a plain text search.</summary>
    [GeneratedRegex(@"^(cota|z|este|x|norte|y)\s*(>=|<=|>|<|=)\s*(-?[0-9]+(?:[.,][0-9]+)?)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Condition();

    /// <summary>The rows shown: passing <paramref name="filter"/> — its condition words restrict a
    /// number column with a comparison, the other words are plain text searches (every one of them
    /// must appear in a point's number, description or group, case insensitive) — and of group
    /// <paramref name="group" /> (blank for every group), sorted by <paramref name="sort"/> — by
    /// number, the survey records by their group number and name and the compact points after them
    /// in row order — in ascending or — whenever <paramref name="descending"/> — descending order.</summary>
    public int[] View(string filter, string group, PointTableColumn sort, bool descending)
    {
        var words = new List<string>();
        var conditions = new List<(double[] Column, string Op, double Value)>();
        foreach (string word in (filter ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var m = Condition().Match(word);
            if (m.Success)
                conditions.Add((
                    m.Groups[1].Value.ToLowerInvariant() switch
                    {
                        "este" or "x" => east,
                        "norte" or "y" => north,
                        _ => elevation,
                    },
                    m.Groups[2].Value,
                    double.Parse(m.Groups[3].Value.Replace(',', '.'), CultureInfo.InvariantCulture)));
            else
                words.Add(word);
        }

        string? wantedGroup = string.IsNullOrWhiteSpace(group) ? null : group.Trim();
        var rows = new List<int>(Count);
        for (int i = 0; i < Count; i++)
        {
            // A blank or whitespace group means every group; otherwise the group must match whole,
            // ignoring case.
            if (wantedGroup is not null && !string.Equals(this.group[i], wantedGroup, StringComparison.OrdinalIgnoreCase))
                continue;
            bool keep = true;
            foreach ((double[] column, string op, double value) in conditions)
            {
                // A NaN elevation fails every comparison, so any elevation condition hides the
                // planimetric points.
                double v = column[i];
                keep &= op switch
                {
                    ">" => v > value,
                    ">=" => v >= value,
                    "<" => v < value,
                    "<=" => v <= value,
                    _ => Math.Abs(v - value) < 5e-4,
                };
            }
            foreach (string word in words)
                keep &= number[i].Contains(word, StringComparison.OrdinalIgnoreCase) ||
                        description[i].Contains(word, StringComparison.OrdinalIgnoreCase) ||
                        this.group[i].Contains(word, StringComparison.OrdinalIgnoreCase);
            if (keep)
                rows.Add(i);
        }
        var ordered = rows.ToArray();

        if (sort is PointTableColumn.North or PointTableColumn.East or PointTableColumn.Elevation)
        {
            double[] column = sort == PointTableColumn.East ? east : sort == PointTableColumn.North ? north : elevation;
            var key = new double[ordered.Length];
            for (int i = 0; i < ordered.Length; i++)
                key[i] = double.IsNaN(column[ordered[i]]) ? double.NegativeInfinity : column[ordered[i]];
            // The keys and the row indices are sorted together, so the indices end up in the order
            // of their coordinate.
            Array.Sort(key, ordered);
        }
        else if (sort != PointTableColumn.Number)
        {
            string[] text = sort == PointTableColumn.Description ? description : this.group;
            Array.Sort(ordered, (a, b) =>
            {
                int by = string.Compare(text[a], text[b], StringComparison.OrdinalIgnoreCase);
                // Equal texts fall back to row order, which gives a stable order for the same
                // filter.
                return by != 0 ? by : a.CompareTo(b);
            });
        }
        else
        {
            // Only the filtered rows get a key; the other entries stay zero and are never read.
            var number = new long[Count];
            foreach (int i in ordered)
                number[i] = !IsCompact(i) ? PointGroups.NumberOf(this.number[i]) ?? long.MaxValue - 1 : long.MaxValue;
            Array.Sort(ordered, (a, b) =>
            {
                int by = number[a].CompareTo(number[b]);
                if (by != 0)
                    return by;
                // Both rows are compact or both are not once their keys are equal, so a name
                // tie-break is only needed for survey records; compact rows keep their row order.
                if (!IsCompact(a))
                {
                    int byName = string.Compare(this.number[a], this.number[b], StringComparison.OrdinalIgnoreCase);
                    if (byName != 0)
                        return byName;
                }
                return a.CompareTo(b);
            });
        }
        // Descending is the ascending result reversed, so ties and planimetric rows also come out
        // reversed.
        if (descending)
            Array.Reverse(ordered);
        return ordered;
    }

    /// <summary>The number a sheet cell is edited to, or <c>null</c> for anything but a finite
    /// number.</summary>
    static double? Number(string text)
    {
        (bool ok, double value) number = (double.TryParse(text.Trim().Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out double value), value);
        return number.ok && double.IsFinite(number.value) ? number.value : default(double?);
    }

    /// <summary>
    /// Write a cell back — the text is its new value (a point's number, its easting, its northing,
    /// its elevation, its description, or — for a point — its group). A point only moves into a
    /// group that is neither compact nor the group of all points. A compact holder's points have no
    /// number, description or group of their own — such an edit writes its easting, northing or
    /// elevation alone, and the holder's points are replaced.
    /// </summary>
    /// <returns><c>null</c> when the cell was written (and the row refreshed) — else why not.</returns>
    public string? Edit(EditorSession s, int row, PointTableColumn column, string text)
    {
        Document d = document;
        string value = text.Trim();
        // Text formats with three decimals in pt-BR, so a cell left as shown counts as unchanged
        // and writes nothing.
        if (value == Text(row, column))
            return null;
        bool numeric = column is PointTableColumn.East or PointTableColumn.North or PointTableColumn.Elevation;
        double? parsed = numeric ? Number(value) : default;
        // Only the three coordinate columns need a number; Number rejects infinity and NaN as well
        // as text.
        if (numeric && parsed is null)
            return "O valor não é um número.";
        Insert ownerRow = owner[row];

        if (IsCompact(row))
        {
            if (!numeric)
                return "Um ponto de um terreno não tem número, descrição nem grupo próprios — vale E, N ou a cota.";
            // The whole vertex list is rebuilt with one vertex changed and written back in a
            // single transaction; the cached row then takes that vertex's values.
            List<SurfacePoint> holder = PointGroups.CompactPoints(ownerRow).ToList();
            int i = index[row];
            SurfacePoint p = holder[i];
            holder[i] = column switch
            {
                PointTableColumn.East => p with { X = parsed!.Value },
                PointTableColumn.North => p with { Y = parsed!.Value },
                _ => p with { Z = parsed!.Value },
            };
            using Transaction tr = s.StartTransaction("Pontos — planilha");
            PointGroups.ReplaceCompact(s, tr, ownerRow, holder);
            tr.Commit();
            (east[row], north[row], elevation[row]) = (holder[i].X, holder[i].Y, holder[i].Z);
            return null;
        }

        // Only blocks that carry a survey record in their app data can be edited; anything else is
        // refused before a transaction is opened.
        SurveyPoint? record = PointSurvey.ParseRecord(ownerRow.GetAppData(PointSurvey.RecordName));
        if (record is null)
            return "Esse ponto não é um registro do Umbrella.";
        using Transaction t = s.StartTransaction("Pontos — planilha");
        switch (column)
        {
            case PointTableColumn.Number:
                if (value.Length == 0)
                    return "O ponto precisa de um número.";
                PointUpdateResult renamed = PointSurvey.Update(s, t, [new PointEdit(ownerRow, value)], true);
                // An edit that raised no error but updated nothing is also undone, so a rename is
                // never half applied.
                if (renamed.Errors.Count > 0 || renamed.Updated == 0)
                {
                    t.Abort();
                    return renamed.Errors.Count > 0 ? string.Join(" ", renamed.Errors) : "A mudança não foi aplicada.";
                }
                // The cached number is read back from the record, since Update may store a
                // different name than the typed text.
                this.number[row] = PointSurvey.ParseRecord(ownerRow.GetAppData(PointSurvey.RecordName))?.Name ?? value;
                break;
            case PointTableColumn.East:
            case PointTableColumn.North:
                // Only the edited axis takes the new value; the other keeps its cached coordinate.
                double x = column == PointTableColumn.East ? parsed!.Value : east[row];
                double y = column == PointTableColumn.North ? parsed!.Value : north[row];
                if (!PointSurvey.MoveTo(d, t, ownerRow, x, y))
                {
                    t.Abort();
                    return "O ponto não aceita mudar de posição (o SIGEF de um terreno é um conjunto à parte).";
                }
                (east[row], north[row]) = (x, y);
                break;
            case PointTableColumn.Elevation:
                PointSurvey.Rewrite(t, ownerRow, record with { Elevation = parsed!.Value });
                // The block is moved by the difference between the new elevation and its current
                // Z, so its Z follows the record's elevation.
                ownerRow.TransformBy(Matrix3d.Translation(new Vector3d(0, 0, parsed!.Value - ownerRow.InsertPoint.Z)));
                elevation[row] = parsed!.Value;
                break;
            case PointTableColumn.Description:
                PointSurvey.SetDescription(t, ownerRow, value);
                description[row] = value;
                break;
            default:
                PointGroupInfo? wanted = PointGroups.Find(d, value);
                // An unknown group name passes this check and is handed to Assign as typed.
                if (wanted is not null && (wanted.Compact || wanted.IsAll))
                {
                    t.Abort();
                    return "O ponto só entra em um grupo criado por ele mesmo ou pela confirmação.";
                }
                PointGroups.Assign(t, [ownerRow], value);
                this.group[row] = value;
                break;
        }
        // Each return that comes before this line leaves the transaction uncommitted; the error
        // branches abort it explicitly.
        t.Commit();
        return null;
    }
}

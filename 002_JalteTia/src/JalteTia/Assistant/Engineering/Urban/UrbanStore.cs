using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Localization;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;

namespace JalteTia.Assistant.Engineering.Urban;

/// <summary>Stores urban areas as JSON app data on drawing entities.</summary>
public static class UrbanStore
{
    /// <summary>App-data key under which an entity carries its urban area.</summary>
    public const string Record = "UMB_URBANO";

    /// <summary>Hidden, non-plotting layer that holds the point carriers of areas.</summary>
    public const string AnchorLayer = "UMB-URBANO";

    private static IEnumerable<UrbanItem> Each(Document d)
    {
        foreach (Entity entity in d.ModelSpace.Entities)
        {
            string raw = entity.GetAppData(Record);
            if (raw is null)
                continue;
            UrbanProperty data = ReurbJson.Parse<UrbanProperty>(raw);
            // Entities without an id are skipped, so they never count toward HasAny, ById or the
            // names Fresh avoids.
            if (data is null || data.Id.Length == 0)
                continue;
            // Decrypts the people into the freshly parsed data; each enumeration works on new
            // copies, so edits reach the drawing only through Write.
            Open(data);
            yield return new UrbanItem(entity, data);
        }
    }

    /// <summary>Every urban area in the drawing. Active first.</summary>
    public static List<UrbanItem> All(Document d)
    {
        // Descending on a bool puts the active area first; the rest follow by title, ignoring
        // case.
        return Each(d)
            .OrderByDescending(static item => item.Data.Active)
            .ThenBy(static item => item.Data.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>The active area, or the first one when none is active.</summary>
    public static UrbanItem? Active(Document d) => All(d).FirstOrDefault(static item => item.Data.Active) ?? All(d).FirstOrDefault();

    /// <summary>Finds one area by id.</summary>
    public static UrbanItem? ById(Document d, string id)
    {
        return Each(d).FirstOrDefault(item => string.Equals(item.Data.Id, id, StringComparison.Ordinal));
    }

    /// <summary>Whether the drawing holds any urban area.</summary>
    public static bool HasAny(Document d) => Each(d).Any();

    /// <summary>Stamps a fresh urban area on the support carrier. Exactly one area is active at a time.</summary>
    public static UrbanItem Create(Document d, Transaction tr, UrbanProperty? data = null)
    {
        UrbanProperty p = data ?? Fresh(d);
        p.Active = true;
        // Other areas are demoted with keepPeople so their stored cipher is written back
        // untouched.
        foreach (UrbanItem other in Each(d))
        {
            if (!other.Data.Active)
                continue;
            other.Data.Active = false;
            Write(tr, other.Entity, other.Data, keepPeople: true);
        }

        Layer layer = Layer(d, tr);
        // The point sits at the default location on the hidden layer and only carries data until
        // MoveToPolyline gives it a polyline.
        Point point = new(layer, default);
        tr.Add(point);
        Write(tr, point, p, keepPeople: false);
        return new UrbanItem(point, p);
    }

    /// <summary>Stamps the urban JSON onto an entity. <paramref name="keepPeople"/> skips resealing the people.</summary>
    public static void Write(Transaction tr, Entity entity, UrbanProperty data, bool keepPeople = false)
    {
        // While locked, Open has emptied the people fields; sealing them then would replace the
        // stored cipher with nothing.
        if (!keepPeople && !data.PeopleLocked)
            Seal(data);
        tr.Modify(entity);
        entity.SetAppData(Record, ReurbJson.Write(data));
    }

    /// <summary>Makes the area with this id the only active one.</summary>
    public static void SetActive(Document d, Transaction tr, string id)
    {
        foreach (UrbanItem item in Each(d))
        {
            bool active = string.Equals(item.Data.Id, id, StringComparison.Ordinal);
            // Only changed areas are rewritten. An id that matches no area leaves every area
            // inactive.
            if (item.Data.Active == active)
                continue;
            item.Data.Active = active;
            Write(tr, item.Entity, item.Data, keepPeople: true);
        }
    }

    /// <summary>Moves an area's data onto an existing polyline and drops it from the old carrier.</summary>
    public static void MoveToPolyline(Transaction tr, UrbanItem item, Polyline polyline)
    {
        // Writing and then clearing the record on the same entity would delete the data it just
        // received.
        if (ReferenceEquals(item.Entity, polyline))
            return;
        Write(tr, polyline, item.Data, keepPeople: true);
        if (item.Entity is Point)
        {
            // A point that stood in for missing geometry is scaffolding, not a drawn area.
            tr.Erase(item.Entity);
            return;
        }

        // Other carriers stay in the drawing and only lose the record.
        tr.Modify(item.Entity);
        item.Entity.SetAppData(Record, null);
    }

    /// <summary>Erases the carrier.</summary>
    public static void Remove(Transaction tr, UrbanItem item) => tr.Erase(item.Entity);

    /// <summary>Unlocks the people. False on a wrong password.</summary>
    public static bool Unlock(UrbanProperty data, string password)
    {
        if (!ReurbCrypto.UnlockRing(data.Id, data.Keys, password))
            return false;
        // The ring now yields the key, so Open can decrypt the cipher into the plain fields.
        data.PeopleLocked = false;
        Open(data);
        return true;
    }

    private static void Seal(UrbanProperty d)
    {
        UrbanPeople people = new()
        {
            Applicant = d.Applicant,
            Holders = d.Holders.Where(static person => !person.IsEmpty).ToList(),
        };
        // Empty holders are dropped before sealing, so a list of blank entries counts as no
        // people.
        bool clear = people.Applicant.IsEmpty && people.Holders.Count == 0;
        // An area that never had people gets no key ring at all.
        if (clear && d.Sealed is null && d.Keys is null)
            return;
        ReurbKeyRing? keys = d.Keys;
        ReurbCrypto.EnsureRing(d.Id, ref keys, out byte[] dek);
        d.Keys = keys;
        // Clearing the people drops the cipher but keeps the key ring.
        d.Sealed = clear ? null : ReurbCrypto.Seal(dek, ReurbJson.Write(people));
        d.PeopleLocked = false;
    }

    private static void Open(UrbanProperty d)
    {
        d.Applicant = new ReurbOccupant();
        d.Holders = [];
        d.PeopleLocked = false;
        if (d.Sealed is null)
            return;
        // Without a usable key, the fields stay empty and the cipher stays in Sealed.
        if (!ReurbCrypto.TryOpen(d.Id, d.Keys, out byte[] dek))
        {
            // Keep the cipher for the next save.
            d.PeopleLocked = true;
            return;
        }
        UrbanPeople? people = ReurbJson.Parse<UrbanPeople>(ReurbCrypto.Unseal(dek, d.Sealed));
        if (people is null)
            return;
        // Null parts in the decrypted JSON become empty values, never null.
        d.Applicant = people.Applicant ?? new ReurbOccupant();
        d.Holders = people.Holders ?? [];
    }

    /// <summary>A fresh area whose number and name no other area already holds.</summary>
    private static UrbanProperty Fresh(Document d)
    {
        List<UrbanItem> items = Each(d).ToList();
        // Both the name and the number are compared trimmed and ignoring case.
        HashSet<string> names = items.Select(static i => i.Data.Name.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        HashSet<string> used = items.Select(static i => i.Data.LotNumber.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Counts up from 1 and skips any n whose number or name is already in use. For example,
        // with numbers for 1 and 2 taken, the new area gets 3. The sets are finite, so the loop
        // always ends.
        for (int n = 1;; n++)
        {
            string number = n.ToString(StringTable.NumberFormat(), CultureInfo.InvariantCulture);
            string name = StringTable.AreaNamePrefix() + number;
            if (!used.Contains(number) && !names.Contains(name))
                return new UrbanProperty { Name = name, LotNumber = number };
        }
    }

    private static Layer Layer(Document d, Transaction tr)
    {
        if (d.Layers[AnchorLayer] is { } existing)
            return existing;
        Layer layer = new(AnchorLayer)
        {
            Color = CadColor.FromIndex(8),
            IsPlottable = false,
            IsOn = false,
        };
        d.Layers.Add(layer);
        // Registers the layer addition with the transaction so undo removes it and redo adds it
        // back.
        tr.Record(() => d.Layers.Remove(layer), () => d.Layers.Add(layer));
        return layer;
    }
}

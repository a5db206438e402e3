/*
 * Handles JSON messages from the embedded web map page and pushes window state back to it.
 * OnMapMessage dispatches on the message "type": "load" posts an init payload and enables scene
 * pushing, "viewport" updates the cached frame and restarts the refresh timer, and pointer, box
 * and search messages go to hover, selection and search. PushScene serializes scene groups through
 * SceneJson, sending geometry only for keys the page has not yet received, then updates markers
 * and the hover key. When UsesWebMap is false, redraw paths invalidate the native Map instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Avalonia.Input;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.App.Services;
using JalteTia.Geo;
using JalteTia.Geo.Areas;

namespace JalteTia.App.Dialogs;

public sealed partial class AreasWindow : UmbrellaWindow
{
    internal void OnMapMessage(JsonElement p)
    {
        // Returns the fallback when the key is absent or not a JSON number, so a string such as
        // "12" is ignored.
        double Num(string key, double fallback)
            => p.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : fallback;

        // Only a literal JSON true counts; false, a missing key or the string "true" all give
        // false.
        bool Flag(string key)
            => p.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;

        // NaN marks a missing value here, so the point is null unless both lat and lon are
        // numbers.
        LonLat? Point()
        {
            var pointLat = Num("lat", double.NaN);
            var pointLon = Num("lon", double.NaN);
            return double.IsNaN(pointLat) || double.IsNaN(pointLon) ? null : new LonLat(pointLon, pointLat);
        }

        // Messages are dropped when the window is not on the web map or the payload has no string
        // type; unknown types fall through the switch with no effect.
        if (!UsesWebMap || !p.TryGetProperty("type", out var p1) || p1.ValueKind != JsonValueKind.String) return;
        switch (p1.GetString())
        {
            // _searching is set only after init is sent, and _ringCache is cleared, so the following scene push
            // resends every group in full to the fresh page.
            case "load": // the map is up: seed it, then flush any queued search
                {
                    // Width and height are floored at 50, e.g. a reported w of 20 is stored as 50.
                    _frame.Item4 = Math.Max(Num("w", _frame.Item4), 50.0);
                    _frame.Item5 = Math.Max(Num("h", _frame.Item5), 50.0);
                    // The starting center comes from WebMapStart rather than the message, and is
                    // written into the frame so later reads match what init tells the page.
                    var (centerLat, centerLon, centerZoom) = WebMapStart();
                    _frame.Item1 = centerLat;
                    _frame.Item2 = centerLon;
                    _frame.Item3 = centerZoom;
                    Post(new
                    {
                        type = "init",
                        kind = WebMapBrowser.KindName(Map.Kind),
                        bg = ThemeHex("btn", Color.FromRgb(27, 29, 33)),
                        accent = ThemeHex("accent", Color.FromRgb(28, 127, 214)),
                        lat = centerLat,
                        lon = centerLon,
                        zoom = centerZoom,
                        outlines = OutlineArrays(),
                        tiles = _tiles is null ? null : new { z = 105, px = 22 }
                    });
                    // The note appears only when there is neither a tile service nor a tile source
                    // on the map.
                    if (_tiles is null && Map.TileSource == null)
                        ShowMapNote("map unavailable");
                    // Search text or a message set before the page loaded is replayed, since the
                    // new page starts without it.
                    if (_searchMessage.Length > 0 || (_searchBox.Text ?? string.Empty).Length > 0)
                        Post(new { type = "search", text = _searchBox.Text ?? string.Empty, message = _searchMessage });
                    _searching = true;
                    _ringCache.Clear();
                    OnWebMapReady();
                    break;
                }

            case "viewport": // zooming is view-only: the scale is not written back to the search box
                {
                    // Any missing field keeps its previous value, and the reported scale goes into
                    // the third slot.
                    _frame = (Num("cLat", _frame.Item1), Num("cLon", _frame.Item2), Num("scale", _frame.Item3), Math.Max(Num("w", _frame.Item4), 50.0), Math.Max(Num("h", _frame.Item5), 50.0));
                    // Stop then Start restarts the interval, so a burst of viewport messages leads
                    // to a single refresh after the last one.
                    _refreshTimer.Stop();
                    _refreshTimer.Start();
                    // Viewport changes flagged auto still restart the timer but skip tile
                    // coverage.
                    if (Flag("auto")) break;
                    EnsureTileCoverage();
                    break;
                }

            case "heart":
                HoverAt(Point());
                break;

            case "pick":
                {
                    if (Point() is not { } point) break;
                    // Ctrl and Shift flags combine into one value, e.g. both true gives Control |
                    // Shift.
                    var modifiers = (Flag("ctrl") ? KeyModifiers.Control : KeyModifiers.None) | (Flag("shift") ? KeyModifiers.Shift : KeyModifiers.None);
                    // Selection runs as background work under the "maptiles" name instead of
                    // inside this handler.
                    BackgroundWork.GuardAsync("maptiles", () => SelectAt(point, modifiers));
                    break;
                }

            case "edge":
                OnWebMapLeft();
                break;

            case "box":
                SelectWithin(new GeoBox(Num("w", 0.0), Num("stroke", 0.0), Num("south", 0.0), Num("east", 0.0)));
                break;

            case "search":
                {
                    // Missing or non-string text becomes an empty string, which is still written
                    // to the box and searched.
                    var text = p.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() ?? string.Empty : string.Empty;
                    _searchBox.Text = text;
                    BackgroundWork.GuardAsync("maptiles", () => Search(text));
                    break;
                }

            case "clear":
                // Selection is cleared only when the clear field equals "AreaHere".
                if (p.TryGetProperty("clear", out var target) && target.GetString() == "AreaHere") ClearSelection();
                break;
        }
    }

    /// <summary>
    /// Rings with fewer than 4 vertices are dropped; each kept ring becomes an array of [lon, lat]
    /// pairs, the same order used in scene JSON.
    /// </summary>
    double[][][] OutlineArrays()
        => OutlineRings.Where(r => r.Count >= 4).Select(r => r.Select(v => new[] { v.Lon, v.Lat }).ToArray()).ToArray();

    void RefreshOutlines()
    {
        if (UsesWebMap) Post(new { type = "outlines", outlines = OutlineArrays() });
        else Map.InvalidateVisual();
    }

    string ThemeHex(string p, Color q)
    {
        // If the theme brush is not a solid color brush, the given default is used; alpha is
        // dropped, e.g. RGB 27,29,33 gives "#1B1D21".
        var w = (FindBrush(p, q) as ISolidColorBrush)?.Color ?? q;
        return FormattableString.Invariant($"#{w.R:X2}{w.G:X2}{w.B:X2}");
    }

    /// <summary>Surface a failed tile load in the page.</summary>
    void ShowTileStatus(bool p) => ShowMapNote(p ? string.Empty : "map unavailable - " + (_tiles?.LastError ?? "no tile source configured"));

    void ShowMapNote(string p)
    {
        // A note equal to the last one is not reposted; _addressKey keeps the last note text,
        // which MapMessage exposes.
        if (p == _addressKey) return;
        _addressKey = p;
        Post(new { type = "note", text = p });
    }

    public string MapMessage => _addressKey;

    void EnsureTileCoverage()
    {
        // Copied to a local so the background lambda works on the same instance that was checked
        // for null.
        var tiles = _tiles;
        if (tiles is null) return;

        var kind = Map.Kind;
        var zoom = ViewZoom;
        var box = ViewBox;
        // The north-west corner's pixel position is divided into 256-pixel steps and rounded, e.g.
        // px 1000 gives 4; coverage is requested only when kind, zoom or that step changes.
        var (px, py) = WebMercator.ToPixel(box.North, box.West, zoom);
        var tileKey = (kind, zoom, (int)Math.Round(px / 256), (int)Math.Round(py / 256));
        if (_lastTile == tileKey) return; // pan inside the same tile block
        _lastTile = tileKey;

        // The key is stored before loading starts, and the load itself runs in the background.
        BackgroundWork.Run("maptiles", () => tiles.EnsureCoverageAsync(box, zoom, kind));
    }

    internal static string LabelFor(AreaFeature p)
    {
        // Names of 1 to 28 characters are used as they are; empty or longer names fall back below.
        if (p.Name.Length is > 0 and <= 28) return p.Name;

        if (p.LayerId != "census") return p.ShortCode;
        // Census features show hectares to one decimal, preferring ServiceAreaHa over
        // ComputedAreaHa, e.g. 12.345 becomes "12.3 ha" with Culture's decimal separator.
        return (p.ServiceAreaHa ?? p.ComputedAreaHa).ToString("0.0", Culture) + " ha";
    }

    void Redraw()
    {
        if (!UsesWebMap) { Map.InvalidateVisual(); return; }
        PushScene();
    }

    void SyncHeart()
    {
        if (!UsesWebMap) { Map.InvalidateVisual(); return; }
        // The heart message is posted only when the hovered key changes; a null key is sent when
        // nothing is hovered.
        if (_pointAddress != _dataFeature?.Key)
        {
            _pointAddress = _dataFeature?.Key;
            Post(new { type = "heart", key = _dataFeature?.Key });
        }
    }

    /// <summary>
    /// Does nothing until the map has loaded (_searching) and a channel exists. Each scene group is resent
    /// only when its item count or key-order hash changes, so an unchanged group costs no traffic.
    /// </summary>
    void PushScene()
    {
        if (_mapChannel is not { } ch || !_searching) return;
        // Collects the group keys seen in this pass so stale groups can be found afterward.
        var already = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (key, fill, items) in SceneGroups())
        {
            already.Add(key);
            var sig = new HashCode();
            // The hash follows item order, so reordering the same keys also triggers a resend.
            foreach (var i in items) sig.Add(i.Key, StringComparer.Ordinal);
            var code = sig.ToHashCode();
            _ringCache.TryGetValue(key, out var prev);
            // A group with no cached key set, such as after the load message clears the cache, is
            // always sent.
            if (prev.Item3 is null || prev.Item1 != items.Count || prev.Item2 != code)
            {
                // Passing the previous key set makes the message list every key while carrying
                // geometry only for new ones.
                ch.Post(SceneJson(key, fill, items, prev.Item3));
                _ringCache[key] = (items.Count, code, new HashSet<string>(items.Select(i => i.Key)));
            }
        }

        // Groups that no longer appear get an empty scene so the page drops them; the list is
        // copied first because _ringCache is changed inside the loop.
        foreach (var w in _ringCache.Keys.Where(k => !already.Contains(k)).ToList())
        {
            ch.Post(JsonSerializer.Serialize(new { type = "scene", key = w, keys = Array.Empty<string>() }));
            _ringCache.Remove(w);
        }

        // Markers are compared as newline-joined keys, so the same keys in the same order cause no
        // post.
        var markers = string.Join('\n', _selected.Select(feature => feature.Key));
        if (markers != _addressText)
        {
            _addressText = markers;
            Post(new { type = "markers", items = _selected.Select(feature => feature.Key).ToArray() });
        }

        SyncHeart();
    }

    static string SceneJson(string key, int fill, List<SceneItem> items, HashSet<string>? already)
    {
        using var ms = new MemoryStream();
        using var w = new Utf8JsonWriter(ms);
        w.WriteStartObject();
        w.WriteString("type", "scene");
        w.WriteString("key", key);
        w.WriteNumber("fill", fill);
        w.WriteStartArray("keys");
        foreach (var i in items) w.WriteStringValue(i.Key);
        w.WriteEndArray();
        w.WriteStartArray("items");
        foreach (var i in items)
        {
            // Keys already held by the page stay in "keys" but are not repeated with geometry.
            if (already?.Contains(i.Key) == true) continue;
            w.WriteStartObject();
            w.WriteString("key", i.Key);
            w.WriteString("color", i.Color);
            w.WriteNumber("fill", i.Fill);
            w.WriteNumber("stroke", i.Stroke);
            w.WriteNumber("w", i.Width);
            w.WriteString("label", i.Label);
            w.WriteStartArray("polys");
            foreach (var p in i.Polygons)
            {
                w.WriteStartArray();
                // Each polygon is written as an array of rings, the outer ring first and its holes
                // after.
                foreach (var ring in p.Holes.Prepend(p.Outer))
                {
                    w.WriteStartArray();
                    // Coordinates are rounded to 7 decimals and written lon then lat.
                    foreach (var v in ring) { w.WriteNumberValue(Math.Round(v.Lon, 7)); w.WriteNumberValue(Math.Round(v.Lat, 7)); }

                    w.WriteEndArray();
                }

                w.WriteEndArray();
            }

            w.WriteEndArray();
            w.WriteEndObject();
        }

        w.WriteEndArray();
        w.WriteEndObject();
        w.Flush();
        // The writer is flushed first; GetBuffer can be longer than the data, so only ms.Length
        // bytes are decoded.
        return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
    }
}

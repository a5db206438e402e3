using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Terrain;

namespace JalteTia.App.Controls;

/// <summary>
/// Incremental Markdown surface for streamed replies. Instead of re-wrapping
/// and re-measuring the whole accumulated reply on every chunk, this
/// commits the already-buffered Markdown once into a fixed container and
/// rebuilds only a small pending tail, coalescing other deltas into at most
/// one pass per timer tick.
/// </summary>
public sealed class StreamingMarkdown
{
    /// <summary>Coalescing window between two pending-tail rebuilds.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Upper bound for the backoff interval; with a build time of 30 ms the interval becomes 120
    /// ms, and any build over 100 ms pins it here.
    /// </summary>
    public static readonly TimeSpan MaxInterval = TimeSpan.FromMilliseconds(400);

    private readonly System.Text.StringBuilder text = new System.Text.StringBuilder();
    private readonly Avalonia.Threading.DispatcherTimer timer;
    private readonly StackPanel committed = new StackPanel { Spacing = 4 };
    private readonly ContentControl pending = new ContentControl();
    private readonly StackPanel root;
    private int committedTo;
    /// <summary>
    /// Starts at -1 so the first Render always runs, even for empty text.
    /// </summary>
    private int renderedLength = -1;

    public StreamingMarkdown(bool throttle = true)
    {
        root = new StackPanel { Spacing = 4 };
        root.Children.Add(committed);
        root.Children.Add(pending);
        // Without throttling no timer exists and the caller must call Render itself.
        if (throttle)
            timer = new Avalonia.Threading.DispatcherTimer(
                Interval, Avalonia.Threading.DispatcherPriority.Background,
                (_, _) => { timer.Stop(); Render(); });
    }

    public StackPanel View => root;

    public string Text => text.ToString();

    /// <summary>Number of render passes; exposed to check that the
    /// coalescing actually collapses a burst of deltas into a single one.</summary>
    public int RenderCount { get; private set; }

    public bool IsFinished { get; private set; }

    /// <summary>
    /// True while an append-scheduled render is waiting for its dispatcher
    /// tick. Callers that need the rendered shape to match the buffered text
    /// now can flush it with Render() first.
    /// </summary>
    public bool IsRenderPending => timer?.IsEnabled == true;

    public void Append(string delta)
    {
        // Text after Finish is dropped, keeping the final strict render authoritative.
        if (IsFinished || delta.Length == 0) return;
        text.Append(delta);
        // Starting only when idle keeps a burst of deltas from pushing the tick back, so the first
        // pending delta renders within one interval.
        if (timer is not null && !timer.IsEnabled)
            timer.Start();
    }

    public void Render()
    {
        timer?.Stop();
        var snapshot = text.ToString();
        // An unchanged length means no delta arrived since the last pass; skipping keeps a timer
        // tick or explicit flush from rebuilding the tail for nothing.
        if (snapshot.Length == renderedLength) return;
        renderedLength = snapshot.Length;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Only text before the stable length is committed; committed blocks are never rebuilt, so
        // the stable point must not move back past text already committed.
        var stable = MarkdownView.StableLength(snapshot);
        if (stable > committedTo)
        {
            // Blocks up to the stable length are built once and moved into
            // the committed container.
            var built = (Panel)MarkdownView.Build(snapshot[committedTo..stable]);
            // The children are copied out and detached before being added, since a control cannot
            // sit in two panels at once.
            var blocks = built.Children.ToList();
            built.Children.Clear();
            committed.Children.AddRange(blocks);
            committedTo = stable;
        }

        // The tail is rebuilt on every pass; until finished it is built
        // tolerantly so half-arrived Markdown still renders.
        var tail = snapshot[committedTo..];
        // A tail of only whitespace clears the pending slot instead of building an empty block, so
        // blank lines between blocks add no visual row.
        pending.Content = tail.Trim().Length == 0
            ? null
            : MarkdownView.Build(IsFinished ? tail : MarkdownView.Tolerant(tail));
        RenderCount++;
        // Cost-aware backoff: while text keeps arriving, the interval tracks
        // the measured build time so rendering can never consume more than
        // about a quarter of the UI thread. A huge reply streams updates near
        // the max interval instead of freezing.
        if (timer is not null)
            timer.Interval = TimeSpan.FromMilliseconds(
                Math.Clamp(sw.Elapsed.TotalMilliseconds * 4, Interval.TotalMilliseconds,
                    MaxInterval.TotalMilliseconds));
    }

    public void Finish()
    {
        if (IsFinished) return;
        IsFinished = true;
        timer?.Stop();
        // Resetting the rendered length forces this final pass even when no text arrived since the
        // last one, so the tail is rebuilt strictly rather than tolerantly.
        renderedLength = -1;
        Render();
    }
}

/// <summary>
/// One row of the composer's terrain surface picker: a terrain surface,
/// its kind and its availability status.
/// </summary>
public sealed record SurfaceRow(TerrainSurface Surface, string Kind, string Status)
{
    public string Name => Surface.Name;

    /// <summary>
    /// Used as the display text in the picker, joining name, kind and status.
    /// </summary>
    public override string ToString() => $"{Name} · {Kind} · {Status}";
}

/// <summary>
/// One node of the assistant-session surface explorer. <paramref name="Row"/>
/// locates the surface; <paramref name="Kind"/> marks fixed-hierarchy nodes
/// and is one of <c>superficie</c>, <c>definicao</c>, <c>grupos</c>,
/// <c>grupo</c>, <c>arquivos-pontos</c>, <c>arquivos-elevacao</c>,
/// <c>arquivo-elevacao</c>, <c>linhas-de-quebra</c>, <c>linha-de-quebra</c>,
/// <c>curvas-existentes</c>, <c>contornos</c>, <c>limite</c>, <c>edicoes</c>;
/// <paramref name="Value"/> optionally identifies the node's data item.
/// Equality is value-based and covers every field.
/// </summary>
public sealed record SurfaceNode(
    SurfaceRow Row,
    string Kind,
    string? Value = null)
{
    /// <summary>Fixed-hierarchy kind markers, kept in one place so typos
    /// fail to compile instead of silently mis-routing rows.</summary>
    public const string Surface = "superficie";
    public const string Definition = "definicao";
    public const string Groups = "grupos";
    public const string Group = "grupo";
    public const string PointFiles = "arquivos-pontos";
    public const string ElevationFiles = "arquivos-elevacao";
    public const string ElevationFile = "arquivo-elevacao";
    public const string Breaklines = "linhas-de-quebra";
    public const string Breakline = "linha-de-quebra";
    public const string ContourData = "curvas-existentes";
    public const string Boundaries = "contornos";
    public const string Boundary = "limite";
    public const string Edits = "edicoes";
}

/// <summary>
/// A point group node of the surface explorer.
/// </summary>
public sealed record PointGroupNode(PointGroupInfo Group);

using System;
using System.Collections.Generic;
using JalteTia.Core.Model;

namespace JalteTia.Assistant.Mcp;

/// <summary>
/// Rights and allowances for one assistant process.
/// </summary>
public sealed class AssistantSession
{
    /// <summary>
    /// Additional material changes accepted after the first object in one confirmation window.
    /// </summary>
    public const int MassEditThreshold = 5;

    /// <summary>
    /// Number of source files whose page render calls share one prepared view.
    /// </summary>
    public const int PageCacheFiles = 30;

    /// <summary>
    /// Weak tables keyed by document or layout drop their entries once the model object is
    /// collected, so a closed document never keeps its created handles alive.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, HashSet<ulong>> _created = new();
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, object> _createdDocuments = new();
    private readonly HashSet<string> _createdFiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<Layout, object> _createdLayouts = new();
    /// <summary>
    /// Entries stay in insertion order, so index 0 is always the oldest remembered file and the
    /// first one dropped when the cache is full.
    /// </summary>
    private readonly List<(string Path, DateTime Stamp, IReadOnlyList<byte[]> Pages)> _pages = new();
    private SessionAllowances _allowances;

    /// <summary>
    /// Gets or sets granted rights.
    /// </summary>
    public SessionAllowances Allowances
    {
        get => _allowances;
        set => _allowances = value;
    }

    /// <summary>
    /// Returns whether every named right was granted.
    /// </summary>
    public bool Allows(SessionAllowances allowance) => (Allowances & allowance) == allowance;

    /// <summary>
    /// Returns whether the assistant created the entity.
    /// </summary>
    public bool IsCreated(Document document, ulong handle)
    {
        lock (_sync) return _created.TryGetValue(document, out HashSet<ulong>? set) && set.Contains(handle);
    }

    /// <summary>
    /// Records entities created by the assistant.
    /// </summary>
    public void MarkCreated(Document document, IEnumerable<ulong> handles)
    {
        lock (_sync)
        {
            // GetValue creates the handle set on first use; it is filled under _sync because
            // HashSet is not thread-safe.
            HashSet<ulong> set = _created.GetValue(document, static _ => new());
            foreach (ulong h in handles) set.Add(h);
        }
    }

    /// <summary>
    /// Number of entities recorded as created in one document.
    /// </summary>
    public int CreatedCount(Document document)
    {
        lock (_sync) return _created.TryGetValue(document, out HashSet<ulong>? set) ? set.Count : 0;
    }

    /// <summary>
    /// Returns whether the assistant created the document.
    /// </summary>
    public bool IsCreatedDocument(Document document)
    {
        lock (_sync) return _createdDocuments.TryGetValue(document, out _);
    }

    /// <summary>
    /// Records a document created by the assistant.
    /// </summary>
    public void MarkCreatedDocument(Document document)
    {
        // The stored object is only a presence marker; AddOrUpdate lets a document be marked twice
        // without throwing.
        lock (_sync) _createdDocuments.AddOrUpdate(document, new object());
    }

    /// <summary>
    /// Returns whether the assistant created the layout.
    /// </summary>
    public bool IsCreatedLayout(Layout layout)
    {
        lock (_sync) return _createdLayouts.TryGetValue(layout, out _);
    }

    /// <summary>
    /// Records a layout created by the assistant.
    /// </summary>
    public void MarkCreatedLayout(Layout layout)
    {
        lock (_sync) _createdLayouts.AddOrUpdate(layout, new object());
    }

    /// <summary>
    /// Records a file written by the assistant.
    /// </summary>
    public void RegisterFile(string path)
    {
        // Paths are stored fully qualified and compared case-insensitively, so "out.pdf" and a
        // differently cased absolute path to the same file count as one entry.
        lock (_sync) _createdFiles.Add(System.IO.Path.GetFullPath(path));
    }

    /// <summary>
    /// Returns whether the assistant wrote the file.
    /// </summary>
    public bool IsCreatedFile(string path)
    {
        lock (_sync) return _createdFiles.Contains(System.IO.Path.GetFullPath(path));
    }

    /// <summary>
    /// Returns whether writing to the path would replace a file the assistant did not create.
    /// </summary>
    public bool OverwritesUserFile(string path) => System.IO.File.Exists(path) && !IsCreatedFile(path);

    /// <summary>
    /// Keeps the rendered pages of a source file for later render calls.
    /// </summary>
    public void RememberPages(string path, IReadOnlyList<byte[]> pages)
    {
        string full = System.IO.Path.GetFullPath(path);
        lock (_sync)
        {
            // A file appears at most once: a new render replaces the old entry and moves the file
            // to the newest end.
            _pages.RemoveAll(p => string.Equals(p.Path, full, StringComparison.OrdinalIgnoreCase));
            // A file missing at render time is stamped with DateTime.MinValue, and since Pages
            // only returns a hit for an existing file, that entry is never returned.
            _pages.Add((full, System.IO.File.Exists(full) ? System.IO.File.GetLastWriteTimeUtc(full) : DateTime.MinValue, pages));
            while (_pages.Count > PageCacheFiles) _pages.RemoveAt(0);
        }
    }

    /// <summary>
    /// Returns the rendered pages of a source file when the file has not changed since they were rendered.
    /// </summary>
    public IReadOnlyList<byte[]>? Pages(string path)
    {
        string full = System.IO.Path.GetFullPath(path);
        lock (_sync)
        {
            (string Path, DateTime Stamp, IReadOnlyList<byte[]> Pages) hit =
                _pages.FindLast(p => string.Equals(p.Path, full, StringComparison.OrdinalIgnoreCase));
            // The stamp must equal the file's current write time; any later save, even one that
            // leaves the content unchanged, makes the cached pages stale and returns null.
            return hit.Pages != null && System.IO.File.Exists(full)
                && System.IO.File.GetLastWriteTimeUtc(full) == hit.Stamp ? hit.Pages : null;
        }
    }
}

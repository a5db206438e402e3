using System;
using System.Collections.Generic;

namespace JalteTia.Assistant.Engineering;

/// <summary>An embedded image: PNG bytes, pixel size, width in mm and alignment.</summary>
public sealed record DocPicture(byte[] Png, int Width, int Height, double WidthMm, string Align);

/// <summary>One signer of a document: role, name and further lines.</summary>
public sealed record DocSignature(string Role, string Name, IReadOnlyList<string> Lines);

/// <summary>One paragraph of a document.</summary>
public sealed record DocParagraph
{
    /// <summary>Stable id of the paragraph.</summary>
    public required string Id { get; init; }
    /// <summary>The paragraph's content block type.</summary>
    public DocBlock Block { get; init; } = DocBlock.Text;
    /// <summary>Body text: the assembled text for text blocks, the caption for images.</summary>
    public string Text { get; init; } = string.Empty;
    /// <summary>Template key the paragraph was generated from.</summary>
    public string? TemplateKey { get; init; }
    /// <summary>The generated text of the paragraph.</summary>
    public string Generated { get; init; } = string.Empty;
    /// <summary>Generated, hand-edited, or hand-inserted.</summary>
    public DocOrigin Origin { get; init; } = DocOrigin.Model;
    /// <summary>The paragraph's source was changed by a recompute.</summary>
    public bool Stale { get; init; }
    /// <summary>When the hand edit was made.</summary>
    public DateTime? EditedAt { get; init; }
    /// <summary>The provenance line; empty when none.</summary>
    public string Source { get; init; } = string.Empty;
    /// <summary>Info-card rows.</summary>
    public IReadOnlyList<DocInfoRow> Info { get; init; }
    /// <summary>Table blocks only: the grid.</summary>
    public DocTable? Table { get; init; }
    /// <summary>Sign blocks only: the signature stack, in order.</summary>
    public IReadOnlyList<DocSignature> Signatures { get; init; }
    /// <summary>Continues the paragraph above.</summary>
    public bool Continues { get; init; }
    /// <summary>The cross-reference marker.</summary>
    public string Marker { get; init; }
    /// <summary>Hand-added paragraph.</summary>
    public bool Inserted { get; init; }
    /// <summary>Image blocks only: embedded picture.</summary>
    public DocPicture? Picture { get; init; }
    /// <summary>The paragraph was reviewed by the user (its staleness is then worth marking).</summary>
    public bool Reviewed { get; init; }

    /// <summary>May the shell put a caret in this paragraph? Text-like blocks are always editable; a
    /// heading, table or picture block becomes editable only once inserted.</summary>
    public bool Editable => Block is DocBlock.Text or DocBlock.List or DocBlock.Note || (Inserted && Block is DocBlock.Heading or DocBlock.Table or DocBlock.Image);
    /// <summary>Does this paragraph carry hand data?</summary>
    public bool Edited => Origin != DocOrigin.Model;
}

/// <summary>One field of a running line (header/footer).</summary>
/// <param name="Text">Literal text of the field.</param>
/// <param name="Id">Identity of the field.</param>
/// <param name="Signature">Signer token name.</param>
public sealed record DocField(string Text, string? Id = null, string? Signature = null)
{
    /// <summary>Resolved signer paragraph id.</summary>
    public string? SignatureId { get; init; }
}

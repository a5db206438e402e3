using System;
using System.Linq;
using JalteTia.Core.Dimensioning;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;

namespace JalteTia.Editor.Commands;

/// <summary>
/// Shared helpers for the dimension creation/edit commands: new dimension defaults,
/// regeneration, the default message-text, and edit-time regeneration of stale dimensions.
/// </summary>
public static class DimensionTools {
    /// <summary>Status line when a non-associative dimension is created.</summary>
    public const string NonAssociative = "Cota não associativa criada.";

    /// <summary>
    /// A new dimension on the current layer with the current style name and a copy of the
    /// document's dimension overrides. Never regenerated here: points follow. Callers add it
    /// to a transaction and assign Measurement.
    /// </summary>
    public static Dimension NewDimension(EditorSession s, DimensionType type) {
        Dimension d = new(s.Document.CurrentLayer) {
            Type = type,
            StyleName = s.Document.CurrentDimensionStyle.Name
        };
        // Overrides are copied onto the dimension so later edits of the document's set cannot reach them.
        foreach ((string key, object value) in s.Document.Settings.DimensionOverrides)
            d.Overrides[key] = value;
        return d;
    }

    /// <summary>Regenerate after a geometry edit: builds the block and adopts the bounds.</summary>
    public static void Regenerate(EditorSession s, Dimension d, Transaction? tr = null) {
        DimensionBuilder builder = new(s.Document, s.TextMeasurer);
        // Without a transaction the call is a plain build (update false); with one and the layer
        // already present, nothing document-level changes, so no tracking is needed.
        if (tr == null || s.Document.Layers[Res.LayerDimensions] != null) {
            builder.Regenerate(d, createDefpoints: tr != null);
            return;
        }
        // First dimension in this document: the dimension layer is created along the way,
        // a document-level change that must be recorded in the transaction.
        BlockSupport.RecordTableAdditions(tr, s.Document, () => { builder.Regenerate(d, createDefpoints: true); return 0; });
    }

    /// <summary>
    /// The default text offered in a <c>&lt;&gt;</c> prompt: the measurement rendered with
    /// the given style, '.' as decimal separator and no text prefix/suffix.
    /// </summary>
    public static string MessageText(Dimension d, DimensionStyle style) {
        // The clone keeps the caller's style unchanged while separator and postfix are overridden.
        DimensionStyle plain = style.Clone(null);
        // 46 is the character code for '.', so the text does not depend on the culture's decimal
        // separator.
        plain[Res.DimVarDecimalSeparator] = 46;
        plain[Res.DimVarTextPostfix] = string.Empty;
        return DimensionText.Linear(d.Measurement, plain);
    }

    /// <summary>Same convention for angular dimensions (degrees text).</summary>
    public static string AngularMessageText(double radians, DimensionStyle style) {
        DimensionStyle plain = style.Clone(null);
        plain[Res.DimVarDecimalSeparator] = 46;
        return DimensionText.Angular(radians, plain, false);
    }

    /// <summary>
    /// Regenerate-on-edit: stale dimensions (IsBlockStale) are regenerated inside the given
    /// transaction; types the builder does not support just have the flag cleared.
    /// </summary>
    public static void RegenerateStale(Transaction tr, EditorSession s) {
        // ToList: Regenerate → Modify changes the space being walked; iterate a snapshot.
        foreach (Dimension d in s.Document.ModelSpace.Entities.OfType<Dimension>().Where(d => d.IsBlockStale).ToList()) {
            // Clearing the flag keeps unsupported dimensions from being revisited on every edit.
            if (!DimensionBuilder.Supports(d)) {
                d.IsBlockStale = false;
                continue;
            }
            // Modify is called before Regenerate so the dimension's prior state is recorded for
            // undo.
            tr.Modify(d);
            Regenerate(s, d, tr);
        }
    }
}

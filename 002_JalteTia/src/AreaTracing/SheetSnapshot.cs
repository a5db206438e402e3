/*
 * Groups one sheet's entities, width, height, image, note and signature into one record.
 */
using System.Collections.Generic;
using JalteTia.Core.Entities;

namespace AreaTracing;

internal sealed record SheetSnapshot(List<Entity> Entities, double Width, double Height,
    ImageContent Image, NoteContent Note, string Signature);

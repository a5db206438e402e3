/*
 * Asks for a target file and turns it into an absolute path with a default extension, asking
 * before it overwrites an existing file. It then builds a payload document from one of three
 * sources: the whole drawing through ExtractAll, a named non-layout block, or picked objects taken
 * relative to a base point. The payload goes to the session's WriteDrawing delegate. Only when
 * that write reports no error are the picked objects erased, in a transaction of their own.
 */
using JalteTia;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace JalteTia.Editor.Commands
{
    /// <summary>
    /// WBLOCK — write objects or a named block to an external drawing file.
    /// </summary>
    public sealed class WblockCommand : EditorCommand
    {
        private static readonly KeywordList KeywordBlock = KeywordList.Parse(
            Str.Xte, Str.Xtf);

        public override string Name => Str.Xtg;
        public override string LocalName => Str.Xth;
        public override IReadOnlyList<string> Aliases => new[] { Str.Te, Str.Tf };
        public override string Description => Str.Xti;

        public override async Task RunAsync(EditorSession s)
        {
            var doc = s.Document;
            s.WriteLine(Str.Xtj);
            var d = await s.GetStringAsync(Str.Xtk);
            if (d.IsCancel || d.Text.Length == 0) return;

            string path = d.Text.Trim('"');
            // Str.Xqv is appended only when the name has no extension. A relative path is resolved
            // against the document's folder, or against the current directory when the document
            // has no file path.
            if (!Path.HasExtension(path)) path += Str.Xqv;
            if (!Path.IsPathRooted(path))
                path = Path.GetFullPath(Path.Combine(
                    (doc.FilePath is { } fp ? Path.GetDirectoryName(fp) : null)
                        ?? Environment.CurrentDirectory, path));
            if (File.Exists(path))
            {
                s.WriteLine(Str.Xtl);
                var ow = await s.GetKeywordAsync(new KeywordPrompt
                {
                    Message = Str.Xtm,
                    Keywords = KeywordBlock,
                    Default = Str.Xaj
                });
                // Only the Str.Pw keyword goes on to overwrite; a cancel or any other keyword ends
                // the command.
                if (ow.IsCancel || ow.Keyword != Str.Pw) return;
            }

            var p = await s.GetStringAsync(Str.Xtn);
            if (p.IsCancel) return;

            Document payload;
            List<Entity>? objs = null;
            if (p.Text == Str.Xto)
                payload = DrawingExtractor.ExtractAll(doc);
            else if (p.Text.Length > 0)
            {
                // An answer equal to Str.Xto1 names the block after the target file's base name.
                // Any other text is used as the block name with surrounding quotes removed.
                string bn = p.Text == Str.Xto1
                    ? Path.GetFileNameWithoutExtension(path) : p.Text.Trim('"');
                var blk = doc.Blocks[bn];
                // Layout blocks are refused in the same way as unknown names.
                if (blk is null || blk.IsLayout)
                {
                    s.WriteLine(Str.Ok + bn + Str.Ov); s.WriteLine(Str.Ou); return;
                }
                payload = DrawingExtractor.ExtractBlock(doc, blk);
            }
            else
            {
                var b = await s.GetPointAsync(new PointPrompt { Message = Str.Xtp });
                if (!b.IsOk) return;
                var sel = await ObjectSelector.SelectAsync(s);
                if (sel is null || sel.Count <= 0) return;
                var want = new HashSet<Entity>(sel, ReferenceEqualityComparer.Instance);
                // Walking model space in draw order keeps the written objects in drawing order
                // rather than pick order, and it leaves out picked entities that are not in model
                // space.
                objs = doc.ModelSpace.DrawOrder().Where(want.Contains).ToList();
                payload = DrawingExtractor.Extract(doc, objs, b.Point);
            }

            // A missing writer or a non-null error string ends the command before anything is
            // erased, so a failed write leaves the drawing unchanged.
            if (s.WriteDrawing is null) { s.WriteLine(Str.Xtq); return; }
            string err = s.WriteDrawing(payload, path);
            if (err is not null) { s.WriteLine(Str.Ym + path + Str.Xtr + err); return; }

            // Objects chosen by selection are erased from the drawing once written.
            if (objs is not null)
            {
                using var et = s.StartTransaction(LocalName);
                et.Erase(objs);
                et.Commit();
            }
        }
    }
}

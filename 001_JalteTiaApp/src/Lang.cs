/*
 * Supplies the drawing commands' captions and messages, grouped by prefix under the nested Cad
 * class. Each value comes from nameof, so the text shown is the property's identifier, and
 * renaming a property changes what the user reads.
 */
namespace JalteTia.App;

// Strings the main window reads that no table holds: each returns its own name; no text is decoded here.
internal static partial class Lang
{
    internal static class Cad
    {
        /// <summary>
        /// Open and close are separate keys that read "CaptionOpen" and "CaptionClose".
        /// </summary>
        public static string CaptionClose => nameof(CaptionClose);
        public static string CaptionOpen => nameof(CaptionOpen);
        public static string GeoAutoOfflinePerimeter => nameof(GeoAutoOfflinePerimeter);
        public static string GeoInsidesAuto => nameof(GeoInsidesAuto);
        public static string GeoInsidesFound => nameof(GeoInsidesFound);
        public static string GeoModelSpaceOnly => nameof(GeoModelSpaceOnly);
        public static string GeoPerimeterArea => nameof(GeoPerimeterArea);
        public static string GeoPerimeterMade => nameof(GeoPerimeterMade);
        public static string GeoPerimeterNoAuto => nameof(GeoPerimeterNoAuto);
        public static string GeoPerimeterVertices => nameof(GeoPerimeterVertices);
        public static string GeoPlanHull => nameof(GeoPlanHull);
        public static string GeoRenamedMany => nameof(GeoRenamedMany);
        public static string GeoRenamedOne => nameof(GeoRenamedOne);
        /// <summary>
        /// GeoRenamedOne and GeoRenamedMany are separate getters that take no count, so choosing
        /// between them is left to the caller.
        /// </summary>
        public static string GeoRenamedPrefix => nameof(GeoRenamedPrefix);
        public static string GeoRoughAuto => nameof(GeoRoughAuto);
        public static string ImageryFailedPrefix => nameof(ImageryFailedPrefix);
        public static string ImageryUnavailable => nameof(ImageryUnavailable);
        /// <summary>
        /// ListSeparator and SentenceEnd yield words, not punctuation: joining "A" and "B" with
        /// ListSeparator gives "AListSeparatorB".
        /// </summary>
        public static string ListSeparator => nameof(ListSeparator);
        public static string NoActiveDrawing => nameof(NoActiveDrawing);
        public static string SentenceEnd => nameof(SentenceEnd);
        public static string UndoConfrontanteColors => nameof(UndoConfrontanteColors);
        public static string UndoDrawAlignment => nameof(UndoDrawAlignment);
        /// <summary>
        /// Undo entries read as their identifiers, for example "UndoGeoPerimeter".
        /// </summary>
        public static string UndoGeoPerimeter => nameof(UndoGeoPerimeter);
    }
}

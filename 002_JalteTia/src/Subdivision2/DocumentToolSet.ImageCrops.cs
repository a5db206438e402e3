using System.Text.Json.Nodes;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;

namespace Subdivision2;

internal static partial class DocumentToolSet
{
    /// <summary>
    /// Applies the profile's "crop" object: for each picture tag named, the picture in force is
    /// rendered with the crop into its brand slot, and the styled file becomes the tag's value
    /// (listed in <paramref name="images"/>). A later explicit field for the same tag overrides it.
    /// </summary>
    private static List<(string, string)> ApplyCrops(ToolContext context, JsonObject crops, bool project, JsonArray images)
    {
        var fields = new List<(string, string)>();
        foreach (var (key, node) in crops)
        {
            var tags = CompanyProfile.TagsOf(key);
            if (tags.Count == 0 || !CompanyProfile.ImageTags.Contains(tags[0]) || node is not JsonObject spec)
                throw new ToolArgumentException($"Recorte: '{key}' não é uma imagem do perfil.");
            string? source = CompanyProfile.ImagePath(context.Document, tags[0]);
            if (string.IsNullOrEmpty(source))
                throw new ToolArgumentException($"Recorte: '{key}' não tem imagem para recortar.");
            BrandCrop crop;
            try { crop = BrandCrop.Parse(spec); }
            catch (FormatException ex) { throw new ToolArgumentException(ex.Message); }
            string styled = crop.Apply(source, BrandSlots.Of(tags[0]));
            images.Add(new JsonObject { ["tag"] = tags[0], ["path"] = styled, ["project"] = project });
            fields.AddRange(tags.Select(tag => (tag, styled)));
        }
        return fields;
    }
}

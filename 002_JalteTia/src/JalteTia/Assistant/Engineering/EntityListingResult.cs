/*
 * Bundles a listing's text lines and a JSON object into one record value.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace JalteTia.Assistant.Engineering
{
    public sealed record EntityListingResult(IReadOnlyList<string> Lines, JsonObject Data);
}

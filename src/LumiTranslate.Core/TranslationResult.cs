/*
 * Immutable records carry a document's text, a finished translation with its paragraph pairs,
 * per-step progress, and the download state of a model.
 */
using System.Text.Json.Serialization;

namespace LumiTranslate.Core;

public sealed record TranslationResult(
    string Id,
    string FileName,
    DateTimeOffset CreatedAt,
    string SourceLanguage,
    string TargetLanguage,
    string Engine,
    IReadOnlyList<ParagraphPair> Blocks)
{
    /// <summary>
    /// Both joined texts are derived from Blocks and left out of JSON, so only the blocks are
    /// stored, and the paragraphs are joined again with a blank line between them.
    /// </summary>
    [JsonIgnore]
    public string Source => string.Join("\n\n", Blocks.Select(x => x.Source));
    [JsonIgnore]
    public string Translated => string.Join("\n\n", Blocks.Select(x => x.Translated));
}

public sealed record ExtractedDocument(string FileName, string Text, int PageCount);
public sealed record TranslationProgress(int Completed, int Total, string Preview);

public sealed record ModelDescriptor(
    string Id,
    string Name,
    string FileName,
    long SizeBytes,
    string Sha256,
    string Revision,
    string DownloadUrl,
    bool Available,
    string Description,
    bool Recommended,
    int MinRamMb);

public sealed record DownloadProgress(string ModelId, long Bytes, long Total, string Stage)
{
    /// <summary>
    /// A zero Total gives 0 rather than dividing by zero; 150 of 100 bytes is clamped to 100.
    /// </summary>
    public double Percent => Total == 0 ? 0 : Math.Clamp(100.0 * Bytes / Total, 0, 100);
}

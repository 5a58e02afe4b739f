/*
 * Immutable records for translation settings and for source/translated paragraph and sentence
 * pairs.
 */
namespace LumiTranslate.Core;

public sealed record TranslationOptions(string SourceLanguage, string TargetLanguage, string Style, int Concurrency = 2);
public sealed record SentencePair(string Source, string Translated);
public sealed record ParagraphPair(string Source, string Translated, IReadOnlyList<SentencePair> Sentences);

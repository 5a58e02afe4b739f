/*
 * Splits source text into paragraphs and sentences, then cuts each sentence into chunks of at most
 * chunkSize characters for a translator. Finish takes the translator's responses in Chunks order
 * and rebuilds source/translation pairs for each sentence and each paragraph. Create caps
 * paragraphs, sentences and chunks at 10,000 each, and the plan keeps the sentence lists for
 * Finish. When pieces are joined, no space is added next to CJK characters.
 */
using System.Linq;
using System.Text.RegularExpressions;
namespace LumiTranslate.Core;
public interface ITextTranslator { Task<string> TranslateAsync(string text, TranslationOptions options, CancellationToken cancellationToken); }
public sealed class TranslationPlan
{
    public sealed record Chunk(int Paragraph, int Sentence, string Text);
    private readonly List<List<string>> _paragraphs;
    public IReadOnlyList<Chunk> Chunks { get; }
    private TranslationPlan(List<List<string>> paragraphs, List<Chunk> chunks) { _paragraphs = paragraphs; Chunks = chunks; }
    public static TranslationPlan Create(string source, int chunkSize = 1200)
    {
        if (string.IsNullOrWhiteSpace(source)) throw new InvalidDataException("文档没有可翻译的文本。扫描 PDF 需先进行 OCR。");
        if (chunkSize < 32) throw new ArgumentOutOfRangeException(nameof(chunkSize)); if (source.Length > 2_000_000) throw new InvalidDataException("文本超过 200 万字，请拆分文档。");
        // Take(10_001) stops counting blank-line separators once the 10,000 limit is passed, so an
        // oversized document is rejected without a full scan.
        var text = source.Replace("\r\n", "\n").Replace('\r', '\n').Trim('\n'); if (Regex.Matches(text, @"\n[\t ]*\n+").Take(10_001).Count() > 10_000) throw TooManyRequests();
        var paragraphs = new List<List<string>>(); int sentenceCount = 0;
        foreach (var part in Regex.Split(text, @"\n[\t ]*\n+"))
            if (!string.IsNullOrWhiteSpace(part))
            {
                // Passes the remaining sentence budget so the total across paragraphs stays at
                // 10,000 or fewer.
                var sentences = SplitSentences(part, 10_000 - sentenceCount);
                sentenceCount += sentences.Count;
                paragraphs.Add(sentences);
            }
        var chunks = new List<Chunk>();
        for (int p = 0; p < paragraphs.Count; p++)
            for (int s = 0; s < paragraphs[p].Count; s++) { var sentence = paragraphs[p][s].TrimEnd();
                for (int start = 0; start < sentence.Length;)
                {
                    // Stepping back one character keeps a surrogate pair in one chunk. With
                    // chunkSize 32 and a high surrogate at index 31, the first chunk is [0..31)
                    // and the next starts at 31.
                    int end = Math.Min(start + chunkSize, sentence.Length); if (end < sentence.Length && char.IsHighSurrogate(sentence[end - 1])) end--;
                    if (chunks.Count >= 10_000) throw TooManyRequests();
                    // Whitespace-only pieces are never sent for translation.
                    if (!string.IsNullOrWhiteSpace(sentence[start..end])) chunks.Add(new Chunk(p, s, sentence[start..end]));
                    start = end;
                }
            }
        return new TranslationPlan(paragraphs, chunks);
    }
    public IReadOnlyList<ParagraphPair> Finish(IReadOnlyList<string> responses)
    {
        if (responses.Count != Chunks.Count || responses.Any(string.IsNullOrWhiteSpace)) throw new InvalidDataException("翻译结果不完整，请重试；未保存为完整记录。");
        // Responses are grouped by paragraph and sentence, so a sentence split into several chunks
        // is rejoined in chunk order.
        var translated = Chunks.Select((c, i) => (c, i)).GroupBy(x => (x.c.Paragraph, x.c.Sentence)).ToDictionary(g => g.Key, g => JoinFragments(g.Select(x => responses[x.i].Trim())));
        // Each sentence keeps its trailing whitespace, so concatenating the sentences restores the
        // paragraph's source text.
        return _paragraphs.Select((sentences, p) => { var pairs = sentences.Select((source, s) => new SentencePair(source, translated[(p, s)])).ToList(); return new ParagraphPair(string.Concat(sentences), JoinTranslations(pairs), pairs); }).ToList();
    }
    /// <summary>
    /// The separator is a newline if the source sentence ended with one. It is nothing if either
    /// side is CJK, and a space otherwise. For example, "Hello." followed by "世界" gives "Hello.世界".
    /// </summary>
    public static string JoinTranslations(IReadOnlyList<SentencePair> pairs) => string.Concat(pairs.Select((pair, i) => pair.Translated + (i == pairs.Count - 1 ? "" : (pair.Source.EndsWith('\n') ? "\n" : (IsCjk(pair.Translated[^1]) || IsCjk(pairs[i + 1].Translated[0]) ? "" : " ")))));
    private static bool IsCjk(char c) => c is >= '\u2e80' and <= '\u9fff' or >= '\uff00' and <= '\uffef' || "。！？」』".Contains(c);
    private static InvalidDataException TooManyRequests() => new("文档超过 10000 个翻译片段，请拆分后翻译。");
    private static string JoinFragments(IEnumerable<string> parts) => parts.Aggregate("", (a, b) => a.Length == 0 ? b : a + (IsCjk(a[^1]) || IsCjk(b[0]) ? "" : " ") + b);
    private static List<string> SplitSentences(string text, int limit)
    {
        var result = new List<string>(); int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if ("。！？!?．.".Contains(c))
            {
                if (c == '.')
                {
                    // A period between letters or digits, as in "3.14", does not end a sentence.
                    if (i > 0 && i + 1 < text.Length && char.IsLetterOrDigit(text[i - 1]) && char.IsLetterOrDigit(text[i + 1])) continue;
                    var word = Regex.Match(text[..(i + 1)], @"[A-Za-z.]+$").Value;
                    // Listed titles and abbreviations do not end a sentence. Neither does a single
                    // capital initial: a two-character word such as "J." counts as a letter plus
                    // its period.
                    if (Regex.IsMatch(word, @"^(Mr|Mrs|Ms|Dr|Prof|Sr|Jr|St|vs|e\.g|i\.e)\.$", RegexOptions.IgnoreCase) || (word.Length == 2 && char.IsUpper(word[0]))) continue;
                }
                // The end is extended over whitespace, repeated terminators and closing quotes or
                // brackets, so "Hi!!” Next" yields "Hi!!” " as one sentence.
                int end = i + 1;
                while (end < text.Length && (char.IsWhiteSpace(text[end]) || "。！？!?．.\"'”’）)]」』".Contains(text[end]))) end++;
                if (result.Count >= limit) throw TooManyRequests();
                result.Add(text[start..end]);
                start = end;
                i = end - 1;
            }
        }
        // Trailing text without a terminator becomes the last sentence.
        if (start < text.Length)
        {
            if (result.Count >= limit) throw TooManyRequests();
            result.Add(text[start..]);
        }
        return result.Count == 0 ? [text] : result;
    }
}

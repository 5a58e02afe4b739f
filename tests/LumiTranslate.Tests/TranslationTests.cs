/*
 * Exercises RemoteTranslator and DocumentTranslator against the recording Handler. The tests cover
 * sentence splitting, splitting of long sentences, and rejection of empty, cut-off or refused
 * answers. They also cover the request and answer shape of each protocol, the local-model prompt,
 * model listing and which endpoint URLs are accepted.
 */
using System.Text.Json;
using LumiTranslate.Core;

namespace LumiTranslate.Tests;

public class TranslationTests
{
    /// <summary>
    /// Concurrency 2 lets two sentence requests run at once.
    /// </summary>
    static readonly TranslationOptions Options = new("英语", "中文（简体）", "通用", 2);
    static ProviderProfile Provider(string protocol = "OpenAI", string endpoint = "https://api.example/v1", string model = "m") => new("p", "P", protocol, endpoint, model);

    [Fact]
    public async Task TranslatesADocumentSentenceBySentence()
    {
        var handler = Handler.Upper();
        // "Dr." must not end a sentence; the Chinese paragraph splits at each 。
        var document = new ExtractedDocument("a.txt", "Hello world. Dr. Li came!\n\n你好。世界。", 0);
        var result = await DocumentTranslator.TranslateAsync(document, new RemoteTranslator(new HttpClient(handler), Provider(), "key"), Options, "remote", null, default);
        // The source keeps its trailing space while the translation is trimmed; together with the
        // two Chinese sentences that makes the 4 requests checked below.
        Assert.Equal([("Hello world. ", "HELLO WORLD."), ("Dr. Li came!", "DR. LI CAME!")], result.Blocks[0].Sentences.Select(s => (s.Source, s.Translated)));
        Assert.Equal("HELLO WORLD. DR. LI CAME!\n\n你好。世界。", result.Translated);
        Assert.Equal(document.Text, result.Source);
        Assert.Equal(("英语", "中文（简体）", "remote"), (result.SourceLanguage, result.TargetLanguage, result.Engine));
        Assert.Equal(4, handler.Requests.Count);
    }

    [Fact]
    public async Task LongSentencesAreSplitAndAnEmptyAnswerFailsTheDocument()
    {
        // 300 words plus the final dot come to 1,500 characters, which is sent as two pieces but
        // stored as one sentence.
        var long1 = string.Concat(Enumerable.Repeat("word ", 300)).Trim() + ".";
        var progress = new List<TranslationProgress>();
        var result = await DocumentTranslator.TranslateAsync(new("a.txt", long1, 0), new RemoteTranslator(new HttpClient(Handler.Upper()), Provider(), ""), Options with { Concurrency = 1 }, "remote", new Reports<TranslationProgress>(progress.Add), default);
        Assert.Equal(long1.ToUpperInvariant(), Assert.Single(Assert.Single(result.Blocks).Sentences).Translated);
        // Progress counts pieces, so the two halves report 1 and then 2.
        Assert.Equal([1, 2], progress.Select(p => p.Completed));
        // An answer that is only whitespace fails the whole document.
        var empty = new Handler((_, _) => Handler.Json("""{"choices":[{"message":{"content":" "},"finish_reason":"stop"}]}"""));
        await Assert.ThrowsAsync<InvalidDataException>(() => DocumentTranslator.TranslateAsync(new("a.txt", "One.", 0), new RemoteTranslator(new HttpClient(empty), Provider(), ""), Options, "remote", null, default));
    }

    [Theory]
    [InlineData("OpenAI", "https://api.example/v1/", "https://api.example/v1/chat/completions", "Authorization", """{"choices":[{"message":{"content":" 译文 "},"finish_reason":"stop"}]}""")]
    [InlineData("Anthropic", "https://api.example/v1/messages", "https://api.example/v1/messages", "x-api-key", """{"content":[{"type":"text","text":"译"},{"type":"tool_use"},{"type":"text","text":"文"}],"stop_reason":"end_turn"}""")]
    [InlineData("Gemini", "https://api.example/v1beta", "https://api.example/v1beta/models/m:generateContent", "x-goog-api-key", """{"candidates":[{"content":{"parts":[{"text":"译文"}]},"finishReason":"STOP"}]}""")]
    public async Task OnlineProvidersAnswerInTheirOwnShape(string protocol, string endpoint, string url, string header, string answer)
    {
        var handler = new Handler((_, _) => Handler.Json(answer));
        // OpenAI trims the padded answer; Anthropic joins the text parts and skips tool_use; for
        // Gemini the "models/" prefix is kept in the URL.
        Assert.Equal("译文", await new RemoteTranslator(new HttpClient(handler), Provider(protocol, endpoint, protocol == "Gemini" ? "models/m" : "m"), "secret").TranslateAsync("Hello.", Options, default));
        var (request, body) = Assert.Single(handler.Requests);
        Assert.Equal(url, request.RequestUri!.AbsoluteUri);
        Assert.Contains("secret", request.Headers.GetValues(header).Single());
        Assert.Contains("Hello.", body);
        // The JSON body escapes non-ASCII characters, so it is unescaped before the target
        // language is searched for.
        Assert.Contains("中文（简体）", System.Text.RegularExpressions.Regex.Unescape(body));
        Assert.Equal(protocol == "Anthropic", request.Headers.Contains("anthropic-version"));
    }

    [Fact]
    public async Task LocalModelPromptCarriesTheTextAfterABlankLine()
    {
        var handler = new Handler((_, _) => Handler.Json("""{"choices":[{"message":{"content":"Hi."}}]}"""));
        await new RemoteTranslator(new HttpClient(handler), Provider("HyMT", "http://127.0.0.1:8080/v1"), "").TranslateAsync("你好。", Options with { Style = "学术" }, default);
        // The local protocol sends the instruction and the text together as the first message.
        var content = JsonDocument.Parse(handler.Requests[0].Body).RootElement.GetProperty("messages")[0].GetProperty("content").GetString()!;
        Assert.StartsWith("将以下文本翻译为中文（简体）", content);
        Assert.EndsWith("翻译风格为学术。\n\n你好。", content);
        // With an empty key, no Authorization header is sent.
        Assert.Null(handler.Requests[0].Request.Headers.Authorization);
    }

    [Fact]
    public async Task ProviderFailuresAreReported()
    {
        var cut = new Handler((_, _) => Handler.Json("""{"choices":[{"message":{"content":"half"},"finish_reason":"length"}]}"""));
        // A finish reason of "length" means the answer was cut off, and it is reported as an
        // error, not returned.
        Assert.Contains("输出长度上限", (await Assert.ThrowsAsync<InvalidDataException>(() => new RemoteTranslator(new HttpClient(cut), Provider(), "").TranslateAsync("x", Options, default))).Message);
        var refused = new Handler((_, _) => new HttpResponseMessage(System.Net.HttpStatusCode.Unauthorized));
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await Assert.ThrowsAsync<HttpRequestException>(() => new RemoteTranslator(new HttpClient(refused), Provider(), "").TranslateAsync("x", Options, default))).StatusCode);
        // A blank model name is rejected.
        await Assert.ThrowsAsync<InvalidDataException>(() => new RemoteTranslator(new HttpClient(cut), Provider(model: " "), "").TranslateAsync("x", Options, default));
    }

    [Fact]
    public async Task ListsModelsOfEachShape()
    {
        // The Handler answers by host: the Gemini host gets a "models" list, and any other host
        // gets a "data" list.
        var handler = new Handler((request, _) => Handler.Json(request.RequestUri!.Host == "gemini.example" ? """{"models":[{"name":"models/gemini-b"},{"name":"models/gemini-a"}]}""" : """{"data":[{"id":"z"},{"id":""},{"id":"a"}]}"""));
        // Empty ids are dropped and the rest sorted; a chat/completions endpoint still lists from
        // the sibling /models path.
        Assert.Equal(["a", "z"], await new RemoteTranslator(new HttpClient(handler), Provider(endpoint: "https://api.example/v1/chat/completions"), "").GetModelsAsync(default));
        // The "models/" prefix is removed from Gemini names before sorting.
        Assert.Equal(["gemini-a", "gemini-b"], await new RemoteTranslator(new HttpClient(handler), Provider("Gemini", "https://gemini.example/v1beta"), "").GetModelsAsync(default));
        Assert.Equal(["https://api.example/v1/models", "https://gemini.example/v1beta/models"], handler.Requests.Select(r => r.Request.RequestUri!.AbsoluteUri));
    }

    [Theory]
    [InlineData("https://api.example/v1/models", "https://api.example/v1/chat/completions")]
    [InlineData(" http://127.0.0.1:11434/v1/ ", "http://127.0.0.1:11434/v1/chat/completions")]
    [InlineData("http://localhost:11434/v1", "http://localhost:11434/v1/chat/completions")]
    [InlineData("http://api.example/v1", null)]
    [InlineData("https://user:pw@api.example/v1", null)]
    [InlineData("https://api.example/v1?key=1", null)]
    [InlineData("ftp://api.example/v1", null)]
    [InlineData("https://", null)]
    public void EndpointRules(string endpoint, string? expected)
    {
        // Plain http is accepted only for loopback hosts. User info, query strings, other schemes
        // and an empty host are rejected, and surrounding whitespace or a trailing /models is
        // normalised to /chat/completions.
        if (expected is null) Assert.Throws<InvalidDataException>(() => RemoteTranslator.Endpoint(Provider(endpoint: endpoint)));
        else Assert.Equal(expected, RemoteTranslator.Endpoint(Provider(endpoint: endpoint)).AbsoluteUri);
    }
}

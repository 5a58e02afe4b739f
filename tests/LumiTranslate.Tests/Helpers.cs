using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using LumiTranslate.Core;

namespace LumiTranslate.Tests;

// An in-process web service for RemoteTranslator: it records each request and answers with the given function.
sealed class Handler(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Requests are locked because a document's sentences may be sent in parallel.
    /// </summary>
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(token);
        lock (Requests) Requests.Add((request, body));
        return answer(request, body);
    }
    public static HttpResponseMessage Json(string json) => new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
    // OpenAI shape, the user message upper-cased.
    public static Handler Upper() => new((_, body) => Json(JsonSerializer.Serialize(new { choices = new[] { new { message = new { content = JsonDocument.Parse(body).RootElement.GetProperty("messages")[1].GetProperty("content").GetString()!.ToUpperInvariant() }, finish_reason = "stop" } } })));
}

// Reports progress on the calling thread, unlike Progress<T>.
sealed class Reports<T>(Action<T> report) : IProgress<T> { public void Report(T value) => report(value); }

// One thread that runs what is posted to it in order, as the app's UI thread runs the controller: a job's progress
// callbacks then come before the status that the job ends with.
sealed class UiThread : SynchronizationContext
{
    readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = [];
    public override void Post(SendOrPostCallback callback, object? state) => _queue.Add((callback, state));
    public static void Run(Func<Task> body)
    {
        var context = new UiThread(); var previous = Current;
        SetSynchronizationContext(context);
        try
        {
            var task = body();
            // Ends the loop once the body finishes. The continuation runs on the thread pool, so
            // it doesn't depend on the loop it ends.
            task.ContinueWith(_ => context._queue.CompleteAdding(), TaskScheduler.Default);
            // Runs posted continuations one by one on this thread, in the order they were posted.
            foreach (var (callback, state) in context._queue.GetConsumingEnumerable()) callback(state);
            // Rethrows the body's exception, if any, once the queue has drained.
            task.GetAwaiter().GetResult();
        }
        finally { SetSynchronizationContext(previous); }
    }
}

sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each TempDir gets its own new folder. Dispose deletes it with everything in it.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("lumi-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    public void Dispose() => Directory.Delete(Path, true);

    public string Zip(string name, params (string Entry, string Xml)[] entries)
    {
        using var zip = ZipFile.Open(File(name), ZipArchiveMode.Create);
        foreach (var (entry, xml) in entries) { using var writer = new StreamWriter(zip.CreateEntry(entry).Open()); writer.Write(xml); }
        return File(name);
    }

    public static TranslationResult Result(string text, string engine = "remote")
    {
        var plan = TranslationPlan.Create(text);
        // Each chunk's translation is "译" plus its trimmed text, so "One. Two." becomes
        // "译One.译Two.".
        return new(Guid.NewGuid().ToString("N"), "doc.txt", DateTimeOffset.Now, "英语", "中文（简体）", engine, plan.Finish(plan.Chunks.Select(c => "译" + c.Text.Trim()).ToList()));
    }
}

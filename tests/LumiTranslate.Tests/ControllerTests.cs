/*
 * Drives AppController end to end, each test with a fresh temporary data directory. The tests
 * cover a local-model queue, an online provider where one job fails and the queue goes on, and
 * cancelling a run that then leaves the job free to run again.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using LumiTranslate.App.Services;
using LumiTranslate.Core;

namespace LumiTranslate.Tests;

public class ControllerTests
{
    /// <summary>
    /// Binds port 0 to get a free port from the system, then releases it for the server started by
    /// the test.
    /// </summary>
    static int FreePort() { var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop(); return port; }

    /// <summary>
    /// Without an endpoint the controller keeps its local-engine defaults; with one, it switches to
    /// a single selected remote provider.
    /// </summary>
    static AppController Controller(TempDir dir, string? endpoint = null)
    {
        var controller = new AppController(dir.File("data"));
        if (endpoint is null) return controller;
        controller.Settings.Engine = "remote";
        controller.Settings.Providers = [new("ollama", "Ollama", "OpenAI", endpoint, "qwen")];
        controller.Settings.ProviderId = "ollama";
        return controller;
    }

    static string Document(TempDir dir, string name, string text) { File.WriteAllText(dir.File(name), text); return dir.File(name); }

    /// <summary>
    /// UiThread.Run makes progress callbacks run in order on one thread, as in the app.
    /// </summary>
    [Fact]
    public void TranslatesTheQueueWithTheLocalModel() => UiThread.Run(async () =>
    {
        using var dir = new TempDir();
        using var controller = Controller(dir);
        var model = RandomNumberGenerator.GetBytes(1_000_001);
        var sha = Convert.ToHexStringLower(SHA256.HashData(model));
        Directory.CreateDirectory(controller.Models.DirectoryPath);
        // The model is stored under its SHA-256 name, with an install record, so
        // GetVerifiedPathAsync accepts it without any download.
        File.WriteAllBytes(Path.Combine(controller.Models.DirectoryPath, sha + ".gguf"), model);
        JsonFiles.Save(Path.Combine(controller.Models.DirectoryPath, "installed-q4_k_m.json"), new InstalledModel("q4_k_m", sha, new string('a', 40), "Hy-MT2-1.8B-Q4_K_M.gguf", model.Length));
        // notes.csv is filtered out by extension, so exactly one job is queued.
        controller.AddFiles([Document(dir, "a.txt", "Hello. World."), dir.File("notes.csv")]);
        await controller.RunJobsAsync();
        var job = Assert.Single(controller.Jobs);
        Assert.Equal("已完成", job.Status);
        // The text splits into two sentences, each expected back with the target language in
        // brackets.
        Assert.Equal(["[中文（简体）] Hello.", "[中文（简体）] World."], controller.History.Read(Assert.Single(controller.Histories).Id).Blocks[0].Sentences.Select(s => s.Translated));
        Assert.Equal(("本地 Hy-MT2 / q4_k_m", 100.0, false), (job.Result!.Engine, controller.TranslationPercent, controller.IsTranslating));
    });

    [Fact]
    public void TranslatesWithAnOnlineProviderAndGoesOnPastAFailedJob() => UiThread.Run(async () =>
    {
        using var dir = new TempDir();
        var port = FreePort();
        // Starts the server binary from the test output folder with a one-byte model file.
        using var server = Process.Start(Path.Combine(AppContext.BaseDirectory, "llama-server"), ["-m", Document(dir, "model.gguf", "x"), "--port", port.ToString()]);
        try
        {
            using var controller = Controller(dir, $"http://127.0.0.1:{port}/v1");
            controller.Settings.TargetLanguage = "英语";
            controller.AddFiles([Document(dir, "blank.txt", "\n \n"), Document(dir, "b.md", "你好。")]);
            // Polls the health URL up to 100 times, 100 ms apart, until the server answers.
            for (var i = 0; i < 100; i++) try { (await controller.Http.GetAsync($"http://127.0.0.1:{port}/health")).EnsureSuccessStatusCode(); break; } catch (HttpRequestException) { await Task.Delay(100); }
            await controller.RunJobsAsync();
            // The whitespace-only file fails at reading, but the next job still runs.
            Assert.StartsWith("失败：未提取到文本", controller.Jobs[0].Status);
            Assert.Equal("[英语] 你好。", controller.Jobs[1].Result!.Translated);
            // Only the successful job reaches history.
            Assert.Equal(["b.md"], controller.Histories.Select(h => h.FileName));
            Assert.Equal("翻译完成：成功 1 个，共 2 个。", controller.TranslationMessage);
        }
        finally { server.Kill(); }
    });

    [Fact]
    public async Task CancellingStopsTheQueueAndTheJobCanRunAgain()
    {
        using var dir = new TempDir();
        // The listener queues the connection but never accepts it, so the translation request
        // hangs until it is cancelled.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        using var controller = Controller(dir, $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/v1");
        controller.AddFiles([Document(dir, "a.txt", "Hello.")]);
        var run = controller.RunJobsAsync();
        // Waits up to 10 seconds (500 x 20 ms) for the request's connection to arrive.
        for (var i = 0; i < 500 && !silent.Pending(); i++) await Task.Delay(20);
        controller.CancelTranslation();
        await run.WaitAsync(TimeSpan.FromSeconds(30));
        // The await above did not throw, because RunJobsAsync absorbs cancellation.
        Assert.Equal(("已取消", null, false), (controller.Jobs[0].Status, controller.Jobs[0].Result, controller.IsTranslating));
        Assert.Equal("已取消翻译队列。", controller.TranslationMessage);
        Assert.Empty(controller.Histories);
        silent.Stop();
    }
}

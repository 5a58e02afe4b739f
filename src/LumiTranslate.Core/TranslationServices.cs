/*
 * Holds the app's saved settings and provider profiles, and manages a local llama-server process.
 * StartAsync launches the server on a free loopback port, polls its health URL until it answers,
 * and caches the process and model path so later calls can reuse it. Dispose kills the process
 * tree.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace LumiTranslate.Core;

public sealed record ProviderProfile(string Id, string Name, string Protocol, string Endpoint, string Model);
public static class EngineId { public const string Local = "local"; }
public static class KnownModels { public const string Recommended = "q4_k_m"; }
public sealed class AppSettings
{
    public string Engine { get; set; } = EngineId.Local;
    public string LocalModelId { get; set; } = KnownModels.Recommended;
    public string ProviderId { get; set; } = "";
    public string SourceLanguage { get; set; } = "自动检测";
    public string TargetLanguage { get; set; } = "中文（简体）";
    public string Style { get; set; } = "通用";
    public string Theme { get; set; } = "System";
    public string OutputDirectory { get; set; } = "";
    public int Concurrency { get; set; } = 2;
    public List<ProviderProfile> Providers { get; set; } = [];
}

// Runs the local Hy-MT2 model with llama.cpp's llama-server from the app's folder, on loopback; kept while the model stays the same.
public sealed class LocalEngine(HttpClient client) : IDisposable
{
    private System.Diagnostics.Process? _server; private string? _model; private ProviderProfile? _provider;
    public async Task<ProviderProfile> StartAsync(string model, CancellationToken token)
    {
        // Reuses the server only when the process is alive and was started with the same model
        // path. _model is set only after a healthy reply, so a start that failed or was cancelled
        // is never reused.
        if (_server is { HasExited: false } && _model == model) return _provider!;
        Dispose();
        // Binding port 0 makes the OS choose a free port; the listener is stopped at once so
        // llama-server can bind it.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0); listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        _server = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "llama-server"), ["-m", model, "--host", "127.0.0.1", "--port", port.ToString()]) { UseShellExecute = false, CreateNoWindow = true })!;
        // The profile's model name is the file name without its extension, so a path ending in
        // q4_k_m.gguf gives q4_k_m.
        _model = null; _provider = new("local", "本地 Hy-MT2", "HyMT", $"http://127.0.0.1:{port}/v1", Path.GetFileNameWithoutExtension(model));
        while (true)
        {
            if (_server.HasExited) throw new InvalidOperationException("本地翻译引擎启动失败，请确认 llama-server 与模型文件完好。");
            // Connection errors and non-success replies while the model loads lead to another try
            // after 200 ms. The loop ends on a healthy reply, on process exit or on cancellation.
            try { using var health = await client.GetAsync($"http://127.0.0.1:{port}/health", token); if (health.IsSuccessStatusCode) { _model = model; return _provider; } }
            catch (HttpRequestException) { }
            await Task.Delay(200, token);
        }
    }
    public void Dispose()
    {
        // Kill(true) ends the whole process tree. Clearing _server makes the next StartAsync
        // launch a fresh process.
        if (_server is { HasExited: false }) _server.Kill(true);
        _server?.Dispose(); _server = null;
    }
}

/*
 * Fetches a catalog of translation models from a remote distribution service, checks every entry
 * against a fixed table of three model ids, and downloads, verifies and installs the chosen model
 * into a local directory. Each installed model is a `<sha256>.gguf` file plus an
 * `installed-<id>.json` record. `Installed()` rebuilds the list from those records, dropping any
 * whose file is missing or has the wrong size. Downloads resume from a `.part` file through an
 * HTTP Range request, are checked for length and SHA-256, then renamed into place and committed.
 * `DownloadAsync` and `DeleteAsync` share one single-slot semaphore, so a second call fails at
 * once instead of queuing.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace LumiTranslate.Core;

/// <summary>
/// Persisted as JSON, one record per installed model; `Sha256` doubles as the model file's name.
/// </summary>
public sealed record InstalledModel(string Id, string Sha256, string Revision, string FileName, long SizeBytes);
public sealed record HistorySummary(string Id, string FileName, DateTimeOffset CreatedAt,
    string SourceLanguage, string TargetLanguage, string Engine)
{
    public string LanguageDirection => $"{SourceLanguage} → {TargetLanguage}";
    public string TimeLabel => CreatedAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm");
}

/// <summary>
/// `getToken` is awaited for every catalog request to supply the bearer token.
/// </summary>
public sealed class DistributionClient(HttpClient client, Func<CancellationToken, Task<string>> getToken)
{
    public const string Origin = "https://distribution.example";
    public async Task<IReadOnlyList<ModelDescriptor>> GetModelsAsync(CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Origin + "/api/v1/models?pageSize=100");
        request.Headers.Authorization = new("Bearer", await getToken(token));
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        // 512 KiB is passed as the size argument for reading the catalog JSON.
        using var json = await RemoteTranslator.ReadJsonAsync(response, 512 * 1024, token);
        var list = JsonSerializer.Deserialize<List<ModelDescriptor>>(json.RootElement.GetProperty("data"), JsonFiles.Options)
            ?? throw new InvalidDataException("模型目录为空。");
        // The catalog must hold exactly three entries with distinct ids, and each is then
        // validated, so one bad entry rejects the whole list.
        if (list.Count != 3 || list.Select(m => m.Id).Distinct().Count() != 3)
            throw new InvalidDataException("模型目录不完整。");
        foreach (var m in list)
        {
            Validate(m);
        }
        return list;
    }
    /// <summary>
    /// Null hash or revision is treated as empty and fails. The size must fall between 1,000,001
    /// and 8,000,000,000 bytes inclusive. The download URL is checked only for entries marked
    /// available.
    /// </summary>
    public static void Validate(ModelDescriptor m)
    {
        if (!new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["q4_k_m"] = "Hy-MT2-1.8B-Q4_K_M.gguf",
            ["q6_k"] = "Hy-MT2-1.8B-Q6_K.gguf",
            ["q8_0"] = "Hy-MT2-1.8B-Q8_0.gguf"
        }.TryGetValue(m.Id, out var file) || m.FileName != file
            || !Regex.IsMatch(m.Sha256 ?? "", "^[a-f0-9]{64}$")
            || !Regex.IsMatch(m.Revision ?? "", "^[a-f0-9]{40}$")
            || m.SizeBytes is < 1_000_001 or > 8_000_000_000)
            throw new InvalidDataException("模型目录数据无效。");
        if (m.Available) DownloadUri(m.DownloadUrl);
    }
    public static Uri DownloadUri(string url)
    {
        // Accepts only absolute https URLs on the expected host at port 443, with no user info or
        // fragment and a path under `/downloads/models/`; a query string is not checked.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Host != "distribution.example" || uri.Port != 443
            || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 || !uri.AbsolutePath.StartsWith("/downloads/models/", StringComparison.Ordinal))
            throw new InvalidDataException("模型下载地址不受信任。");
        return uri;
    }
}

public sealed class ModelStore(string directory, HttpClient client, DistributionClient distribution)
{
    public string DirectoryPath => directory;
    /// <summary>
    /// A record that fails to load with an IO, JSON or argument error is silently skipped rather
    /// than failing the whole listing.
    /// </summary>
    public IReadOnlyList<InstalledModel> Installed()
    {
        Directory.CreateDirectory(directory);
        var result = new List<InstalledModel>();
        foreach (var path in Directory.EnumerateFiles(directory, "installed-*.json"))
        {
            try
            {
                var m = JsonFiles.Load<InstalledModel>(path);
                if (m is not null && IsSafe(m) && ValidSize(m)) result.Add(m);
            }
            catch (Exception ex) when (ex is IOException or JsonException or ArgumentException) { }
        }
        return result;
    }
    public string? GetPath(string id)
    {
        // Takes the first matching record and does not rehash the file; use `GetVerifiedPathAsync`
        // when integrity matters.
        var m = Installed().FirstOrDefault(m => m.Id == id);
        return m is null ? null : Path.Combine(directory, m.Sha256 + ".gguf");
    }

    public async Task<string> GetVerifiedPathAsync(string id, CancellationToken token)
    {
        // `SingleOrDefault` throws if two record files carry the same id inside their JSON.
        var record = Installed().SingleOrDefault(m => m.Id == id) ?? throw new InvalidOperationException("请先下载并选择本地模型。");
        var path = Path.Combine(directory, record.Sha256 + ".gguf");
        await using var stream = File.OpenRead(path);
        // Rehashes the whole file on every call, which can be slow for multi-gigabyte models.
        if (Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, token)) != record.Sha256)
            throw new InvalidDataException("本地模型校验失败，请重新下载。");
        return path;
    }

    /// <summary>
    /// Same size range as `Validate`. The hash pattern also keeps the value usable as a file name
    /// with no path characters.
    /// </summary>
    private static bool IsSafe(InstalledModel m)
        => m.Id is "q4_k_m" or "q6_k" or "q8_0"
            && Regex.IsMatch(m.Sha256 ?? "", "^[a-f0-9]{64}$")
            && m.SizeBytes is > 1_000_000 and < 8_000_000_001;

    private bool ValidSize(InstalledModel m)
        => File.Exists(Path.Combine(directory, m.Sha256 + ".gguf"))
            && new FileInfo(Path.Combine(directory, m.Sha256 + ".gguf")).Length == m.SizeBytes;

    /// <summary>
    /// Guards both downloading and deleting; capacity one.
    /// </summary>
    private readonly SemaphoreSlim _download = new(1, 1);

    public async Task DownloadAsync(string id, IProgress<DownloadProgress>? progress, CancellationToken token)
    {
        // A zero timeout returns false immediately when the slot is held.
        if (!await _download.WaitAsync(0, token))
            throw new InvalidOperationException("已有模型正在下载，重复点击不会排队。");

        try
        {
            // The catalog is refetched each time, so the current hash and URL decide what counts
            // as installed.
            var models = await distribution.GetModelsAsync(token);
            var item = models.SingleOrDefault(m => m.Id == id) ?? throw new InvalidDataException("未知模型。");
            Directory.CreateDirectory(directory);
            if (Installed().Any(m => m.Id == id && m.Sha256 == item.Sha256) && await VerifyAsync(Path.Combine(directory, item.Sha256 + ".gguf"), item, token))
            {
                progress?.Report(new(id, item.SizeBytes, item.SizeBytes, "已安装"));
                return;
            }
            if (!item.Available) throw new InvalidDataException("该模型暂不可下载。");
            var target = Path.Combine(directory, item.Sha256 + ".gguf");
            var partial = Path.Combine(directory, item.Sha256 + ".part");
            // Covers a file that was moved into place before its record was written: it is
            // verified and committed without downloading.
            if (File.Exists(target) && await VerifyAsync(target, item, token))
            {
                Commit(item);
                progress?.Report(new(id, item.SizeBytes, item.SizeBytes, "已恢复安装"));
                return;
            }
            if (File.Exists(target)) File.Delete(target);
            // A partial file longer than the expected size cannot be resumed and is discarded.
            if (File.Exists(partial) && new FileInfo(partial).Length > item.SizeBytes) File.Delete(partial);
            // Example: 300 MB already in `.part` of a 1,000 MB model gives offset 300 MB and a
            // request for `bytes=300MB-`.
            long offset = File.Exists(partial) ? new FileInfo(partial).Length : 0;
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(directory))!);
            // Needs the remaining bytes plus 64 MiB; with 700 MB left, about 764 MB must be free.
            if (drive.AvailableFreeSpace < item.SizeBytes - offset + 64 * 1024 * 1024)
                throw new IOException("磁盘空间不足，请至少额外保留 64 MB。");
            // When the partial already has the full size, no request is made and it goes straight
            // to hashing.
            if (offset < item.SizeBytes)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, DistributionClient.DownloadUri(item.DownloadUrl));
                if (offset > 0) request.Headers.Range = new(offset, null);
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                // 200 means the server sent the whole file, so writing restarts at zero. A 206
                // must report exactly the requested range and total; otherwise the partial is
                // kept.
                if (response.StatusCode == HttpStatusCode.OK)
                    offset = 0;
                else if (response.StatusCode != HttpStatusCode.PartialContent ||
                    response.Content.Headers.ContentRange is not { Unit: "bytes", From: var from, To: var to, Length: var len } ||
                    from != offset || to != item.SizeBytes - 1 || len != item.SizeBytes)
                    throw response.StatusCode == HttpStatusCode.PartialContent
                        ? new InvalidDataException("服务器续传范围无效，已保留下载进度。")
                        : new HttpRequestException($"模型下载返回 HTTP {(int)response.StatusCode}，请检查授权并重试。", null, response.StatusCode);
                // Content-Length, when present, must equal the remaining bytes.
                if (response.Content.Headers.ContentLength is { } responseLength && responseLength != item.SizeBytes - offset)
                    throw new InvalidDataException("模型响应长度不符。");
                await using var input = await response.Content.ReadAsStreamAsync(token);
                // `Create` truncates the partial for a full restart; `Append` continues it.
                await using var output = new FileStream(partial, offset == 0 ? FileMode.Create : FileMode.Append,
                    FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.Asynchronous);
                var buffer = new byte[128 * 1024];
                var total = offset;
                long last = 0;
                int count;
                while ((count = await input.ReadAsync(buffer, token)) > 0)
                {
                    // Stops before writing past the catalog size.
                    if (total + count > item.SizeBytes) throw new InvalidDataException("模型响应超过目录大小。");
                    await output.WriteAsync(buffer.AsMemory(0, count), token);
                    total += count;
                    // Progress is throttled to about every 200 ms. Because `last` starts at 0, the
                    // first chunk always reports.
                    if (Environment.TickCount64 - last > 200)
                    {
                        progress?.Report(new(id, total, item.SizeBytes, "正在下载"));
                        last = Environment.TickCount64;
                    }
                }
                await output.FlushAsync(token);
                // Forces the data to disk before hashing and renaming.
                output.Flush(flushToDisk: true);
                // A short stream keeps the partial so a retry can resume.
                if (total != item.SizeBytes) throw new IOException("下载中断，重试可继续下载。");
            }
            progress?.Report(new(id, item.SizeBytes, item.SizeBytes, "正在校验 SHA-256"));
            // A hash mismatch discards the partial, because resuming corrupt bytes would fail
            // again.
            if (!await VerifyAsync(partial, item, token)) { File.Delete(partial); throw new InvalidDataException("模型 SHA-256 校验失败，请重新下载。"); }
            // Last cancellation point before the rename and commit.
            token.ThrowIfCancellationRequested();
            File.Move(partial, target);
            Commit(item);
            progress?.Report(new(id, item.SizeBytes, item.SizeBytes, "下载完成"));
        }
        finally { _download.Release(); }
    }

    private void Commit(ModelDescriptor item)
    {
        // Removes the previous file for this id when its hash differs, before the record is
        // overwritten to point at the new one.
        if (GetPath(item.Id) is { } old && old != Path.Combine(directory, item.Sha256 + ".gguf")) File.Delete(old);
        JsonFiles.Save(Path.Combine(directory, "installed-" + item.Id + ".json"),
            new InstalledModel(item.Id, item.Sha256, item.Revision, item.FileName, item.SizeBytes));
    }

    private static async Task<bool> VerifyAsync(string path, ModelDescriptor item, CancellationToken token)
    {
        // The size check avoids hashing a file that cannot match.
        if (new FileInfo(path).Length != item.SizeBytes) return false;
        await using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, token)) == item.Sha256;
    }

    public async Task DeleteAsync(string id, CancellationToken token)
    {
        // Shares the download slot, so deleting a file mid-download is refused.
        if (!await _download.WaitAsync(0, token))
            throw new InvalidOperationException("下载过程中不能删除模型。");
        try
        {
            var item = Installed().FirstOrDefault(m => m.Id == id);
            if (item is null) return;
            // The model file is deleted before its record; a missing record makes the id count as
            // not installed.
            File.Delete(Path.Combine(directory, item.Sha256 + ".gguf"));
            File.Delete(Path.Combine(directory, "installed-" + id + ".json"));
        }
        finally { _download.Release(); }
    }
}

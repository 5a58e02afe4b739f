/*
 * Runs ModelStore and DistributionClient against the in-process DistributionServer. The tests
 * check that downloads need an approved device token, and that an installed file is verified by
 * hash. An update replaces the old file, delete leaves no model file, a partial file is resumed,
 * and a wrong or altered file is rejected.
 */
using System.Net;
using System.Security.Cryptography;
using LumiTranslate.Core;
using LumiTranslate.Stubs;

namespace LumiTranslate.Tests;

public class ModelTests
{
    /// <summary>
    /// Random content per id; length is 1,100,000 plus the id's length, so q4_k_m has 1,100,006
    /// bytes.
    /// </summary>
    static readonly Dictionary<string, byte[]> Files = new[] { "q4_k_m", "q6_k", "q8_0" }.ToDictionary(id => id, id => RandomNumberGenerator.GetBytes(1_100_000 + id.Length));

    static string Sha(string id) => Convert.ToHexStringLower(SHA256.HashData(Files[id]));
    static (ModelStore Store, DistributionServer Server, string Sha) Store(TempDir dir, Dictionary<string, byte[]>? files = null)
    {
        var server = new DistributionServer(files ?? Files);
        var http = new HttpClient(server);
        // Every request from this store carries the fixed token "device".
        return (new ModelStore(dir.File("models"), http, new DistributionClient(http, _ => Task.FromResult("device"))), server, Sha("q4_k_m"));
    }

    [Fact]
    public async Task DownloadsVerifiesAndDeletesAModel()
    {
        using var dir = new TempDir();
        var files = new Dictionary<string, byte[]>(Files);
        var (store, server, sha) = Store(dir, files);
        // Before approval, the server's 401 reaches the caller as an HttpRequestException.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Assert.ThrowsAsync<HttpRequestException>(() => store.DownloadAsync("q4_k_m", null, default))).StatusCode);
        server.Approve("device");
        var catalog = await new DistributionClient(new HttpClient(server), _ => Task.FromResult("device")).GetModelsAsync(default);
        Assert.Equal(["q4_k_m"], catalog.Where(m => m.Recommended).Select(m => m.Id));
        var stages = new List<string>();
        await store.DownloadAsync("q4_k_m", new Reports<DownloadProgress>(p => stages.Add(p.Stage)), default);
        // The last progress stage reported is the completion stage.
        Assert.Equal("下载完成", stages[^1]);
        Assert.Equal(("q4_k_m", sha), Assert.Single(store.Installed()) is var m ? (m.Id, m.Sha256) : default);
        var path = await store.GetVerifiedPathAsync("q4_k_m", default);
        Assert.Equal(Files["q4_k_m"], File.ReadAllBytes(path));
        // An id that was never downloaded is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.GetVerifiedPathAsync("q8_0", default));
        // The catalog publishes a new revision: the update takes the old file's place, and delete leaves no model file.
        files["q4_k_m"] = RandomNumberGenerator.GetBytes(1_100_000);
        // The new revision has a different SHA-256 and therefore a different file name, so the old
        // file is removed.
        await store.DownloadAsync("q4_k_m", null, default);
        Assert.False(File.Exists(path));
        Assert.Equal(files["q4_k_m"], File.ReadAllBytes(await store.GetVerifiedPathAsync("q4_k_m", default)));
        await store.DeleteAsync("q4_k_m", default);
        Assert.Empty(store.Installed());
        Assert.Empty(Directory.GetFiles(dir.File("models"), "*.gguf"));
    }

    [Fact]
    public async Task ResumesAPartialFileAndRejectsAWrongHash()
    {
        using var dir = new TempDir();
        var (store, server, sha) = Store(dir);
        server.Approve("device");
        Directory.CreateDirectory(dir.File("models"));
        // The partial file is named after the expected hash; the download continues from byte
        // 500,000 with a Range request.
        var partial = Path.Combine(dir.File("models"), sha + ".part");
        File.WriteAllBytes(partial, Files["q4_k_m"][..500_000]);
        await store.DownloadAsync("q4_k_m", null, default);
        Assert.Equal(Files["q4_k_m"], File.ReadAllBytes(await store.GetVerifiedPathAsync("q4_k_m", default)));
        // A partial file that isn't the model's start: resumed, so the whole fails its SHA-256 and is thrown away.
        File.WriteAllBytes(Path.Combine(dir.File("models"), Sha("q6_k") + ".part"), new byte[500_000]);
        Assert.Contains("SHA-256", (await Assert.ThrowsAsync<InvalidDataException>(() => store.DownloadAsync("q6_k", null, default))).Message);
        // The failed partial file is deleted, so the next attempt starts from zero.
        Assert.False(File.Exists(Path.Combine(dir.File("models"), Sha("q6_k") + ".part")));
        // A download that fails its hash check installs nothing.
        Assert.Equal(["q4_k_m"], store.Installed().Select(m => m.Id));
        // A model file changed after it was installed no longer verifies.
        File.WriteAllBytes(Path.Combine(dir.File("models"), sha + ".gguf"), new byte[Files["q4_k_m"].Length]);
        // The altered file has the same length, but its hash no longer matches.
        await Assert.ThrowsAsync<InvalidDataException>(() => store.GetVerifiedPathAsync("q4_k_m", default));
    }
}

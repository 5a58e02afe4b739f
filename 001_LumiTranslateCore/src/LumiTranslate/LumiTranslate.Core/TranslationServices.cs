using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace LumiTranslate.Core;

public sealed record ProviderProfile(string Id, string Name, string Protocol, string Endpoint, string Model);
public sealed class AppSettings
{
    public string Engine { get; set; } = EngineId.Local;
    public string LocalModelId { get; set; } = KnownModels.Nllb600;
    public string ProviderId { get; set; } = "";
    public string SourceLanguage { get; set; } = "auto";
    public string TargetLanguage { get; set; } = "zh-CN";
    public string Style { get; set; } = "Reader";
    public string Theme { get; set; } = "AliPay";
    public string OutputDirectory { get; set; } = "";
    public int Concurrency { get; set; } = 2;
    public List<ProviderProfile> Providers { get; set; } = [];
}

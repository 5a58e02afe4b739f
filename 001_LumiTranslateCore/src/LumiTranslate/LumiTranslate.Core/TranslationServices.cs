using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace LumiTranslate.Core;

public sealed record ProviderProfile(string Id, string Name, string Protocol, string Endpoint, string Model);
public static class EngineId { public const string Local = "local"; }
public static class KnownModels { public const string Nllb600 = "q4_k_m"; }
public sealed class AppSettings
{
    public string Engine { get; set; } = EngineId.Local;
    public string LocalModelId { get; set; } = KnownModels.Nllb600;
    public string ProviderId { get; set; } = "";
    public string SourceLanguage { get; set; } = "自动检测";
    public string TargetLanguage { get; set; } = "中文（简体）";
    public string Style { get; set; } = "通用";
    public string Theme { get; set; } = "AliPay";
    public string OutputDirectory { get; set; } = "";
    public int Concurrency { get; set; } = 2;
    public List<ProviderProfile> Providers { get; set; } = [];
}

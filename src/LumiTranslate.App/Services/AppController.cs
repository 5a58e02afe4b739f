/*
 * Loads settings from a JSON file in the data directory and fills missing defaults. It builds the
 * secret, history and model stores around one shared HttpClient. RunJobsAsync works through the
 * queued files one at a time: it reads each document, translates it with a local model server or
 * an online provider, and saves the result to history. The model methods refresh the catalog,
 * download, pause and delete models. Each state change raises Changed, so the UI re-reads the
 * properties. IsTranslating and IsDownloading stop a second run or download from starting, and
 * both kinds of operation are linked to Lifetime.
 */
namespace LumiTranslate.App.Services;
using System.Collections.ObjectModel;using System.IO;using System.Net;using System.Security.Cryptography;using System.Text;using LumiTranslate.Core;
public sealed class AppController:IDisposable
{
 /// <summary>
 /// _translation and _download are non-null only while a run or download is active, so
 /// CancelTranslation and PauseDownload do nothing when idle.
 /// </summary>
 private readonly string _settingsPath;private readonly DistributionClient _distribution;private readonly LocalEngine _local;private CancellationTokenSource? _translation,_download;
 public AppController(string? dataDirectory=null)
 {
  DataDirectory=dataDirectory??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"LumiTranslate");
  _settingsPath=Path.Combine(DataDirectory,"settings.json");
  // If Load gives null, defaults are used; the defaults below stay in memory only until
  // SaveSettings writes them.
  Settings=JsonFiles.Load<AppSettings>(_settingsPath)??new();
  if(Settings.OutputDirectory.Length==0)Settings.OutputDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),"LumiTranslate");
  // Seeds one placeholder provider with a fresh hex id, so the provider list is never empty after
  // construction.
  if(Settings.Providers.Count==0)Settings.Providers.Add(new(Guid.NewGuid().ToString("N"),"自定义服务商","OpenAI","https://",""));
  Secrets=new(Path.Combine(DataDirectory,"secrets"));History=new(Path.Combine(DataDirectory,"history"));_local=new(Http);
  // The device key is supplied through a callback, so it is created on the first catalog or
  // download request, not at startup.
  _distribution=new(Http,_=>Task.FromResult(DeviceKey()));Models=new(Path.Combine(DataDirectory,"models"),Http,_distribution);
  // Histories is a snapshot; it is refreshed only by ReloadHistory.
  Histories=History.Summaries();
 }
 public event Action? Changed;
 public string DataDirectory{get;}public AppSettings Settings{get;}public SecretStore Secrets{get;}
 /// <summary>
 /// The 10-minute timeout applies to every request on this client, including model downloads.
 /// Lifetime is cancelled by Dispose, and every run and download is linked to it.
 /// </summary>
 public HttpClient Http{get;}=new(){Timeout=TimeSpan.FromMinutes(10)};public CancellationTokenSource Lifetime{get;}=new();
 public HistoryStore History{get;}public IReadOnlyList<HistorySummary> Histories{get;private set;}
 /// <summary>
 /// Finished jobs stay in the list; RunJobsAsync skips any job that already has a Result.
 /// </summary>
 public ObservableCollection<TranslationJob> Jobs{get;}=[];
 public bool IsTranslating{get;private set;}public string TranslationMessage{get;private set;}="";public double TranslationPercent{get;private set;}
 public ModelStore Models{get;}public IReadOnlyList<ModelDescriptor> Catalog{get;private set;}=[];
 public bool IsDownloading{get;private set;}public DownloadProgress? DownloadProgress{get;private set;}public string ModelMessage{get;private set;}="";
 public void SaveSettings(){JsonFiles.Save(_settingsPath,Settings);Changed?.Invoke();}
 public void ReloadHistory(){Histories=History.Summaries();Changed?.Invoke();}
 public void AddFiles(IEnumerable<string> paths)
 {
  // Files are filtered by lower-cased extension, so unsupported files such as a .csv are dropped
  // silently. The same path added twice becomes two jobs.
  foreach(var path in paths.Where(p=>DocumentReader.Extensions.Contains(Path.GetExtension(p).ToLowerInvariant())))Jobs.Add(new(path));
  Changed?.Invoke();
 }
 public async Task RunJobsAsync()
 {
  // A call made during a run returns at once and leaves the queue untouched.
  if(IsTranslating)return;
  // Jobs are snapshotted here, so files added mid-run wait for the next run. Failed or cancelled
  // jobs have no Result and are retried.
  var jobs=Jobs.Where(j=>j.Selected&&j.Result is null).ToList();var done=0;
  _translation=CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);var token=_translation.Token;
  IsTranslating=true;TranslationPercent=0;TranslationMessage="正在准备翻译引擎…";Changed?.Invoke();
  try
  {
   // The engine is prepared once for the whole queue. A failure here, such as no saved provider or
   // an unverified model, reaches the outer catch.
   var (translator,engine)=await TranslatorAsync(token);
   // Options are read once, so settings changed during a run apply only to the next run.
   var options=new TranslationOptions(Settings.SourceLanguage,Settings.TargetLanguage,Settings.Style,Settings.Concurrency);
   foreach(var (job,index) in jobs.Select((j,i)=>(j,i)))
   {
    try
    {
     job.Status="正在读取";TranslationMessage=$"正在读取 {job.FileName}";Changed?.Invoke();
     var document=await Task.Run(()=>DocumentReader.Read(job.SourcePath,token),token);
     // Each job gets an equal share of the bar. For example, with 4 jobs, the third job (index 2)
     // at 5 of 10 pieces gives 100*(2+0.5)/4 = 62.5. Progress<T> posts to the context captured
     // here, which is the UI thread.
     var progress=new Progress<TranslationProgress>(p=>{job.Status=$"正在翻译 {p.Completed}/{p.Total}";TranslationMessage=$"{job.FileName}：{p.Completed}/{p.Total} 片段";TranslationPercent=100.0*(index+(double)p.Completed/p.Total)/jobs.Count;Changed?.Invoke();});
     var result=await DocumentTranslator.TranslateAsync(document,translator,options,engine,progress,token);
     // The history save runs before Result is set, so a failed save leaves the job failed and
     // retryable.
     await Task.Run(()=>History.Save(result),token);
     job.Result=result;job.Status="已完成";done++;ReloadHistory();
    }
    catch(OperationCanceledException){job.Status="已取消";throw;}
    catch(Exception ex){job.Status="失败："+ex.Message;}
   }
   // For example, one failed job and one translated job give "成功 1 个，共 2 个".
   TranslationPercent=100;TranslationMessage=$"翻译完成：成功 {done} 个，共 {jobs.Count} 个。";
  }
  catch(OperationCanceledException){TranslationMessage="已取消翻译队列。";}
  catch(Exception ex){TranslationMessage="无法开始翻译："+ex.Message;throw;}
  finally{IsTranslating=false;_translation.Dispose();_translation=null;Changed?.Invoke();}
 }
 public void CancelTranslation()=>_translation?.Cancel();
 /// <summary>
 /// Also returns the engine label that DocumentTranslator stores with each result.
 /// </summary>
 private async Task<(ITextTranslator,string)> TranslatorAsync(CancellationToken token)
 {
  if(Settings.Engine==EngineId.Local)
  {
   // Throws if the chosen model is not installed or fails its hash check.
   var model=await Models.GetVerifiedPathAsync(Settings.LocalModelId,token);
   // The started local server is driven through the same RemoteTranslator as online providers,
   // with an empty key.
   return (new RemoteTranslator(Http,await _local.StartAsync(model,token),""),"本地 Hy-MT2 / "+Settings.LocalModelId);
  }
  var provider=Settings.Providers.FirstOrDefault(p=>p.Id==Settings.ProviderId)??throw new InvalidOperationException("请先在设置中保存在线 API 服务商。");
  // The API key is looked up by provider id; it is empty when none was stored.
  return (new RemoteTranslator(Http,provider,Secrets.Get(provider.Id)),provider.Name+" / "+provider.Model);
 }
 // The device key is the bearer token of the model service; the administrator approves this machine by its pairing code.
 private string DeviceKey(){var key=Secrets.Get("device");if(key.Length==0)Secrets.Set("device",key=Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)));return key;}
 /// <summary>
 /// The pairing code is the first 8 upper-case hex characters of the SHA-256 of the device key, so
 /// the administrator can match a machine without seeing its key.
 /// </summary>
 private string Refused()=>$"本机尚未获准下载模型：请在管理后台核对并批准配对码 {Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(DeviceKey())))[..8]}，然后重试。";
 public async Task RefreshModelsAsync()
 {
  // Only 401 and 403 are caught; other failures reach the caller after Changed fires, and Catalog
  // keeps its earlier value.
  try{Catalog=await _distribution.GetModelsAsync(Lifetime.Token);ModelMessage="已连接模型服务。";}
  catch(HttpRequestException ex)when(ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden){ModelMessage=Refused();}
  finally{Changed?.Invoke();}
 }
 public async Task DownloadModelAsync(string id)
 {
  if(IsDownloading)return;
  _local.Dispose();// an update deletes the old model file, which the running llama-server would hold open on Windows
  // DownloadProgress is reset so the UI does not show the previous download's figures.
  _download=CancellationTokenSource.CreateLinkedTokenSource(Lifetime.Token);IsDownloading=true;DownloadProgress=null;Changed?.Invoke();
  try{await Models.DownloadAsync(id,new Progress<DownloadProgress>(p=>{DownloadProgress=p;ModelMessage=$"{p.Stage} {p.Percent:F0}%";Changed?.Invoke();}),_download.Token);}
  catch(OperationCanceledException){ModelMessage="下载已暂停，再次下载可继续。";}
  catch(HttpRequestException ex)when(ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden){ModelMessage=Refused();}
  finally{IsDownloading=false;_download.Dispose();_download=null;Changed?.Invoke();}
 }
 public void PauseDownload()=>_download?.Cancel();
 /// <summary>
 /// The local engine is stopped first, for the same reason as before a download.
 /// </summary>
 public async Task DeleteModelAsync(string id){_local.Dispose();await Models.DeleteAsync(id,Lifetime.Token);Changed?.Invoke();}
 /// <summary>
 /// Lifetime is cancelled first so linked runs and downloads stop before the engine and HttpClient
 /// they use are disposed.
 /// </summary>
 public void Dispose(){Lifetime.Cancel();_local.Dispose();Http.Dispose();Lifetime.Dispose();}
}
// Provider keys and the device key, encrypted for the current Windows user (DPAPI).
public sealed class SecretStore(string directory)
{
 /// <summary>
 /// Each id has its own .key file. A missing file gives an empty string; an existing one is
 /// decrypted for the current Windows user.
 /// </summary>
 public string Get(string id){var path=Path.Combine(directory,id+".key");return File.Exists(path)?Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path),null,DataProtectionScope.CurrentUser)):"";}
 /// <summary>
 /// Creates the directory if needed and overwrites any earlier key for the id.
 /// </summary>
 public void Set(string id,string key){Directory.CreateDirectory(directory);File.WriteAllBytes(Path.Combine(directory,id+".key"),ProtectedData.Protect(Encoding.UTF8.GetBytes(key),null,DataProtectionScope.CurrentUser));}
}

/*
 * Shows the local model page: a header with status text, download progress and refresh or pause
 * buttons, then one card per model with download, select and delete actions. Cards come from the
 * controller's catalog, or from the installed models when the catalog is empty, so installed
 * models still appear offline. Refresh updates the status controls on every call but rebuilds the
 * cards only when a composed render key changes. When the page loads with an empty catalog, it
 * fetches the catalog.
 */
using LumiTranslate.App.Services;
using LumiTranslate.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LumiTranslate.App.Views;

public sealed class ModelsView : Page, IDesktopView
{
    private readonly MainWindow _shell;
    private readonly StackPanel _models = new() { Spacing = 14 };
    private readonly TextBlock _message = Ui.Text("", 14, false);
    private readonly ProgressBar _progress = new() { Minimum = 0, Maximum = 100 };
    private readonly Button _refresh;
    private readonly Button _pause;
    /// <summary>
    /// Starts empty, so the first Refresh always builds the cards.
    /// </summary>
    private string _renderKey = "";

    public ModelsView(MainWindow shell)
    {
        _shell = shell;
        // The button stays disabled while the refresh runs, and the finally block re-enables it
        // even when the refresh fails.
        _refresh = Ui.Button("检查授权 / 模型更新", () => shell.Run(async () => { _refresh.IsEnabled = false; try { await shell.Controller.RefreshModelsAsync(); } finally { _refresh.IsEnabled = true; } }));
        _pause = Ui.Button("暂停下载", shell.Controller.PauseDownload, false);
        var header = Ui.Card(Ui.Stack(Ui.Heading("安全下载，离线使用", 20), Ui.Text("首次下载需在管理后台核对本机配对码并批准。之后自动连接；模型保存在本机，不随翻译上传。", 14), _message,
            Ui.Row(_refresh, Ui.Button("打开授权后台", () => shell.Run(() => MainWindow.OpenWebsite("/wzmanaged/")), false), _pause), _progress));
        Content = Ui.Scroll(Ui.Stack(Ui.Heading("本地模型", 28), Ui.Text("腾讯 Hy-MT2-1.8B · Apache 2.0 · Windows CPU 推理", 14), header, _models, Ui.Text("更新前旧模型仍可使用。下载支持断点续传和 SHA-256 校验；关闭应用后再次下载即可续传。", 12)));
        Refresh();
        Loaded += (_, _) => { if (shell.Controller.Catalog.Count == 0) shell.Run(() => shell.Controller.RefreshModelsAsync()); };
    }

    public void Refresh()
    {
        // These status controls are set before the key check, so progress keeps moving on calls
        // that skip the card rebuild.
        var c = _shell.Controller; _message.Text = c.ModelMessage; _progress.Value = c.DownloadProgress?.Percent ?? 0; _progress.Visibility = c.IsDownloading ? Visibility.Visible : Visibility.Collapsed; _pause.IsEnabled = c.IsDownloading;
        var installed = c.Models.Installed();
        // Any change in catalog or installed hashes, busy flags, selected model or engine changes
        // the key. For example, a finished download turns IsDownloading from True to False and
        // forces a rebuild.
        var key = string.Join(',', c.Catalog.Select(m => m.Sha256)) + string.Join(',', installed.Select(m => m.Sha256)) + c.IsDownloading + c.IsTranslating + c.Settings.LocalModelId + c.Settings.Engine;
        if (key == _renderKey) return;
        _renderKey = key;
        _models.Children.Clear();
        if (c.Catalog.Count == 0 && installed.Count == 0) { _models.Children.Add(Ui.Card(Ui.Text("连接模型服务后会显示 Q4、Q6 和 Q8 三个模型。", 14, false))); return; }
        // Cards built here have Available set to false, so their download button stays disabled.
        // Only the id q4_k_m is marked recommended, and 4096 MB shows as 4 GB.
        var visible = c.Catalog.Count > 0 ? c.Catalog : installed.Select(m => new ModelDescriptor(m.Id, "Hy-MT2 " + m.Id.ToUpperInvariant(), m.FileName, m.SizeBytes, m.Sha256, m.Revision, null, false, "本机已安装，可离线使用。联网后可检查更新。", m.Id == "q4_k_m", 4096)).ToList();
        foreach (var model in visible)
        {
            var local = installed.FirstOrDefault(m => m.Id == model.Id);
            // In the offline fallback each descriptor copies the installed hash, so update is
            // always false there.
            var update = local is not null && local.Sha256 != model.Sha256;
            var action = Ui.Button(local == null ? "下载模型" : update ? "更新模型" : "已是当前版本", () => _shell.Run(() => c.DownloadModelAsync(model.Id)));
            // Enabled only when no download or translation is running, the model is available, and
            // it is either missing or outdated.
            action.IsEnabled = !c.IsDownloading && !c.IsTranslating && (model.Available && (local == null || update));
            // This saves the settings without rebuilding the cards itself. The key includes
            // LocalModelId and Engine, so the next Refresh redraws the label.
            var use = Ui.Button(c.Settings.LocalModelId == model.Id && c.Settings.Engine == "local" ? "使用中" : "设为当前", () => { c.Settings.LocalModelId = model.Id; c.Settings.Engine = "local"; c.SaveSettings(); });
            use.IsEnabled = local != null && !c.IsTranslating; var delete = Ui.Button("删除", () => _shell.Run(async () => { if (await _shell.Confirm("删除本地模型？", $"{model.Name} 的本机文件将删除，可重新下载。", "删除")) await c.DeleteModelAsync(model.Id); }), false); delete.IsEnabled = local != null && !c.IsTranslating && !c.IsDownloading;
            // Sizes use decimal gigabytes, so 1,500,000,000 bytes shows as 1.50 GB. The RAM figure
            // uses integer division, so 6144 MB shows as 6 GB.
            _models.Children.Add(Ui.Card(Ui.Stack(Ui.Heading(model.Name + (model.Recommended ? " · 推荐" : ""), 20), Ui.Text(model.Description, 14), Ui.Text($"{model.SizeBytes / 1_000_000_000.0:F2} GB · 版本 {model.Revision[..8]} · 建议内存 {model.MinRamMb / 1024} GB", 13), Ui.Row(action, use, delete))));
        }
    }
}

/*
 * Builds a settings page for provider API profiles, translation defaults, theme, export folder and
 * update checks, all held in the shell controller's shared settings object. Each preference
 * control writes its value to that object and calls SaveSettings as soon as it changes. Provider
 * edits work differently: they stay in the form until the save button runs SaveProvider. The
 * provider combo box drives LoadProvider, which fills the form and the key box from the selected
 * profile. GetModels and TestConnection build a draft from the current form, so they try unsaved
 * edits against the remote service.
 */
using System.Security.Cryptography;
using LumiTranslate.App.Services;
using LumiTranslate.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LumiTranslate.App.Views;

public sealed class SettingsView : Page, IDesktopView
{
    private readonly MainWindow _shell;
    private readonly ComboBox _providers;
    private readonly ComboBox _protocol;
    private readonly ComboBox _model;
    private readonly TextBox _name = new() { Header = "服务商名称", MaxLength = 80 };
    private readonly TextBox _endpoint = new()
    {
        Header = "API 地址",
        PlaceholderText = "https://…/v1",
        MaxLength = 2048
    };
    private readonly PasswordBox _key = new() { Header = "API Key", MaxLength = 512 };
    private readonly TextBlock _connection = Ui.Text("尚未测试连接", 14, true);
    private readonly TextBlock _defaultModel = Ui.Text("", 14, false);
    private readonly TextBox _output = new() { Header = "Word 默认导出目录", IsReadOnly = true };
    /// <summary>
    /// The profile whose Id the form edits are saved under; it is set by LoadProvider and replaced
    /// by SaveProvider.
    /// </summary>
    private ProviderProfile? _selected;
    /// <summary>
    /// Re-entry guard for CheckUpdate, so a second click while a request is pending does nothing.
    /// </summary>
    private bool _checkingUpdate;

    public SettingsView(MainWindow shell)
    {
        _shell = shell;
        var controller = shell.Controller;
        var settings = controller.Settings;
        _providers = new ComboBox
        {
            Header = "服务商",
            ItemsSource = settings.Providers,
            DisplayMemberPath = nameof(ProviderProfile.Name),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        _protocol = Ui.Choice("接口协议", ["OpenAI", "Anthropic", "Gemini"], "OpenAI");
        _model = new ComboBox
        {
            Header = "模型（可手动输入）",
            IsEditable = true,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // The handler is attached before the first selection is set, so that assignment fires
        // LoadProvider and fills the form.
        _providers.SelectionChanged += (_, _) => LoadProvider();
        // Falls back to the first profile when the stored ProviderId matches none; First throws if
        // the list is empty.
        _providers.SelectedItem = settings.Providers.FirstOrDefault(p => p.Id == settings.ProviderId)
            ?? settings.Providers.First();
        var apiCard = Ui.Card(Ui.Stack(
            Ui.Heading("API 配置", 20),
            Ui.Text("OpenAI 兼容 / DeepSeek / Anthropic / Gemini / 本机 Ollama", 12, true),
            _providers,
            Ui.Button("添加服务商", () =>
            {
                // A new profile gets a fresh 32-hex-digit Id and an empty model; its secret is
                // stored only once it is saved.
                var provider = new ProviderProfile(Guid.NewGuid().ToString("N"), "自定义服务商",
                    "OpenAI", "https://", "");
                settings.Providers.Add(provider);
                // A new list copy is assigned so the combo box rebuilds its items; Providers is a
                // plain list and raises no change notifications.
                _providers.ItemsSource = settings.Providers.ToList();
                _providers.SelectedItem = provider;
            }),
            _name, _protocol, _endpoint, _key, _model,
            Ui.Row(
                Ui.Button("获取模型", () => shell.Run(GetModels)),
                Ui.Button("测试翻译", () => shell.Run(TestConnection))),
            _connection,
            Ui.Button("保存 API 配置", () => shell.Run(async () =>
            {
                // SaveProvider throws on invalid input, so the confirmation message is only
                // reached after a successful save.
                SaveProvider();
                await shell.Message("已保存", "供应商密钥已由 Windows 当前用户加密保存。");
            }), primary: true)));
        var engine = Ui.Choice("默认翻译引擎", ["本地模型", "在线 API"],
            settings.Engine == "local"
                ? "本地模型"
                : "在线 API");
        engine.SelectionChanged += (_, _) =>
        {
            // Index 0 maps to "local" and any other index maps to "remote".
            settings.Engine = engine.SelectedIndex == 0
                ? "local"
                : "remote";
            controller.SaveSettings();
        };
        var source = Ui.Choice("默认源语言", Ui.Languages, settings.SourceLanguage);
        source.SelectionChanged += (_, _) =>
        {
            settings.SourceLanguage = source.SelectedItem!.ToString()!;
            controller.SaveSettings();
        };
        // Target choices omit the first entry of Ui.Languages, which is still offered as a source
        // language.
        var target = Ui.Choice("默认目标语言", Ui.Languages.Skip(1), settings.TargetLanguage);
        target.SelectionChanged += (_, _) =>
        {
            settings.TargetLanguage = target.SelectedItem!.ToString()!;
            controller.SaveSettings();
        };
        var theme = Ui.Choice("主题", ["跟随系统", "浅色", "深色"], settings.Theme switch
        {
            "Light" => "浅色",
            "Dark" => "深色",
            _ => "跟随系统"
        });
        theme.SelectionChanged += (_, _) =>
        {
            // The mapping mirrors the one used for the initial selection: 1 gives Light, 2 gives
            // Dark, and anything else gives System.
            settings.Theme = theme.SelectedIndex switch
            {
                1 => "Light",
                2 => "Dark",
                _ => "System"
            };
            controller.SaveSettings();
            shell.ApplyTheme();
        };
        var concurrency = new NumberBox
        {
            Header = "在线并发片段数",
            Minimum = 1,
            Maximum = 4,
            Value = settings.Concurrency,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline
        };
        concurrency.ValueChanged += (_, e) =>
        {
            // NumberBox reports NaN when the box is cleared, so an empty entry leaves the stored
            // value alone.
            if (!double.IsNaN(e.NewValue))
            {
                // The cast truncates before clamping, so 3.7 becomes 3 and 9 becomes 4.
                settings.Concurrency = Math.Clamp((int)e.NewValue, 1, 4);
                controller.SaveSettings();
            }
        };
        _output.Text = settings.OutputDirectory;
        var right = Ui.Stack(
            Ui.Card(Ui.Stack(
                Ui.Heading("翻译偏好", 20), engine, _defaultModel,
                Ui.Button("选择本地模型", () => shell.Navigate("models")),
                source, target, concurrency, theme)),
            Ui.Card(Ui.Stack(
                Ui.Heading("文件与数据", 20), _output,
                Ui.Button("更改导出目录", () => shell.Run(PickOutput)),
                Ui.Button("打开数据目录", () => shell.Run(async () =>
                    await global::Windows.System.Launcher.LaunchFolderPathAsync(
                        controller.DataDirectory))),
                Ui.Text("模型、历史与设置保存在当前 Windows 用户目录。默认 Word 导出自动避开同名文件。",
                    12, true))),
            Ui.Card(Ui.Stack(
                Ui.Heading("萤火翻译 LumiTranslate", 20),
                Ui.Text("Windows 0.1.1 · WinUI 3", 14, false),
                Ui.Row(
                    Ui.Button("官方网站", () => shell.Run(() => MainWindow.OpenWebsite(""))),
                    Ui.Button("检查应用更新", () => shell.Run(CheckUpdate))),
                Ui.Text("本地模型在你的电脑运行。在线翻译只连接你配置的服务商。", 12, true))));
        Content = Ui.Scroll(Ui.Stack(
            Ui.Heading("API 与设置", 28),
            Ui.Text("连接你习惯的模型，按需要选择本地与在线翻译。修改 API 后请点击保存。", 14, true),
            Ui.Columns(apiCard, right, 360)));
        Refresh();
    }

    private void LoadProvider()
    {
        // Selection can become null while ItemsSource is being replaced, so non-profile selections
        // are ignored.
        if (_providers.SelectedItem is not ProviderProfile provider) return;
        _selected = provider;
        _name.Text = provider.Name;
        _endpoint.Text = provider.Endpoint;
        _protocol.SelectedItem = provider.Protocol;
        _model.Text = provider.Model;
        // Models fetched for the previous provider are cleared so they are not offered for this
        // one.
        _model.ItemsSource = null;
        try
        {
            // Keys are kept apart from the profile, looked up by its Id.
            _key.Password = _shell.Controller.Secrets.Get(provider.Id);
        }
        catch (CryptographicException)
        {
            _key.Password = "";
            _connection.Text = "无法解密旧密钥，请重新填写并保存。";
        }
    }

    /// <summary>
    /// Builds an unsaved profile from the form, keeping the selected Id. It throws when nothing is
    /// selected, and uses OpenAI when no protocol is chosen.
    /// </summary>
    private ProviderProfile Draft() => new(
        _selected?.Id ?? throw new InvalidOperationException("请选择服务商。"),
        _name.Text.Trim(),
        _protocol.SelectedItem?.ToString() ?? "OpenAI",
        _endpoint.Text.Trim(),
        _model.Text.Trim());

    private void SaveProvider()
    {
        var provider = Draft();
        if (provider.Name.Length == 0)
            throw new InvalidDataException("请填写服务商名称。");
        // Called only for its checks on the draft; the result is discarded, and any exception
        // stops the save before anything is written.
        _ = RemoteTranslator.Endpoint(provider);
        var controller = _shell.Controller;
        // The Id comes from a profile taken from this list, so the lookup locates it and the
        // record is replaced at the same position.
        var index = controller.Settings.Providers
            .FindIndex(item => item.Id == provider.Id);
        controller.Settings.Providers[index] = provider;
        controller.Settings.ProviderId = provider.Id;
        // The key is written under the profile Id before SaveSettings persists the profile list.
        controller.Secrets.Set(provider.Id, _key.Password);
        controller.SaveSettings();
        _selected = provider;
        // Reassigning the list and the selection fires LoadProvider again, which reloads the form
        // from the saved profile.
        _providers.ItemsSource = controller.Settings.Providers.ToList();
        _providers.SelectedItem = provider;
    }

    private async Task GetModels()
    {
        _connection.Text = "正在获取模型…";
        try
        {
            var models = await new RemoteTranslator(
                _shell.Controller.Http, Draft(), _key.Password)
                .GetModelsAsync(_shell.Controller.Lifetime.Token);
            // Fetched models only fill the drop-down; the model text the user typed is kept.
            _model.ItemsSource = models;
            _connection.Text = $"已获取 {models.Count} 个模型，可选择或手动填写。";
        }
        catch
        {
            _connection.Text = "获取失败，可核对地址后重试，或手动输入模型。";
            // The status line is updated first, then the exception is rethrown so the caller still
            // sees the failure.
            throw;
        }
    }

    private async Task TestConnection()
    {
        _connection.Text = "正在实际测试翻译…";
        try
        {
            // Sends a fixed short English sample through the draft profile and key, so a
            // successful result proves that endpoint, key and model work together.
            var translated = await new RemoteTranslator(
                _shell.Controller.Http, Draft(), _key.Password)
                .TranslateAsync("Hello.", new TranslationOptions("英语",
                    "中文（简体）", "通用", 2), _shell.Controller.Lifetime.Token);
            _connection.Text = "连接成功 · 测试译文：" + translated;
        }
        catch
        {
            _connection.Text = "连接测试失败。";
            throw;
        }
    }

    private async Task PickOutput()
    {
        var picker = new global::Windows.Storage.Pickers.FolderPicker
        {
            FileTypeFilter = { "*" }
        };
        // WinUI desktop pickers must be tied to the owning window handle before they are shown.
        WinRT.Interop.InitializeWithWindow.Initialize(
            picker, WinRT.Interop.WindowNative.GetWindowHandle(_shell));
        var folder = await picker.PickSingleFolderAsync();
        // A null folder means the user cancelled, so settings stay unchanged.
        if (folder is null) return;
        _shell.Controller.Settings.OutputDirectory = folder.Path;
        _output.Text = folder.Path;
        _shell.Controller.SaveSettings();
    }

    private async Task CheckUpdate()
    {
        if (_checkingUpdate) return;
        _checkingUpdate = true;
        try
        {
            using var response = await _shell.Controller.Http.GetAsync(
                "https://updates.example/assets/windows-release.json",
                _shell.Controller.Lifetime.Token);
            // A 404 is read as meaning no release has been published, not as an error.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                await _shell.Message("Windows 版本",
                    "当前版本 0.1.1。官网尚未公布其他 Windows 版本。");
                return;
            }
            // The response body is read with a 65,536 limit, so an oversized reply does not get
            // loaded whole.
            using var json = await RemoteTranslator.ReadJsonAsync(
                response, 65_536, _shell.Controller.Lifetime.Token);
            var version = json.RootElement.GetProperty("version")
                .GetString() ?? "";
            // Version.TryParse needs at least major.minor, so "0.2" parses but "1" or an empty
            // string throws.
            if (!Version.TryParse(version, out var latest))
                throw new InvalidDataException("版本信息格式无效。");
            // For example, "0.2.0" is greater and offers the download, while "0.1.1" falls through
            // to the up-to-date message.
            if (latest > new Version(0, 1, 1))
            {
                if (await _shell.Confirm("发现新版本 " + version,
                        "前往官网下载安装新版 Windows 客户端。", "前往官网"))
                    await MainWindow.OpenWebsite("/#windows");
                return;
            }
            await _shell.Message("已是最新版本", "当前 Windows 版本 0.1.1。");
        }
        finally
        {
            // The guard is cleared in finally, so a failed or cancelled check does not block later
            // checks.
            _checkingUpdate = false;
        }
    }

    public void Refresh()
    {
        var settings = _shell.Controller.Settings;
        // If no provider matches ProviderId, the null model adds nothing and only the label prefix
        // is shown.
        _defaultModel.Text = settings.Engine == "local"
            ? "默认模型：本地 " + settings.LocalModelId
            : "默认模型：" + settings.Providers
                .FirstOrDefault(p => p.Id == settings.ProviderId)?.Model;
    }
}

/*
 * Hosts the app's single window. It sizes and centres the window for the current DPI and swaps a
 * fresh page view into the content host whenever navigation changes. User actions go through Run,
 * so failures become dialogs. The shared controller raises Changed, which updates the status text
 * and refreshes the current view if it implements the refresh interface. Every dialog waits on one
 * semaphore, so only one is shown at a time. Closing is held back while translation or download
 * runs, and goes ahead only after the user confirms.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LumiTranslate.App.Services;
using LumiTranslate.Core;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;

namespace LumiTranslate.App;

public sealed partial class MainWindow
{
    public AppController Controller { get; } = new();
    /// <summary>
    /// One slot, so Message and Confirm wait for any open ContentDialog to close before showing
    /// their own.
    /// </summary>
    private readonly SemaphoreSlim _dialogs = new(1, 1);
    /// <summary>
    /// _ready stops selection events raised during construction from building pages early. _closing
    /// lets the second Closing pass, triggered by Close, go straight through.
    /// </summary>
    private bool _ready, _closing;

    public MainWindow()
    {
        InitializeComponent();
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
        var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        // GetDpiForWindow returns 96 at 100% scaling. At 144 the scale is 1.5, so the wanted size
        // is 2040×1350, which the work area then clamps.
        var scale = GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96.0;
        var width = Math.Min((int)(1360 * scale), area.Width);
        var height = Math.Min((int)(900 * scale), area.Height);
        // Centres inside the work area. For example, an area 1920 wide at X 0 with width 1360
        // gives X = 280.
        AppWindow.MoveAndResize(new(area.X + (area.Width - width) / 2, area.Y + (area.Height - height) / 2, width, height));
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "LumiTranslate.ico"));
        Controller.Changed += () => { StatusText.Text = Controller.TranslationMessage; if (PageHost.Content is Views.IDesktopView view) view.Refresh(); };
        Navigation.PaneOpened += (_, _) => PaneNote.Visibility = Visibility.Visible;
        Navigation.PaneClosed += (_, _) => PaneNote.Visibility = Visibility.Collapsed;
        PaneNote.Visibility = Navigation.IsPaneOpen ? Visibility.Visible : Visibility.Collapsed;
        ApplyTheme();
        // Set only here, so the Navigate call below is the first thing that shows a page.
        _ready = true;
        Navigate("home");
        // The handler is async, so args.Cancel must be set before the first await. After
        // confirmation the window is closed again from code.
        AppWindow.Closing += async (_, args) =>
        {
            if (_closing) return;
            if (Controller.IsTranslating || Controller.IsDownloading)
            {
                args.Cancel = true;
                if (!await Confirm("退出萤火翻译？", "翻译会停止，模型下载进度会保留。选择继续运行可保持当前任务。", "退出")) return;
                _closing = true;
                // Disposed before Close. The reentrant Closing event then sees _closing and
                // returns without prompting.
                Controller.Dispose();
                Close();
            }
            else { _closing = true; Controller.Dispose(); }
        };
    }

    public void ApplyTheme() => RootGrid.RequestedTheme = Controller.Settings.Theme switch { "Light" => ElementTheme.Light, "Dark" => ElementTheme.Dark, _ => ElementTheme.Default };
    /// <summary>
    /// Page names come from the menu item's Tag, which must not be null.
    /// </summary>
    private void NavigationChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args) { if (_ready && args.SelectedItem is NavigationViewItem item) ShowPage(item.Tag!.ToString()!); }
    public void Navigate(string page)
    {
        // 无论导航 SelectedItem 是否变化，都主动加载目标页面。
        var item = Navigation.MenuItems.OfType<NavigationViewItem>().First(i => Equals(i.Tag, page));
        // Setting SelectedItem to the item already selected raises no SelectionChanged, so the
        // page is shown directly.
        if (Navigation.SelectedItem == item)
        {
            ShowPage(page);
            return;
        }
        Navigation.SelectedItem = item;
    }
    private void ShowPage(string page)
    {
        // Each call builds a new view. Unknown names fall back to the home view.
        PageHost.Content = page switch { "tasks" => new Views.TasksView(this), "history" => new Views.HistoryView(this), "models" => new Views.ModelsView(this), "settings" => new Views.SettingsView(this), _ => new Views.HomeView(this) };
        StatusText.Text = Controller.TranslationMessage;
    }
    public void ShowResult(TranslationResult result) => PageHost.Content = new Views.ResultView(this, result);
    /// <summary>
    /// async void lets event handlers fire and forget. Cancellation is swallowed silently, and any
    /// other exception is shown as a message dialog.
    /// </summary>
    public async void Run(Func<Task> action) { try { await action(); } catch (OperationCanceledException) { } catch (Exception ex) { await Message("操作未完成", ex.Message); } }
    public async Task Message(string title, string text) { await _dialogs.WaitAsync(); try { await new ContentDialog { XamlRoot = RootGrid.XamlRoot, Title = title, Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 520, MinWidth = 400, MinHeight = 100 }, CloseButtonText = "知道了" }.ShowAsync(); } finally { _dialogs.Release(); } }
    public async Task<bool> Confirm(string title, string text, string primary)
    {
        // Close is the default button, so Enter does not confirm. The close label switches to the
        // keep-running wording only when the primary text equals the exit label used by the
        // closing prompt.
        await _dialogs.WaitAsync(); try { return await new ContentDialog { XamlRoot = RootGrid.XamlRoot, Title = title, Content = text, PrimaryButtonText = primary, CloseButtonText = primary == "退出" ? "继续运行" : "取消", DefaultButton = ContentDialogButton.Close }.ShowAsync() == ContentDialogResult.Primary; } finally { _dialogs.Release(); }
    }
    public async Task PickFiles(bool folder = false)
    {
        if (folder)
        {
            var picker = new FolderPicker { FileTypeFilter = { "*" } }; InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            if (await picker.PickSingleFolderAsync() is not { } f) return;
            // Takes only the folder's top-level files, capped at the first 1000 enumerated.
            Controller.AddFiles(Directory.EnumerateFiles(f.Path).Take(1000));
        }
        else
        {
            var picker = new FileOpenPicker(); foreach (var ext in DocumentReader.Extensions) picker.FileTypeFilter.Add(ext); InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            // A cancelled pick yields an empty list, so no files are added, yet the tasks page
            // still opens.
            var files = await picker.PickMultipleFilesAsync(); Controller.AddFiles(files.Select(f => f.Path));
        }
        Navigate("tasks");
    }
    public async Task Export(TranslationResult result, bool bilingual = false)
    {
        Directory.CreateDirectory(Controller.Settings.OutputDirectory);
        var name = Path.GetFileNameWithoutExtension(result.FileName) + (bilingual ? "_双语" : "_译文");
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        // Truncation comes after character replacement, so the base name is at most 120 characters
        // before any counter suffix.
        name = name[..Math.Min(name.Length, 120)];
        var target = Path.Combine(Controller.Settings.OutputDirectory, name + ".docx");
        // Probes counters until a free name is found. For example, if name.docx exists, the target
        // becomes name_1.docx, then name_2.docx if that exists too.
        for (var i = 1; File.Exists(target); ) target = Path.Combine(Controller.Settings.OutputDirectory, $"{name}_{i++}.docx");
        // Runs off the UI thread. Exceptions reach the caller, such as Run, which shows them.
        await Task.Run(() => DocumentExporter.Export(result, target, bilingual));
        await Message("已导出 Word 文档", target);
    }
    public async Task ExportAs(TranslationResult result, bool bilingual = false)
    {
        var picker = new FileSavePicker { SuggestedFileName = Path.GetFileNameWithoutExtension(result.FileName) + (bilingual ? "_双语" : "_译文") };
        picker.FileTypeChoices.Add("Word 文档", new[] { ".docx" });
        picker.FileTypeChoices.Add("纯文本", new[] { ".txt" });
        picker.FileTypeChoices.Add("Markdown", new[] { ".md" });
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var file = await picker.PickSaveFileAsync();
        if (file == null) return;
        // The exporter receives only the chosen path, whose extension comes from one of the three
        // choices, and the bilingual flag.
        await Task.Run(() => DocumentExporter.Export(result, file.Path, bilingual));
        await Message("已导出", file.Path);
    }
    public static Task OpenWebsite(string path = "") => Launcher.LaunchUriAsync(new Uri("https://docs-translator.example" + path)).AsTask();
    /// <summary>
    /// Win32 per-window DPI query, used only to size the window at startup.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint window);
}

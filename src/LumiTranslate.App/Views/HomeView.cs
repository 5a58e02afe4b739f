/*
 * Builds the home page: a header, a drop card that imports dragged or picked documents, a side
 * column describing formats and the current engine, and a short list of recent translations.
 * Dropped files become paths passed to the shell's controller, and the page then moves to the
 * tasks view. Refresh reads the controller's settings and history to fill the engine label and the
 * recent list. The constructor calls it once after the layout exists, so both labels start filled.
 */
using LumiTranslate.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LumiTranslate.App.Views;

public sealed class HomeView : Page, IDesktopView
{
    private readonly MainWindow _shell;
    private readonly StackPanel _recent = new() { Spacing = 10 };
    private readonly TextBlock _engine = Ui.Text("", 14, false);

    public HomeView(MainWindow shell)
    {
        _shell = shell;
        var hero = Ui.Heading("欢迎使用 萤火翻译 LumiTranslate", 32);
        var copy = Ui.Stack(hero, Ui.Text("让知识跨越语言的边界", 19, muted: false), Ui.Text("翻译 PDF / Word / PPT / Excel / TXT 文档，随时切换在线 API 与本地模型。", 14));
        var illustration = new Image { Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/Brand.png")), Width = 112, Height = 112 };
        var topCard = Ui.Columns(copy, illustration, 140);

        var imageTile = new SymbolIcon(Symbol.Upload) { Width = 52, Height = 52, Foreground = Ui.Blue };
        var drop = Ui.Stack(imageTile, Ui.Heading("拖拽文档到这里开始翻译", 22), Ui.Text("支持多个文件；文档内容只发送给你选择的翻译引擎。", 14), Ui.Row(Ui.Button("选择文档", () => shell.Run(() => shell.PickFiles()), true), Ui.Button("从文件夹导入", () => shell.Run(() => shell.PickFiles(true)), false)));
        drop.Spacing = 22;
        drop.HorizontalAlignment = HorizontalAlignment.Center;
        drop.Margin = new Thickness(0, 32, 0, 32);
        var dropCard = Ui.Card(drop);
        dropCard.AllowDrop = true;
        // The copy operation is offered only when the drag carries storage items, so other drags
        // cannot be dropped here.
        dropCard.DragOver += (_, e) => { if (e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems)) e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy; };
        dropCard.Drop += async (_, e) =>
        {
            if (!e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems)) return;
            // The deferral keeps the drop operation open across the awaits below, and the finally
            // block completes it even when the import throws.
            var d = e.GetDeferral();
            // OfType keeps only files, so dropped folders are ignored. Navigation to tasks happens
            // only after AddFiles returns without error.
            try { var items = await e.DataView.GetStorageItemsAsync(); shell.Controller.AddFiles(items.OfType<Windows.Storage.StorageFile>().Select(f => f.Path)); shell.Navigate("tasks"); }
            catch (Exception ex) { await shell.Message("无法导入", ex.Message); }
            finally { d.Complete(); }
        };

        var workflow = Ui.Stack(Ui.Card(Ui.Stack(Ui.Heading("支持的文档格式", 18), Ui.Text("PDF · DOCX · PPTX · XLSX\nTXT · Markdown", 14, false), Ui.Text("读取文本和段落；扫描 PDF 请先做 OCR。", 12))),
            Ui.Card(Ui.Stack(Ui.Heading("本地与在线，随你选择", 18), _engine, Ui.Button("配置翻译引擎", () => shell.Navigate("settings"), false), Ui.Button("管理本地模型", () => shell.Navigate("models"), false))),
            Ui.Card(Ui.Stack(Ui.Heading("一句原文，一句译文", 18), Ui.Text("逐句建立对应关系，左右同步阅读；译文多换几行，也不会挤乱下一句。", 14))));
        var main = Ui.Stack(dropCard, Ui.Card(Ui.Stack(Ui.Row(Ui.Heading("最近的文档", 18), Ui.Button("查看全部", () => shell.Navigate("history"), false)), _recent)));
        Content = Ui.Scroll(Ui.Stack(topCard, Ui.Columns(main, workflow, 300)));
        Refresh();
    }

    public void Refresh()
    {
        // A provider id that matches no entry in Providers yields a null name, so the label ends
        // right after the prefix.
        _engine.Text = _shell.Controller.Settings.Engine == "local" ? $"当前：本地 Hy-MT2 / {_shell.Controller.Settings.LocalModelId}" : $"当前：{_shell.Controller.Settings.Providers.FirstOrDefault(p => p.Id == _shell.Controller.Settings.ProviderId)?.Name}";
        _recent.Children.Clear();
        // Shows at most the first four entries in the order Histories gives them. Each button
        // reads the full record on a pool thread through Task.Run, then shows it from the UI side.
        foreach (var item in _shell.Controller.Histories.Take(4)) _recent.Children.Add(Ui.Button($"{item.FileName}  ·  {item.LanguageDirection}", () => _shell.Run(async () => { var result = await Task.Run(() => _shell.Controller.History.Read(item.Id)); _shell.ShowResult(result); }), false));
        if (_recent.Children.Count == 0) _recent.Children.Add(Ui.Text("还没有翻译记录。完成的文档会自动保存在这里。", 14));
    }
}

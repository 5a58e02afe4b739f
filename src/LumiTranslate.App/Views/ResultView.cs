/*
 * Shows one translation result as a list of sentence cards, with header buttons for export, copy
 * and save-as and a toolbar for view mode, font size and retranslation. The mode combo box and the
 * A−/A+ buttons change the shared _mode and _font fields and then call Render, which rebuilds the
 * item template from a XAML string and rebinds the sentences. Export calls pass whether the
 * side-by-side mode is active.
 */
using LumiTranslate.Core;
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Windows.ApplicationModel.DataTransfer;

namespace LumiTranslate.App.Views;

public sealed class ResultView : Page
{
    private readonly MainWindow _shell;
    private readonly TranslationResult _result;
    private readonly ListView _content = new() { SelectionMode = ListViewSelectionMode.None };
    /// <summary>
    /// _mode must match a combo box item, because Render and the export calls compare it as a
    /// string. _font is the point size, which the toolbar keeps between 12 and 26.
    /// </summary>
    private string _mode = "双语对照"; private int _font = 16;

    public ResultView(MainWindow shell, TranslationResult result)
    {
        _shell = shell; _result = result;
        Grid page = new() { Padding = new Thickness(28, 20, 28, 20), RowSpacing = 18 };
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        StackPanel head = Ui.Row(Ui.Button("导出", () => _shell.Run(() => _shell.Export(result, _mode == "双语对照")), true), Ui.Button("复制译文", () => { DataPackage p = new(); p.SetText(result.Translated); Clipboard.SetContent(p); }), Ui.Button("另存为…", () => _shell.Run(() => _shell.ExportAs(result, _mode == "双语对照"))));
        StackPanel columns = Ui.Stack(Ui.Heading("翻译结果", 28), Ui.Heading(result.FileName, 18), Ui.Text($"{result.SourceLanguage} → {result.TargetLanguage} · {result.CreatedAt:yyyy/MM/dd HH:mm} · 译文 {result.Translated.Length:N0} 字", 12, true));
        StackPanel title = Ui.Stack(Ui.Button("← 返回历史记录", () => _shell.Navigate("history")), Ui.Columns(columns, head, 340));
        // SelectedItem is one of the item strings, so ToString returns the mode text unchanged.
        ComboBox mode = Ui.Choice("", new[] { "双语对照", "译文预览", "原文" }, "双语对照"); mode.SelectionChanged += (s, e) => { _mode = mode.SelectedItem.ToString(); Render(); };
        StackPanel toolbar = Ui.Row(mode, Ui.Text("逐句对应 · 同步滚动", 14, true), Ui.Button("A−", () => { _font = Math.Max(12, _font - 2); Render(); }), Ui.Button("A+", () => { _font = Math.Min(26, _font + 2); Render(); }), Ui.Button("重新翻译", () => _shell.Run(Retranslate)));
        // Stretching the item content lets the two-column card fill the list width, and the bottom
        // margin spaces the cards apart.
        Style style = new(typeof(ListViewItem)); style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)); style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0))); style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 10))); _content.ItemContainerStyle = style;
        page.Children.Add(title); page.Children.Add(toolbar); Grid.SetRow(toolbar, 1); page.Children.Add(_content); Grid.SetRow(_content, 2); Content = page;
        Render();
    }
    private void Render()
    {
        // The side-by-side mode binds Source and Translated in two equal columns. Otherwise a
        // single TextBlock binds Source for "原文" and Translated for any other mode. FONT and LINE
        // are filled in below.
        var body = _mode == "双语对照" ? "<Grid ColumnSpacing=\"28\"><Grid.ColumnDefinitions><ColumnDefinition Width=\"*\"/><ColumnDefinition Width=\"*\"/></Grid.ColumnDefinitions><StackPanel Spacing=\"12\"><TextBlock Text=\"原文\" Foreground=\"#1470F6\" FontSize=\"12\"/><TextBlock Text=\"{Binding Source}\" TextWrapping=\"Wrap\" IsTextSelectionEnabled=\"True\" FontSize=\"FONT\" LineHeight=\"LINE\"/></StackPanel><StackPanel Grid.Column=\"1\" Spacing=\"12\"><TextBlock Text=\"译文\" Foreground=\"#1470F6\" FontSize=\"12\"/><TextBlock Text=\"{Binding Translated}\" TextWrapping=\"Wrap\" IsTextSelectionEnabled=\"True\" FontSize=\"FONT\" LineHeight=\"LINE\"/></StackPanel></Grid>" : $"<TextBlock Text=\"{{Binding {(_mode == "原文" ? "Source" : "Translated")}}}\" TextWrapping=\"Wrap\" IsTextSelectionEnabled=\"True\" FontSize=\"FONT\" LineHeight=\"LINE\"/>";
        // LINE is 1.65 times the font size, formatted with the invariant culture so the value
        // always uses a dot. For example, a font size of 16 gives 26.4.
        var template = "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><Border Padding=\"22\" CornerRadius=\"12\" BorderThickness=\"1\" Background=\"{ThemeResource CardBackgroundFillColorDefaultBrush}\" BorderBrush=\"{ThemeResource CardStrokeColorDefaultBrush}\">BODY</Border></DataTemplate>".Replace("BODY", body).Replace("FONT", _font.ToString()).Replace("LINE", (_font * 1.65).ToString(CultureInfo.InvariantCulture));
        _content.ItemTemplate = (DataTemplate)XamlReader.Load(template);
        // Sentences from all blocks are flattened in order into one list.
        _content.ItemsSource = _result.Blocks.SelectMany(b => b.Sentences).ToList();
    }
    private async Task Retranslate()
    {
        string dir = System.IO.Path.Combine(_shell.Controller.DataDirectory, "cache"); Directory.CreateDirectory(dir);
        // The first eight hex digits of a new GUID keep repeated retranslations from sharing a
        // file name.
        string path = System.IO.Path.Combine(dir, "重新翻译-" + Guid.NewGuid().ToString("N")[..8] + ".txt");
        await File.WriteAllTextAsync(path, _result.Source);
        _shell.Controller.AddFiles([path]); _shell.Navigate("tasks");
    }
}

/*
 * Shows saved translation history as a searchable list, ten records per page, and gives each
 * record open, export and delete actions that go through the shell window. Every search edit or
 * page button press calls Refresh, which rebuilds the cards from the controller's Histories and
 * resets the paging controls.
 */
using LumiTranslate.Core;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Windows.ApplicationModel.Resources;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace LumiTranslate.App.Views;

public interface IDesktopView { void Refresh(); }

public sealed class HistoryView : Page, IDesktopView
{
    private readonly MainWindow _shell;
    private readonly StackPanel _records = new() { Spacing = 10 };
    private readonly TextBox _search = new() { PlaceholderText = "搜索文件名或语言…" };
    private readonly TextBlock _pageText = Ui.Text("", 14, false);
    private int _page;
    private readonly Button _previous;
    private readonly Button _next;
    public HistoryView(MainWindow shell)
    {
        _shell = shell;
        // Going back to the first page stops a narrower result set from landing on a page past its
        // end.
        _search.TextChanged += (_, _) => { _page = 0; Refresh(); };
        _previous = Ui.Button("上一页", () => { _page--; Refresh(); });
        _next = Ui.Button("下一页", () => { _page++; Refresh(); });
        Content = Ui.Scroll(Ui.Stack(Ui.Heading("历史记录", 28), Ui.Text("翻译完成后自动保存，可重新打开逐句对照或导出。", 14, true), _search, _records, Ui.Row(_previous, _pageText, _next)));
        Refresh();
    }
    public void Refresh()
    {
        // Matching is a case-insensitive substring test on the file name and language direction
        // joined by a space, so an empty search keeps every record.
        var rows = _shell.Controller.Histories.Where(h => (h.FileName + " " + h.LanguageDirection).Contains(_search.Text, StringComparison.OrdinalIgnoreCase)).ToList();
        // Ceiling division: 23 rows give (23+9)/10 = 3 pages, and zero rows still give one page.
        var pages = Math.Max(1, (rows.Count + 9) / 10);
        // Clamping keeps the page in range after the button steps or after a delete shrinks the
        // list.
        _page = Math.Clamp(_page, 0, pages - 1);
        _records.Children.Clear();
        foreach (var item in rows.Skip(_page * 10).Take(10))
        {
            // The record is read with Task.Run, off the UI thread, before the result is shown.
            var open = Ui.Button("打开", () => _shell.Run(async () => { var result = await Task.Run(() => _shell.Controller.History.Read(item.Id)); _shell.ShowResult(result); }), true);
            var export = Ui.Button("导出", () => _shell.Run(async () => { var result = await Task.Run(() => _shell.Controller.History.Read(item.Id)); await _shell.Export(result, false); }));
            var delete = Ui.Button("删除", () => _shell.Run(async () =>
            {
                // Nothing is deleted unless the dialog is confirmed.
                if (!await _shell.Confirm("删除此记录？", "删除后不能恢复，原始文档和已导出文件不受影响。", "删除")) return;
                _shell.Controller.History.Delete(item.Id); _shell.Controller.ReloadHistory();
            }));
            _records.Children.Add(Ui.Card(Ui.Columns(Ui.Stack(Ui.Heading(item.FileName, 17), Ui.Text(item.LanguageDirection + " · " + item.TimeLabel + " · " + item.Engine, 12, true)), Ui.Row(open, export, delete), 270)));
        }
        if (rows.Count == 0) _records.Children.Add(Ui.Card(Ui.Text("暂无匹配的翻译记录。", 14, false)));
        _pageText.Text = $"共 {rows.Count} 条 · 第 {_page + 1} / {pages} 页 · 每页 10 条";
        // The buttons are disabled at each end, so they cannot step outside the page range.
        _previous.IsEnabled = _page > 0; _next.IsEnabled = _page < pages - 1;
    }
}

/*
 * Builds WinUI controls in code with shared spacing, padding and styling, so views can be composed
 * from nested calls. Card and Button look up styles by key in the application resources, so those
 * keys must be defined there. Columns gives a two-pane layout that rearranges itself whenever its
 * width crosses a threshold.
 */
namespace LumiTranslate.App.Views;
using Microsoft.UI;using Microsoft.UI.Text;using Microsoft.UI.Xaml;using Microsoft.UI.Xaml.Controls;using Microsoft.UI.Xaml.Media;
public static class Ui
{
 /// <summary>
 /// A new brush is created on each read, so callers never share one instance.
 /// </summary>
 public static SolidColorBrush Blue=>new(Windows.UI.Color.FromArgb(255,20,112,246));
 public static readonly string[] Languages=["自动检测","中文（简体）","中文（繁体）","英语","日语","韩语","法语","德语","西班牙语","葡萄牙语","俄语","阿拉伯语","意大利语","越南语","泰语"];
 public static TextBlock Text(string text,double size=14,bool muted=false)=>new(){Text=text,FontSize=size,TextWrapping=TextWrapping.Wrap,Opacity=muted?.65:1};
 public static TextBlock Heading(string text,double size=28)=>new(){Text=text,FontSize=size,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap};
 public static StackPanel Stack(params UIElement[] children){var p=new StackPanel{Spacing=12};foreach(var ch in children)p.Children.Add(ch);return p;}
 public static StackPanel Row(params UIElement[] children){var p=new StackPanel{Orientation=Orientation.Horizontal,Spacing=10};foreach(var ch in children)p.Children.Add(ch);return p;}
 public static Border Card(UIElement content)=>new(){Child=content,Padding=new Thickness(24),CornerRadius=new CornerRadius(12),BorderThickness=new Thickness(1),Style=(Style)Application.Current.Resources["LumiCardStyle"]};
 /// <summary>
 /// The supplied action runs on every click; primary buttons get the accent style.
 /// </summary>
 public static Button Button(string text,Action action,bool primary=false){var b=new Button{Content=text,Padding=new Thickness(18,10,18,10),MinHeight=40};if(primary)b.Style=(Style)Application.Current.Resources["AccentButtonStyle"];b.Click+=(_,_)=>action();return b;}
 public static Grid Columns(FrameworkElement first,FrameworkElement second,double secondWidth=300)
 {
  var grid=new Grid{ColumnSpacing=20};
  // The wide two-column layout is the starting state, applied before any size is known.
  grid.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});grid.ColumnDefinitions.Add(new(){Width=new GridLength(secondWidth)});grid.Children.Add(first);grid.Children.Add(second);Grid.SetColumn(second,1);
  // Null means no layout has been chosen yet, so the first SizeChanged always rebuilds the
  // definitions.
  bool? stacked=null;
  grid.SizeChanged+=(_,e)=>
  {
   // With the default width of 300, any width under 740 stacks the panes. Returning early when the
   // mode is unchanged avoids rebuilding the grid on every resize.
   var mobile=e.NewSize.Width<secondWidth+440;if(stacked==mobile)return;stacked=mobile;grid.ColumnDefinitions.Clear();grid.RowDefinitions.Clear();grid.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});
   // When stacked, the second pane moves below the first, into column 0 and row 1.
   if(mobile){grid.RowDefinitions.Add(new(){Height=GridLength.Auto});grid.RowDefinitions.Add(new(){Height=GridLength.Auto});Grid.SetColumn(second,0);Grid.SetRow(second,1);grid.RowSpacing=20;}
   else{grid.ColumnDefinitions.Add(new(){Width=new GridLength(secondWidth)});Grid.SetColumn(second,1);Grid.SetRow(second,0);}
  };
  return grid;
 }
 public static ScrollViewer Scroll(UIElement content)=>new(){Content=content,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Padding=new Thickness(28,20,28,24)};
 /// <summary>
 /// The items are copied into a list, so later changes to the source sequence do not reach the
 /// ComboBox.
 /// </summary>
 public static ComboBox Choice(string label,IEnumerable<string> items,string value)=>new(){Header=label,ItemsSource=items.ToList(),SelectedItem=value,HorizontalAlignment=HorizontalAlignment.Stretch,MinWidth=180};
}

// Stand-in for the Silverlight 5 plug-in that hosts the sample: it creates FluentGrid.Sample.App,
// raises Startup, runs the work queued on the dispatcher and prints what RootVisual shows as
// text (captions as lines; each grid of cells as one line per visible row, cells separated by
// " | ", a cell in the "Invalid" state marked with its TooltipText), then raises Exit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

var app = new FluentGrid.Sample.App();
app.RaiseStartup();
Dispatcher.RunPending();
Print(app.RootVisual);
app.RaiseExit();
Dispatcher.RunPending();
return 0;

static void Print(DependencyObject node)
{
    if (node is UIElement { Visibility: Visibility.Collapsed }) return;
    if (TextOf(node) is string caption) { Console.WriteLine(caption); return; }
    var children = Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(node)).Select(i => VisualTreeHelper.GetChild(node, i)).ToList();
    var cells = node is Grid ? children.Where(c => TextOf(c) != null && !(c is UIElement { Visibility: Visibility.Collapsed })).ToList() : new List<DependencyObject>();
    if (cells.Count > 0) PrintRows((Grid)node, cells);
    foreach (var child in children.Except(cells)) Print(child);
}

static void PrintRows(Grid grid, List<DependencyObject> cells)
{
    int Row(DependencyObject c) => (int)c.GetValue(Grid.RowProperty);
    int Column(DependencyObject c) => (int)c.GetValue(Grid.ColumnProperty);
    var rows = Math.Max(grid.RowDefinitions.Count, cells.Max(c => Row(c) + 1));
    var columns = Math.Max(grid.ColumnDefinitions.Count, cells.Max(c => Column(c) + (int)c.GetValue(Grid.ColumnSpanProperty)));
    for (var row = 0; row < rows; row++)
    {
        var height = row < grid.RowDefinitions.Count ? grid.RowDefinitions[row].Height : new GridLength();
        var inRow = cells.Where(c => Row(c) == row).ToList();
        if (inRow.Count == 0 || (height.GridUnitType == GridUnitType.Pixel && height.Value == 0)) continue;
        var parts = new List<string>();
        for (var column = 0; column < columns;)
        {
            var cell = inRow.LastOrDefault(c => Column(c) == column); // the last added is drawn on top
            parts.Add(cell == null ? "" : Display(cell));
            column += cell == null ? 1 : Math.Max(1, (int)cell.GetValue(Grid.ColumnSpanProperty));
        }
        Console.WriteLine(string.Join(" | ", parts));
    }
}

static string Display(DependencyObject cell)
{
    if (!(cell is Control control) || VisualStateManager.GetCurrentState(control) != "Invalid") return TextOf(cell);
    return $"{TextOf(cell)} [Invalid: {cell.GetType().GetProperty("TooltipText")?.GetValue(cell)}]";
}

static string TextOf(DependencyObject element)
{
    var text = element.GetType().GetProperties().FirstOrDefault(p => p.Name == "Text" && p.PropertyType == typeof(string));
    return text == null ? null : (string)text.GetValue(element) ?? "";
}

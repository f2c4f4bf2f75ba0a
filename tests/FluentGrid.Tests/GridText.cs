using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FluentGrid;

namespace FluentGrid.Tests
{
    /// <summary>
    /// Reads a FluentDataGrid the way a user sees it: its caption grid (first row) and its body grid
    /// (second row), each as rows of cell texts in column order.
    /// </summary>
    static class GridText
    {
        public static FluentDataGrid Show(FluentGridSource source)
        {
            return new FluentDataGrid { Source = source };
        }

        public static Grid Header(FluentDataGrid grid)
        {
            return grid.Children.OfType<Grid>().Single(x => (int)x.GetValue(Grid.RowProperty) == 0);
        }

        public static Grid Body(FluentDataGrid grid)
        {
            return grid.Children.OfType<Grid>().Single(x => (int)x.GetValue(Grid.RowProperty) == 1);
        }

        /// <summary>The control drawn at a row and column (the last added is on top), or null.</summary>
        public static Control Cell(Grid grid, int row, int column)
        {
            return grid.Children.OfType<Control>().LastOrDefault(
                c => (int)c.GetValue(Grid.RowProperty) == row && (int)c.GetValue(Grid.ColumnProperty) == column);
        }

        public static string Text(Control cell)
        {
            return cell == null ? null : (string)cell.GetType().GetProperty("Text").GetValue(cell);
        }

        /// <summary>A row's cell texts in column order: a spanning cell once, null for a column with no cell.</summary>
        public static string[] Row(Grid grid, int row)
        {
            var texts = new List<string>();
            for (int column = 0; column < grid.ColumnDefinitions.Count;)
            {
                Control cell = Cell(grid, row, column);
                texts.Add(Text(cell));
                column += cell == null ? 1 : (int)cell.GetValue(Grid.ColumnSpanProperty);
            }
            return texts.ToArray();
        }

        /// <summary>The rows a user sees: those with cells, leaving out rows of height 0.</summary>
        public static List<string[]> Rows(Grid grid)
        {
            int last = grid.Children.Select(x => (int)x.GetValue(Grid.RowProperty)).DefaultIfEmpty(-1).Max();
            return Enumerable.Range(0, last + 1)
                .Where(r => r >= grid.RowDefinitions.Count || !IsHidden(grid.RowDefinitions[r].Height))
                .Select(r => Row(grid, r)).Where(r => r.Any(t => t != null)).ToList();
        }

        public static bool IsHidden(GridLength height)
        {
            return height.GridUnitType == GridUnitType.Pixel && height.Value == 0;
        }

        /// <summary>The first column of each visible body row.</summary>
        public static List<string> Names(FluentDataGrid grid)
        {
            return Rows(Body(grid)).Select(r => r[0]).ToList();
        }
    }
}

/*
 * Builds FluentDataGrid instances from the formatting, dynamic and example samples and from small
 * hand-made sources, then reads back cell texts and foreground colours through GridText. Some
 * tests change a row or an element after the grid is built, to check that the shown text and
 * colour follow the change. Others check that element columns are added per header and that a row
 * repeating a header is refused with an InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using FluentGrid.Interfaces;
using FluentGrid.Sample.Functionality;
using FluentGrid.Sample.Rows;
using Xunit;

namespace FluentGrid.Tests
{
    public class FormattingTests
    {
        /// <summary>
        /// Expected foregrounds are compared by value, so the alpha channel must match as well.
        /// </summary>
        static readonly Color Red = Color.FromArgb(255, 255, 60, 60), Black = Color.FromArgb(255, 0, 0, 0);

        /// <summary>
        /// Reads the foreground of the topmost control at a body cell. It expects a
        /// SolidColorBrush; the cast throws otherwise, and a missing cell throws a null reference.
        /// </summary>
        static Color Foreground(FluentDataGrid grid, int row, int column)
        {
            return ((SolidColorBrush)GridText.Cell(GridText.Body(grid), row, column).Foreground).Color;
        }

        /// <summary>The text in the body row holding <paramref name="key"/>, under the given caption.</summary>
        static string Under(FluentDataGrid grid, string key, string caption)
        {
            // The column is looked up in the last header row, which holds one caption per column.
            // The index lines up with the body texts only when neither row has a spanning cell,
            // because GridText.Row reports a spanning cell once.
            int column = Array.IndexOf(GridText.Rows(GridText.Header(grid)).Last(), caption);
            // Single fails the test if no body row, or more than one, has a cell equal to key.
            return GridText.Rows(GridText.Body(grid)).Single(r => r.Contains(key))[column];
        }

        [Fact]
        public void FormattingSampleShowsCurrencyAndColours()
        {
            var grid = new FluentDataGrid { Source = new FormattingViewModel().FormattingSampleSource };

            // Currency formatting: 37500 shows as $37,500.00.
            Assert.Equal(new[] { "John Smith", "$37,500.00", "$43,000.00" }, GridText.Rows(GridText.Body(grid))[0]);
            Assert.Equal(Color.FromArgb(255, 100, 0, 20), Foreground(grid, 0, 0));
            Assert.Equal(Black, Foreground(grid, 0, 1)); // Min's formatter returns a plain string
            Assert.Equal(Black, Foreground(grid, 0, 2)); // 43000
            // Row 3, column 2 is red, while row 0's 43000 in the same column stays black, so the
            // colour depends on the value.
            Assert.Equal(Red, Foreground(grid, 3, 2));   // Irene Castell, 123000
        }

        [Fact]
        public void AFormattedCellFollowsItsRow()
        {
            var source = new FormattingViewModel().FormattingSampleSource;
            var grid = new FluentDataGrid { Source = source };
            var row = (SimpleRow)source.Items[0];

            // The row is changed after the grid is built, and the asserts read that same grid. The
            // new text and the red foreground must therefore come from the row's change, not from
            // a rebuild.
            row.Min = 20000;
            row.Max = 100000;

            Assert.Equal(new[] { "John Smith", "$20,000.00", "$100,000.00" }, GridText.Rows(GridText.Body(grid))[0]);
            Assert.Equal(Red, Foreground(grid, 0, 2));
        }

        [Fact]
        public void DynamicSampleAddsAColumnPerElementHeader()
        {
            var grid = new FluentDataGrid { Source = new DynamicViewModel().DynamicSampleSource };

            // There is a single header row, since these columns have no group. The element headers
            // after Header 3 come as 5, 8, 7, not in numeric order.
            Assert.Equal(new[] { new[] { "Name", "Minimum", "Maximum", "Header 1", "Header 2", "Header 3", "Header 5", "Header 8", "Header 7" } },
                GridText.Rows(GridText.Header(grid)));
            Assert.Equal("Value 3", Under(grid, "Colin Barrow", "Header 5"));
            // Brad Pitt has no element for Header 2, so that column has no cell and GridText
            // yields null.
            Assert.Null(Under(grid, "Brad Pitt", "Header 2"));
        }

        [Fact]
        public void ExampleSampleShowsOnlyTheMarksARowHasAndFollowsTheirValues()
        {
            var source = new ExampleViewModel().DynamicExampleSource;
            var grid = new FluentDataGrid { Source = source };

            Assert.Equal("4", Under(grid, "Alex", "C#"));
            Assert.Null(Under(grid, "Alex", "Java"));
            Assert.Null(Under(grid, "Alex", "HTML & CSS"));

            ((MarkDynamicElement)((ExampleRow)source.Items[1]).Marks[0]).Value = 2;
            // Marks[0] of the second item is Alex's C# mark. Setting its Value to 2 must rewrite
            // the shown cell from 4 to 2.
            Assert.Equal("2", Under(grid, "Alex", "C#"));
        }

        /// <summary>
        /// An element with plain auto-properties that never raises change notification.
        /// </summary>
        public class PlainElement : IDynamicElement
        {
            public DynamicHeader Header { get; set; }
            public object Value { get; set; }
        }

        /// <summary>
        /// Derives from PropertyChangedBase, yet its auto-properties raise nothing, so the grid
        /// gets no notification from this row either.
        /// </summary>
        public class BagRow : FluentGrid.Core.PropertyChangedBase
        {
            public string Name { get; set; }
            public List<IDynamicElement> Bag { get; set; }
        }

        [Fact]
        public void AFormattedElementColumnNeedsNoChangeNotificationFromItsElements()
        {
            var weight = new DynamicHeader { Name = "Weight" };
            var rows = new List<BagRow> { new BagRow { Name = "A", Bag = new List<IDynamicElement> { new PlainElement { Header = weight, Value = 3 } } } };

            // The formatter receives the row and the element's value; for Value 3 it gives "3 kg".
            var grid = new FluentDataGrid { Source = new FluentGridSource(typeof(BagRow), rows).AddFormatter(weight, (r, v) => v + " kg") };

            Assert.Equal(new[] { "A", "3 kg" }, GridText.Rows(GridText.Body(grid))[0]);
        }

        [Fact]
        public void ARowRepeatingAnElementHeaderIsRefused()
        {
            var group = new DynamicHeader { Name = "Marks" };
            var marks = new List<IDynamicElement>
            {
                new MarkDynamicElement(new DynamicHeader { Name = "C#", HeaderGroup = group }, 5),
                new MarkDynamicElement(new DynamicHeader { Name = "C#", HeaderGroup = group }, 3),
            };
            // The two C# headers are separate objects with the same name in the same group. The
            // lambda below expects building the grid to throw.
            var source = FluentGridSource.CreateFrom(new FluentGridSource(typeof(ExampleRow)).SetOptions(false, 50),
                new List<ExampleRow> { new ExampleRow(1, "John", marks) });

            var error = Assert.Throws<InvalidOperationException>(() => new FluentDataGrid { Source = source });
            Assert.Equal("Duplicate header founded", error.Message);
        }
    }
}

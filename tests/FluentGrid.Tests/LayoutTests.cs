/*
 * Checks how columns and header rows are laid out. This covers captions with group rows above
 * them, grouped columns moved together ahead of ungrouped ones, row order set by SetOrder, and a
 * second Source fully replacing what the first one built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluentGrid.Attributes;
using System.Windows.Controls;
using FluentGrid.Sample.Core;
using FluentGrid.Sample.Functionality;
using FluentGrid.Sample.Rows;
using Xunit;

namespace FluentGrid.Tests
{
    public class LayoutTests
    {
        /// <summary>
        /// Sample rows ordered by the column whose caption matches order's Name.
        /// </summary>
        static FluentGridSource Simple(DynamicHeader order)
        {
            var source = new FluentGridSource(typeof(SimpleRow)).SetOptions(false, 50).SetOrder(order);
            return FluentGridSource.CreateFrom(source, Repository.GetSimpleRows());
        }

        [Fact]
        public void BasicSampleShowsCaptionsSalaryGroupAndRowsInRepositoryOrder()
        {
            var grid = new FluentDataGrid { Source = new BasicViewModel().SimpleSampleSource };

            // The group row shows null above Employee name, then Salary once, spanning Min and
            // Max.
            Assert.Equal(new[] { new[] { null, "Salary" }, new[] { "Employee name", "Min", "Max" } }, GridText.Rows(GridText.Header(grid)));
            Assert.Equal(Repository.GetSimpleRows().Select(r => r.Name), GridText.Names(grid));
            Assert.Equal(new[] { "John Smith", "37500", "43000" }, GridText.Rows(GridText.Body(grid))[0]);
        }

        [Fact]
        public void ExampleSampleShowsMarksGroupOverTheSubjects()
        {
            var grid = new FluentDataGrid { Source = new ExampleViewModel().DynamicExampleSource };

            Assert.Equal(new[] { new[] { null, null, "Marks" }, new[] { "Id", "Name", "C#", "Java", "HTML & CSS" } },
                GridText.Rows(GridText.Header(grid)));
        }

        public class BonusGroup : DynamicHeader
        {
            public BonusGroup() { Name = "Bonus"; }
        }

        public class SplitGroupsRow
        {
            /// <summary>
            /// OverallSalaryHeaderGroup shows as Salary in the header rows asserted below.
            /// </summary>
            [DynamicHeader("Min", false, typeof(OverallSalaryHeaderGroup))] public double Min { get; set; }
            [DynamicHeader("Max", false, typeof(OverallSalaryHeaderGroup))] public double Max { get; set; }
            public string X { get; set; }
            public string Y { get; set; }
            /// <summary>
            /// Low and High are declared after the ungrouped X and Y.
            /// </summary>
            [DynamicHeader("Low", false, typeof(BonusGroup))] public double Low { get; set; }
            [DynamicHeader("High", false, typeof(BonusGroup))] public double High { get; set; }
        }

        [Fact]
        public void ColumnsOfOneGroupAreMovedTogether()
        {
            var rows = new List<SplitGroupsRow> { new SplitGroupsRow { Min = 1, Max = 2, X = "x", Y = "y", Low = 3, High = 4 } };
            var grid = new FluentDataGrid { Source = new FluentGridSource(typeof(SplitGroupsRow), rows) };

            // Both groups come first, in declaration order, each spanning its two columns. X and Y
            // follow with no group caption, and the body row below uses the same column order.
            Assert.Equal(new[] { new[] { "Salary", "Bonus", null, null }, new[] { "Min", "Max", "Low", "High", "X", "Y" } },
                GridText.Rows(GridText.Header(grid)));
            Assert.Equal(new[] { "1", "2", "3", "4", "x", "y" }, GridText.Rows(GridText.Body(grid))[0]);
        }

        [Fact]
        public void OrderSortsRowsByItsColumnAndAHeaderNamingNoColumnIsRefused()
        {
            var grid = new FluentDataGrid { Source = Simple(new DynamicHeader { Name = "Employee name" }) };

            // Ordinal comparison, so uppercase and lowercase sort by code point.
            Assert.Equal(Repository.GetSimpleRows().Select(r => r.Name).OrderBy(n => n, StringComparer.Ordinal), GridText.Names(grid));
            // A caption that names no column must throw.
            Assert.Throws<InvalidOperationException>(() => new FluentDataGrid { Source = Simple(new DynamicHeader { Name = "Nobody" }) });
        }

        [Fact]
        public void ASecondSourceReplacesWhatTheFirstBuilt()
        {
            var grid = new FluentDataGrid { Source = new BasicViewModel().SimpleSampleSource };
            // Replaces Source on the same grid.
            grid.Source = new ExampleViewModel().DynamicExampleSource;

            // Every control text in both inner grids is collected, so the last assert can check
            // that nothing of the basic sample survives.
            var texts = grid.Children.OfType<Grid>().SelectMany(g => g.Children.OfType<Control>()).Select(GridText.Text).ToList();
            Assert.Equal(new[] { new[] { null, null, "Marks" }, new[] { "Id", "Name", "C#", "Java", "HTML & CSS" } },
                GridText.Rows(GridText.Header(grid)));
            Assert.Equal(new[] { "1", "2", "3" }, GridText.Names(grid));
            Assert.DoesNotContain(texts, t => t == "Employee name" || t == "Salary" || t == "John Smith" || t == "43000");
        }
    }
}

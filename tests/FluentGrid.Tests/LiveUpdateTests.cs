/*
 * Builds grids over ObservableCollection lists and changes the lists afterwards to check that the
 * grid follows. Added rows go before the summary rows or into sort order, and removed or replaced
 * rows update totals and selection. Tree edits move toggles and subtrees, while Clear and a new
 * Source change what is followed. xUnit creates a new instance per test, so the two fields give
 * each test fresh copies of the repository rows.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using FluentGrid.Controls;
using FluentGrid.Sample.Core;
using FluentGrid.Sample.Functionality;
using FluentGrid.Sample.Rows;
using Xunit;

namespace FluentGrid.Tests
{
    public class LiveUpdateTests
    {
        /// <summary>
        /// Nine simple rows, filling body rows 0 to 8, with Total and Average after them.
        /// </summary>
        private readonly ObservableCollection<SimpleRow> _rows = new ObservableCollection<SimpleRow>(Repository.GetSimpleRows());
        private readonly ObservableCollection<HierarchyRow> _tree = new ObservableCollection<HierarchyRow>(Repository.GetHierarchyRows());

        /// <summary>
        /// The summaries sample set up over _rows, so changes to _rows reach the grid.
        /// </summary>
        private FluentDataGrid ShowSummaries()
        {
            return GridText.Show(FluentGridSource.CreateFrom(new SummariesViewModel().SummariesSampleSource, _rows));
        }

        private FluentDataGrid ShowTree()
        {
            return GridText.Show(FluentGridSource.CreateFrom(new HierarchyViewModel().HierarchySampleSource, _tree));
        }

        [Fact]
        public void AddedRowGoesAfterTheDataAboveTheSummaries()
        {
            var body = GridText.Body(ShowSummaries());

            _rows.Add(new SimpleRow(Guid.NewGuid(), "Zoe Quill", 1000, 2000));

            // The original totals 666,500 and 1,315,240 each grow by the new row, to 667,500 and
            // 1,317,240. Average shows their mean in one spanning cell: (667500 + 1317240) / 2 =
            // 992,370.
            Assert.Equal(new[] { "Zoe Quill", "$1,000.00", "$2,000.00" }, GridText.Row(body, 9));
            Assert.Equal(new[] { "Total", "$667,500.00", "$1,317,240.00" }, GridText.Row(body, 10));
            Assert.Equal(new[] { "Average", "$992,370.00" }, GridText.Row(body, 11));
        }

        [Fact]
        public void AddedRowTakesItsPlaceInTheOrder()
        {
            var grid = GridText.Show(new FluentGridSource(typeof(SimpleRow), _rows).SetOrder(new DynamicHeader { Name = "Employee name" }));

            _rows.Add(new SimpleRow(Guid.NewGuid(), "Bea Long", 1000, 2000));

            var names = GridText.Names(grid);
            Assert.Equal(names.OrderBy(x => x, StringComparer.Ordinal), names);
            Assert.Equal(10, names.Count);
        }

        [Fact]
        public void RemovedRowGoesWithItsValuesAndTheSelection()
        {
            var grid = ShowSummaries();
            var body = GridText.Body(grid);
            // Dana, at index 1, is selected; after index 0 is removed the selection is expected to
            // be null, even though Dana remains.
            grid.SelectedItem = _rows[1];

            _rows.RemoveAt(0);

            Assert.Equal(new[] { "Dana Whitlow", "$16,500.00", "$26,000.00" }, GridText.Row(body, 0));
            // Removing John Smith (37,500 / 43,000) lowers the totals to 629,000 and 1,272,240,
            // and Total moves up to row 8.
            Assert.Equal(new[] { "Total", "$629,000.00", "$1,272,240.00" }, GridText.Row(body, 8));
            Assert.Null(grid.SelectedItem);

            _rows.Add(new SimpleRow(Guid.NewGuid(), "Zoe Quill", 1000, 2000));
            // The new row takes row 8, where Total was.
            Assert.Equal(new[] { "Zoe Quill", "$1,000.00", "$2,000.00" }, GridText.Row(body, 8));
        }

        [Fact]
        public void RemovedTreeRowTakesItsDescendants()
        {
            var grid = ShowTree();

            // Removing Irene Castell (4) also removes her subtree. The list ends with Total and
            // the summary row whose first column is empty.
            _tree.Remove(_tree.Single(x => x.Id == 4));

            Assert.Equal(new[] { "John Smith", "Dana Whitlow", "Colin Barrow", "Owen Hartley", "Brad Pitt", "Angelina Jolie", "Total", null },
                GridText.Names(grid));

            _tree.Remove(_tree.Single(x => x.Id == 7));
            Assert.DoesNotContain("Brad Pitt", GridText.Names(grid));
        }

        [Fact]
        public void ReplacedRowIsRewrittenInPlaceAndSelected()
        {
            var grid = ShowSummaries();
            var body = GridText.Body(grid);
            var zoe = new SimpleRow(Guid.NewGuid(), "Zoe Quill", 17500, 63000);

            // The totals rise on Max only, from 1,315,240 to 1,325,240. The replaced row therefore
            // had the same Min and 10,000 less Max.
            _rows[2] = zoe;

            Assert.Equal(new[] { "Zoe Quill", "$17,500.00", "$63,000.00" }, GridText.Row(body, 2));
            Assert.Equal(new[] { "Total", "$666,500.00", "$1,325,240.00" }, GridText.Row(body, 9));
            // The replacement becomes the selected item, although nothing was selected beforehand.
            Assert.Same(zoe, grid.SelectedItem);
        }

        [Fact]
        public void TotalsFollowTheRowsTheGridShows()
        {
            var source = FluentGridSource.CreateFrom(new SummariesViewModel().SummariesSampleSource, _rows);
            var body = GridText.Body(GridText.Show(source));
            _rows.RemoveAt(0);
            // source.Items reflects the RemoveAt above, so Items[0] is now Dana (16,500 / 26,000).
            // Min goes 666,500 - 37,500 - 16,500 + 1,000 = 613,500, and Max goes 1,315,240 -
            // 43,000 - 26,000 + 2,000 = 1,248,240.
            source.Items[0] = new SimpleRow(Guid.NewGuid(), "Zoe Quill", 1000, 2000);
            Assert.Equal(new[] { "Total", "$613,500.00", "$1,248,240.00" }, GridText.Row(body, 8));

            // A fresh sorted source for each of the next two cases; here SetOrder is applied after
            // CreateFrom.
            Func<FluentGridSource> ordered = () => FluentGridSource.CreateFrom(new SummariesViewModel().SummariesSampleSource,
                new ObservableCollection<SimpleRow>(Repository.GetSimpleRows())).SetOrder(new DynamicHeader { Name = "Employee name" });
            source = ordered();
            body = GridText.Body(GridText.Show(source));
            // Adding through source.Items on a sorted grid still raises the totals by the new row
            // and puts Total at row 10.
            source.Items.Add(new SimpleRow(Guid.NewGuid(), "Bea Long", 1000, 2000));
            Assert.Equal(new[] { "Total", "$667,500.00", "$1,317,240.00" }, GridText.Row(body, 10));

            source = ordered();
            body = GridText.Body(GridText.Show(source));
            // Items[0] is still John Smith in list order, though the grid shows rows by name. The
            // totals drop by 36,500 and 41,000, to 630,000 and 1,274,240.
            source.Items[0] = new SimpleRow(Guid.NewGuid(), "John Smith", 1000, 2000);
            Assert.Equal(new[] { "Total", "$630,000.00", "$1,274,240.00" }, GridText.Row(body, 9));
        }

        [Fact]
        public void ChildAddedUnderALeafMakesItAParent()
        {
            var grid = ShowTree();
            var body = GridText.Body(grid);

            // Nora Finch, at row 7, was a leaf, and her new child goes right after her at row 8.
            _tree.Add(new HierarchyRow(19, 9, "Kai Moss", 20000, 30000)); // under Nora Finch (9), row 7

            Assert.Equal("Kai Moss", GridText.Names(grid)[8]);
            Assert.Equal("Victor Lane", GridText.Names(grid)[6]);
            // Nora now has a child, so her first cell becomes the toggle control.
            Assert.IsType<HieararchyTextBlock>(GridText.Cell(body, 7, 0));
            Assert.Equal(100, ((BorderedTextBlock)GridText.Cell(body, 8, 0)).Mar.Left);
        }

        [Fact]
        public void ReplacedTreeRowHasAToggleOnlyWhenItHasChildren()
        {
            var body = GridText.Body(ShowTree());

            // The replacements keep their ids, so row 0 keeps its toggle and row 3 stays a leaf.
            _tree[0] = new HierarchyRow(1, "Jon Smith", 37500, 43000);    // the root, row 0
            _tree[5] = new HierarchyRow(6, 3, "Owen Hart", 14500, 25000); // a leaf, row 3

            Assert.IsType<HieararchyTextBlock>(GridText.Cell(body, 0, 0));
            Assert.IsType<BorderedTextBlock>(GridText.Cell(body, 3, 0));
        }

        [Fact]
        public void ChildAddedToASortedTreeFollowsItsParentsToggle()
        {
            // Sorted by Name, John Smith (10) is at row 7, and he is collapsed before the two
            // children are added.
            var grid = GridText.Show(FluentGridSource.CreateFrom(new HierarchyViewModel().HierarchySampleSource, _tree)
                .SetOrder(new DynamicHeader { Name = "Name" }));
            ((HieararchyTextBlock)GridText.Cell(GridText.Body(grid), 7, 0)).IsExpanded = false; // John Smith (10)

            _tree.Add(new HierarchyRow(19, 4, "Aaron Bell", 20000, 30000)); // under Irene Castell (4), row 6
            _tree.Add(new HierarchyRow(20, 5, "Angel Ray", 20000, 30000));  // under the leaf Angelina Jolie (5)

            // Both new children appear, including the one under Angelina Jolie, who was a leaf.
            // The list holds only visible rows, with John Smith (10) still collapsed.
            Assert.Equal(new[] { "John Smith", "Dana Whitlow", "Aaron Bell", "Angel Ray", "Angelina Jolie", "Colin Barrow", "Brad Pitt",
                "Owen Hartley", "Irene Castell", "John Smith", "Nora Finch", "Victor Lane", "Total", null }, GridText.Names(grid));
        }

        [Fact]
        public void ClearEmptiesTheGridWhichGoesOnFollowingTheList()
        {
            var grid = ShowSummaries();
            grid.SelectedItem = _rows[1];

            // Clear leaves only the summary rows, with Total at row 0 showing $0.00 sums, and
            // drops the selection.
            _rows.Clear();
            Assert.Equal(new[] { "Total", "$0.00", "$0.00" }, GridText.Row(GridText.Body(grid), 0));
            Assert.Null(grid.SelectedItem);

            _rows.Add(new SimpleRow(Guid.NewGuid(), "Zoe Quill", 1000, 2000));
            // The grid keeps following the same list after Clear.
            Assert.Equal(new[] { "Zoe Quill", "Total", "Average" }, GridText.Names(grid));
        }

        [Fact]
        public void AGridFollowsOnlyTheListOfItsCurrentSource()
        {
            var other = new ObservableCollection<SimpleRow>(Repository.GetSimpleRows());
            var grid = ShowSummaries();
            // Two successive sources over the same list. Zoe Quill must appear once, and Old List,
            // added to the first list, must not appear at all.
            grid.Source = FluentGridSource.CreateFrom(new SummariesViewModel().SummariesSampleSource, other);
            grid.Source = FluentGridSource.CreateFrom(new SummariesViewModel().SummariesSampleSource, other);

            _rows.Add(new SimpleRow(Guid.NewGuid(), "Old List", 1000, 2000));
            other.Add(new SimpleRow(Guid.NewGuid(), "Zoe Quill", 1000, 2000));

            Assert.Equal(Repository.GetSimpleRows().Select(r => r.Name).Concat(new[] { "Zoe Quill", "Total", "Average" }), GridText.Names(grid));
        }

        [Fact]
        public void ASourceWithoutSummariesShowsAndFollowsItsRows()
        {
            // With Summaries null, the body has only data rows, so Names lists nothing after Zoe
            // Quill.
            var grid = GridText.Show(new FluentGridSource(typeof(SimpleRow), _rows) { Summaries = null });

            _rows.Add(new SimpleRow(Guid.NewGuid(), "Zoe Quill", 1000, 2000));

            Assert.Equal(Repository.GetSimpleRows().Select(r => r.Name).Concat(new[] { "Zoe Quill" }), GridText.Names(grid));
            var example = new ExampleViewModel().DynamicExampleSource;
            // Summaries is cleared on a sample source after it was built but before it is shown.
            example.Summaries = null;
            Assert.Equal(new[] { "1", "2", "3" }, GridText.Names(GridText.Show(example)));
        }
    }
}

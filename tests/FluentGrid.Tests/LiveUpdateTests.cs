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
        private readonly ObservableCollection<SimpleRow> _rows = new ObservableCollection<SimpleRow>(Repository.GetSimpleRows());
        private readonly ObservableCollection<HierarchyRow> _tree = new ObservableCollection<HierarchyRow>(Repository.GetHierarchyRows());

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
            grid.SelectedItem = _rows[1];

            _rows.RemoveAt(0);

            Assert.Equal(new[] { "Dana Whitlow", "$16,500.00", "$26,000.00" }, GridText.Row(body, 0));
            Assert.Equal(new[] { "Total", "$629,000.00", "$1,272,240.00" }, GridText.Row(body, 8));
            Assert.Null(grid.SelectedItem);
        }

        [Fact]
        public void RemovedTreeRowTakesItsDescendants()
        {
            var grid = ShowTree();

            _tree.Remove(_tree.Single(x => x.Id == 4));

            Assert.Equal(new[] { "John Smith", "Dana Whitlow", "Colin Barrow", "Owen Hartley", "Brad Pitt", "Angelina Jolie", "Total", null },
                GridText.Names(grid));
        }

        [Fact]
        public void ReplacedRowIsRewrittenInPlaceAndSelected()
        {
            var grid = ShowSummaries();
            var body = GridText.Body(grid);
            var zoe = new SimpleRow(Guid.NewGuid(), "Zoe Quill", 17500, 63000);

            _rows[2] = zoe;

            Assert.Equal(new[] { "Zoe Quill", "$17,500.00", "$63,000.00" }, GridText.Row(body, 2));
            Assert.Equal(new[] { "Total", "$666,500.00", "$1,325,240.00" }, GridText.Row(body, 9));
            Assert.Same(zoe, grid.SelectedItem);
        }

        [Fact]
        public void TotalsFollowTheRowsTheGridShows()
        {
            var source = FluentGridSource.CreateFrom(new SummariesViewModel().SummariesSampleSource, _rows);
            var body = GridText.Body(GridText.Show(source));
            _rows.RemoveAt(0);
            source.Items[0] = new SimpleRow(Guid.NewGuid(), "Zoe Quill", 1000, 2000);
            Assert.Equal(new[] { "Total", "$613,500.00", "$1,248,240.00" }, GridText.Row(body, 8));

            Func<FluentGridSource> ordered = () => FluentGridSource.CreateFrom(new SummariesViewModel().SummariesSampleSource,
                new ObservableCollection<SimpleRow>(Repository.GetSimpleRows())).SetOrder(new DynamicHeader { Name = "Employee name" });
            source = ordered();
            body = GridText.Body(GridText.Show(source));
            source.Items.Add(new SimpleRow(Guid.NewGuid(), "Bea Long", 1000, 2000));
            Assert.Equal(new[] { "Total", "$667,500.00", "$1,317,240.00" }, GridText.Row(body, 10));

            source = ordered();
            body = GridText.Body(GridText.Show(source));
            source.Items[0] = new SimpleRow(Guid.NewGuid(), "John Smith", 1000, 2000);
            Assert.Equal(new[] { "Total", "$630,000.00", "$1,274,240.00" }, GridText.Row(body, 9));
        }

        [Fact]
        public void ChildAddedUnderALeafMakesItAParent()
        {
            var grid = ShowTree();
            var body = GridText.Body(grid);

            _tree.Add(new HierarchyRow(19, 9, "Kai Moss", 20000, 30000)); // under Nora Finch (9), row 7

            Assert.Equal("Kai Moss", GridText.Names(grid)[8]);
            Assert.Equal("Victor Lane", GridText.Names(grid)[6]);
            Assert.IsType<HieararchyTextBlock>(GridText.Cell(body, 7, 0));
            Assert.Equal(100, ((BorderedTextBlock)GridText.Cell(body, 8, 0)).Mar.Left);
        }

        [Fact]
        public void ResetIsRefused()
        {
            ShowSummaries();

            Assert.Throws<NotSupportedException>(() => _rows.Clear());
        }
    }
}

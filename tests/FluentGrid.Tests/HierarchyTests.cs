/*
 * Checks the hierarchy sample and small hand-made trees. Rows are laid out depth-first, with
 * indents and expand toggles, and collapsing hides subtrees through zero-height row definitions.
 * Summaries and cell validators still apply to the tree, and sources whose parent and id setup
 * cannot form a tree are refused when shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FluentGrid.Controls;
using FluentGrid.Sample.Core;
using FluentGrid.Sample.Functionality;
using FluentGrid.Sample.Rows;
using Xunit;

namespace FluentGrid.Tests
{
    public class HierarchyTests
    {
        /// <summary>
        /// Repository ids in the order the body should list them. They are not ascending, because
        /// each subtree is listed before its parent's next child.
        /// </summary>
        private static readonly int[] TreeOrder = { 1, 2, 3, 6, 7, 4, 8, 9, 10, 11, 12, 15, 16, 13, 17, 14, 18, 5 };

        private static List<string> VisibleNames(FluentDataGrid grid)
        {
            // Drops the last two visible rows: the Total row and the spanning summary row below
            // it.
            return GridText.Names(grid).Take(GridText.Rows(GridText.Body(grid)).Count - 2).ToList();
        }

        [Fact]
        public void RowsFollowTheTreeDepthFirst()
        {
            var rows = Repository.GetHierarchyRows();
            var grid = GridText.Show(new HierarchyViewModel().HierarchySampleSource);

            Assert.Equal(TreeOrder.Select(id => rows.Single(r => r.Id == id).Name), VisibleNames(grid));
        }

        [Fact]
        public void ParentsGetExpandedTogglesAndEveryNameIsIndentedByLevel()
        {
            var body = GridText.Body(GridText.Show(new HierarchyViewModel().HierarchySampleSource));

            // Dana's row has children, so its first cell is the toggle control, expanded by
            // default. A leaf such as Owen gets a plain BorderedTextBlock with a larger left
            // margin.
            var dana = Assert.IsType<HieararchyTextBlock>(GridText.Cell(body, 1, 0));
            Assert.True(dana.IsExpanded);
            Assert.Equal(20, dana.Mar.Left);
            var owen = Assert.IsType<BorderedTextBlock>(GridText.Cell(body, 3, 0));
            Assert.Equal(80, owen.Mar.Left);
        }

        [Fact]
        public void CollapsingHidesTheSubtreeAndExpandingKeepsCollapsedBranchesHidden()
        {
            var grid = GridText.Show(new HierarchyViewModel().HierarchySampleSource);
            var body = GridText.Body(grid);
            Func<int, HieararchyTextBlock> toggle = row => (HieararchyTextBlock)GridText.Cell(body, row, 0);
            // Rows 0 to 17 are the 18 tree rows. A row counts as hidden when its height is 0
            // pixels.
            Func<IEnumerable<int>> hidden = () => Enumerable.Range(0, 18).Where(r => GridText.IsHidden(body.RowDefinitions[r].Height));

            // Collapsing Irene Castell at row 5 hides the 11 rows of her subtree, rows 6 to 16.
            toggle(5).IsExpanded = false; // Irene Castell (4)
            Assert.Equal(Enumerable.Range(6, 11), hidden());

            // John Smith's own collapsed state survives. Expanding Irene shows rows 6 to 8 again,
            // but his subtree, rows 9 to 16, stays hidden.
            toggle(8).IsExpanded = false; // John Smith (10), now hidden itself
            toggle(5).IsExpanded = true;
            Assert.Equal(Enumerable.Range(9, 8), hidden());

            // IsExpanded is nullable, and null hides the subtree the same way false does.
            toggle(5).IsExpanded = null;
            Assert.Equal(Enumerable.Range(6, 11), hidden());
        }

        [Fact]
        public void SummariesAndCellValidatorsWorkOnTheTree()
        {
            var body = GridText.Body(GridText.Show(new HierarchyViewModel().HierarchySampleSource));

            // Row 18 sums Min and Max. Row 19's second cell spans both columns, so GridText
            // returns null plus one text, here their mean: (1423000 + 3426720) / 2 = 2424860.
            Assert.Equal(new[] { "Total", "1423000", "3426720" }, GridText.Row(body, 18));
            Assert.Equal(new[] { null, "$2,424,860.00" }, GridText.Row(body, 19));
            var angelina = (BorderedTextBlock)GridText.Cell(body, 15, 2);
            Assert.Equal("Invalid", VisualStateManager.GetCurrentState(angelina));
        }

        /// <summary>
        /// ParentId is a non-nullable int, so no row can leave its parent empty. The second call in
        /// BuildRefusesTreesItCannotForm expects this type to be refused.
        /// </summary>
        public class ValueParentRow
        {
            public int Id { get; set; }
            public int ParentId { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Parent is nullable; a Folder with a null Parent becomes a root.
        /// </summary>
        public class Folder
        {
            public int Id { get; set; }
            public int? Parent { get; set; }
            public string Name { get; set; }
        }

        [Fact]
        public void PropertiesNamedLikeQueryKeywordsFormTheTree()
        {
            var folders = new List<Folder> { new Folder { Id = 1, Name = "root" }, new Folder { Id = 2, Parent = 1, Name = "docs" }, new Folder { Id = 3, Name = "tmp" } };

            var grid = GridText.Show(new FluentGridSource(typeof(Folder), folders).SetHieararchy("Parent", "Id", "Name"));

            // tmp is a second root, so it follows root and root's child docs. The last column
            // holds the name.
            Assert.Equal(new[] { "root", "docs", "tmp" }, GridText.Rows(GridText.Body(grid)).Select(r => r.Last()));
        }

        [Fact]
        public void BuildRefusesTreesItCannotForm()
        {
            // No id property is named.
            Assert.Throws<InvalidOperationException>(() => GridText.Show(
                new FluentGridSource(typeof(HierarchyRow), Repository.GetHierarchyRows()).SetHieararchy("ParentId", null, "Name")));
            // The parent property here cannot hold null.
            Assert.Throws<InvalidOperationException>(() => GridText.Show(
                new FluentGridSource(typeof(ValueParentRow), new List<ValueParentRow> { new ValueParentRow { Id = 1, Name = "A" } }).SetHieararchy("ParentId", "Id", "Name")));
            // Skip(1) drops the root, id 1, leaving its children pointing at a missing parent.
            Assert.Throws<InvalidOperationException>(() => GridText.Show(
                new FluentGridSource(typeof(HierarchyRow), Repository.GetHierarchyRows().Skip(1).ToList()).SetHieararchy("ParentId", "Id", "Name")));
        }
    }
}

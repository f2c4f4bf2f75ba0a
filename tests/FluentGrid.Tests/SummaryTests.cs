/*
 * xUnit tests that build a FluentGridSource, render it through the GridText helpers and read the
 * rendered body back as text and as cells. Most tests render first, then edit row objects in place
 * and read the same body again, so they check that summaries, validators and visual states follow
 * edits without another Show. Summary validators are checked twice: once when they run only on
 * reading IsValid, and once when SetOptions asks for them at build.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using FluentGrid.Controls;
using FluentGrid.Sample.Core;
using FluentGrid.Sample.Functionality;
using FluentGrid.Sample.Rows;
using Xunit;

namespace FluentGrid.Tests
{
    public class SummaryTests
    {
        [Fact]
        public void SummaryRowsFollowTheDataRows()
        {
            var body = GridText.Body(GridText.Show(new SummariesViewModel().SummariesSampleSource));

            // The Total row sits at body index 9, right after the data rows, and holds one total
            // per summed column.
            Assert.Equal(new[] { "Total", "$666,500.00", "$1,315,240.00" }, GridText.Row(body, 9));
            // The Average is the mean of the two totals: (666,500 + 1,315,240) / 2 = 990,870.
            Assert.Equal(new[] { "Average", "$990,870.00" }, GridText.Row(body, 10));
        }

        [Fact]
        public void SummariesFollowEdits()
        {
            var source = new SummariesViewModel().SummariesSampleSource;
            var body = GridText.Body(GridText.Show(source));

            ((SimpleRow)source.Items[0]).Min += 1000;

            // Adding 1000 to one Min raises its total to 667,500 and the mean by 500, to (667,500
            // + 1,315,240) / 2 = 991,370.
            Assert.Equal(new[] { "Total", "$667,500.00", "$1,315,240.00" }, GridText.Row(body, 9));
            Assert.Equal(new[] { "Average", "$991,370.00" }, GridText.Row(body, 10));
        }

        [Fact]
        public void CellValidatorsMarkInvalidCellsAndFollowEdits()
        {
            var source = new ValidationViewModel().ValidationSampleSource;
            var body = GridText.Body(GridText.Show(source));
            // Cell (8, 2) is the Max cell of the row expected to break the $500000 limit.
            var nora = (BorderedTextBlock)GridText.Cell(body, 8, 2);
            Assert.Equal("Invalid", VisualStateManager.GetCurrentState(nora));
            Assert.Equal("Maximum cannot be heigher than $500000", nora.TooltipText);

            var row = (SimpleRow)source.Items[0];
            var min = (BorderedTextBlock)GridText.Cell(body, 0, 1);
            // The same cell object is read after each edit, so its state must flip in place: 50000
            // fails the min-versus-max check and 30000 passes it again.
            row.Min = 50000;
            Assert.Equal("Invalid", VisualStateManager.GetCurrentState(min));
            Assert.Equal("Minimum cannot be higher than maximum!", min.TooltipText);
            row.Min = 30000;
            Assert.Equal("Valid", VisualStateManager.GetCurrentState(min));
        }

        /// <summary>
        /// Built fresh on each call so every AddSummary and AddValidator gets its own collection
        /// and header objects.
        /// </summary>
        private static DynamicHeaderCollection Max()
        {
            return new DynamicHeaderCollection { new DynamicHeader { Name = "Max", HeaderGroup = new OverallSalaryHeaderGroup() } };
        }

        private static FluentGridSource MaxTotalChecked(bool validateAfterBuild)
        {
            return new FluentGridSource(typeof(SimpleRow), Repository.GetSimpleRows())
                .SetOptions(validateAfterBuild, 50)
                .AddSummary(Max(), x => x.Values.Single().Cast<double>().Sum())
                .AddValidator(Max(), total => (double)total > 1000000 ? "Too much" : null);
        }

        [Fact]
        public void SummaryValidatorsRunWhenValidityIsRead()
        {
            var source = MaxTotalChecked(false);
            var total = GridText.Cell(GridText.Body(GridText.Show(source)), 9, 2);
            // With validateAfterBuild false, the over-limit total still shows as Valid after Show.
            Assert.Equal("Valid", VisualStateManager.GetCurrentState(total));

            // Reading IsValid runs the summary validator, which both fills ValidationErrors and
            // marks the cell Invalid.
            Assert.False(source.IsValid);
            Assert.Equal(new[] { "Too much" }, source.ValidationErrors);
            Assert.Equal("Invalid", VisualStateManager.GetCurrentState(total));

            // The level-1 validator returns null, so only the level-0 error shows up.
            var twoLevels = MaxTotalChecked(false).AddSummary(1, Max(), x => "Average").AddValidator(1, Max(), x => null);
            GridText.Show(twoLevels);
            Assert.False(twoLevels.IsValid);
            Assert.Equal(new[] { "Too much" }, twoLevels.ValidationErrors);
        }

        [Fact]
        public void SummaryValidatorsRunAtBuildWhenAsked()
        {
            var total = GridText.Cell(GridText.Body(GridText.Show(MaxTotalChecked(true))), 9, 2);

            Assert.Equal("Invalid", VisualStateManager.GetCurrentState(total));
        }

        [Fact]
        public void SummaryValidatorsRunAgainAfterEdits()
        {
            var source = MaxTotalChecked(true);
            var total = GridText.Cell(GridText.Body(GridText.Show(source)), 9, 2);
            var row = (SimpleRow)source.Items[0];

            // 1,315,240 - 400,000 = 915,240, under the limit, so the total becomes Valid and the
            // error list empties.
            row.Max -= 400000;
            Assert.Equal("Valid", VisualStateManager.GetCurrentState(total));
            Assert.True(source.IsValid);
            Assert.Empty(source.ValidationErrors);

            row.Max += 400000;
            Assert.Equal("Invalid", VisualStateManager.GetCurrentState(total));
            Assert.Equal(new[] { "Too much" }, source.ValidationErrors);
        }

        [Fact]
        public void TriggeredSummariesFollowTheirTriggerColumns()
        {
            var salary = new List<DynamicHeader> { new DynamicHeader { Name = "Min", HeaderGroup = new OverallSalaryHeaderGroup() }, Max()[0] };
            var source = new FluentGridSource(typeof(SimpleRow), Repository.GetSimpleRows())
                .AddSummary(0, new DynamicHeaderCollection { new DynamicHeader { Name = "Employee name" } }, x => x.Values.Sum(v => v.Cast<double>().Sum()), salary);
            var body = GridText.Body(GridText.Show(source));
            // The summary sums both the Min and Max columns: 666,500 + 1,315,240 = 1,981,740.
            Assert.Equal("1981740", GridText.Row(body, 9)[0]);

            ((SimpleRow)source.Items[0]).Max += 1000;

            Assert.Equal("1982740", GridText.Row(body, 9)[0]);

            int runs = 0;
            // The summary counts its own runs and is triggered by its own Max column.
            var selfTriggered = new FluentGridSource(typeof(SimpleRow), Repository.GetSimpleRows()).AddSummary(0, Max(), x => ++runs, Max());
            GridText.Show(selfTriggered);
            ((SimpleRow)selfTriggered.Items[0]).Max += 1000;
            // One run at build and one after the single edit give 2.
            Assert.Equal(2, runs);
        }

        [Fact]
        public void HeaderCollectionsHashAlikeWhenEqual()
        {
            var salary = new DynamicHeader { Name = "Min", HeaderGroup = new OverallSalaryHeaderGroup() };
            var plain = new DynamicHeader { Name = "Min" };

            // Equal collections must hash alike whatever the order of their headers.
            Assert.Equal(new DynamicHeaderCollection { salary, plain }.GetHashCode(), new DynamicHeaderCollection { plain, salary }.GetHashCode());
        }

        public class PlainRow
        {
            public string Name { get; set; }
        }

        [Fact]
        public void BuildRefusesSummariesItCannotKeep()
        {
            var name = new DynamicHeaderCollection { new DynamicHeader { Name = "Employee name" } };
            // A level-1 summary with no level-0 summary is expected to make Show throw.
            var onlyLevelOne = new FluentGridSource(typeof(SimpleRow), Repository.GetSimpleRows()).AddSummary(1, name, x => "Average");
            Assert.Throws<InvalidOperationException>(() => GridText.Show(onlyLevelOne));

            var plain = new List<PlainRow> { new PlainRow { Name = "A" } };
            var plainName = new DynamicHeaderCollection { new DynamicHeader { Name = "Name" } };
            // PlainRow is a bare class with one auto-property; both a summary and a formatter on
            // it are expected to make Show throw.
            Assert.Throws<InvalidOperationException>(() => GridText.Show(new FluentGridSource(typeof(PlainRow), plain).AddSummary(plainName, x => "Total")));
            Assert.Throws<InvalidOperationException>(() => GridText.Show(new FluentGridSource(typeof(PlainRow), plain).AddFormatter(plainName[0], (r, v) => v)));
        }
    }
}

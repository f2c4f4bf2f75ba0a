/*
 * Drives the sample application. Start creates an App, raises startup and runs pending dispatcher
 * work. The tests then find grids by caption in the page's first StackPanel and click cells
 * through PluginInput. They check selection marking, the double-click edit dialog on a copy of the
 * selected row, Save and Cancel, the double-click timeout and unhandled-exception reporting.
 * HostSampleTests runs the host as a separate dotnet process and checks its printed grids, and
 * HelperSampleTests checks FindChild and EnumDescriptionAttributeHelper.Each.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FluentGrid.Attributes;
using FluentGrid.Controls;
using FluentGrid.Sample;
using FluentGrid.Sample.ChildWindows;
using Xunit;

namespace FluentGrid.Tests
{
    /// <summary>Every test that creates an App; each starts its own.</summary>
    public class SampleTests
    {
        /// <summary>
        /// Dispatcher.RunPending lets work queued during startup finish before RootVisual is read.
        /// </summary>
        static MainPage Start()
        {
            var app = new App();
            app.RaiseStartup();
            Dispatcher.RunPending();
            return (MainPage)app.RootVisual;
        }

        /// <summary>
        /// The grid is taken as the element right after the caption TextBlock in the first
        /// StackPanel found in depth-first visual-tree order.
        /// </summary>
        static FluentDataGrid GridOf(MainPage page, string caption)
        {
            var items = All(page).OfType<StackPanel>().First().Children.ToList();
            return (FluentDataGrid)items[items.FindIndex(x => x is TextBlock t && t.Text == caption) + 1];
        }

        /// <summary>
        /// Returns dynamic so that both view models' SelectedRow can be read. Any caption other
        /// than Validation gives the hierarchy view model.
        /// </summary>
        static dynamic ViewModel(MainPage page, string caption)
        {
            var main = (MainViewModel)page.DataContext;
            return caption == "Validation" ? main.ValidationViewModel : (object)main.HierarchyViewModel;
        }

        /// <summary>
        /// Pre-order walk: each child is yielded before its own descendants, recursively.
        /// </summary>
        static IEnumerable<DependencyObject> All(DependencyObject d) =>
            Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(d)).Select(i => VisualTreeHelper.GetChild(d, i))
                .SelectMany(c => new[] { c }.Concat(All(c)));

        static T Named<T>(DependencyObject root, string name) where T : FrameworkElement =>
            All(root).OfType<T>().Single(x => x.Name == name);

        /// <summary>
        /// Column 1 by default, a data cell rather than the name column.
        /// </summary>
        static Control Cell(FluentDataGrid grid, int row, int column = 1) => GridText.Cell(GridText.Body(grid), row, column);

        /// <summary>The values of the summary rows: those from the "Total" row on, without their first column.</summary>
        static string[] Summaries(FluentDataGrid grid) =>
            GridText.Rows(GridText.Body(grid)).SkipWhile(r => r[0] != "Total").SelectMany(r => r.Skip(1)).ToArray();

        /// <summary>
        /// A snapshot of the open edit dialogs, compared before and after a double click.
        /// </summary>
        static EditRowWindow[] Dialogs() => ChildWindow.OpenWindows.OfType<EditRowWindow>().ToArray();

        /// <summary>
        /// Two left clicks on the same cell with no pause between them. Returns the one new dialog,
        /// or null if none opened; SingleOrDefault throws if more than one did.
        /// </summary>
        static EditRowWindow DoubleClick(FluentDataGrid grid, int row)
        {
            var before = Dialogs();
            PluginInput.LeftButtonClick(Cell(grid, row));
            PluginInput.LeftButtonClick(Cell(grid, row));
            return Dialogs().Except(before).SingleOrDefault();
        }

        static Color Mark(Control cell) => ((SolidColorBrush)cell.Background).Color;

        [Fact]
        public void ClickOnADataCellSelectsAndMarksItsRowAndTheViewModelFollows()
        {
            var page = Start();
            var grid = GridOf(page, "Validation");
            var vm = ((MainViewModel)page.DataContext).ValidationViewModel;
            var items = vm.ValidationSampleSource.Items;

            // Rows 2 then 5; the second pass also checks that row 2's mark was cleared.
            foreach (var row in new[] { 2, 5 })
            {
                PluginInput.LeftButtonClick(Cell(grid, row, 2));

                Assert.Same(items[row], grid.SelectedItem);
                Assert.Same(items[row], vm.SelectedRow);
                // Every cell in columns 0 to 2 of every row is checked: the selected row has the
                // semi-transparent mark colour, and all others are fully transparent, with alpha
                // 0.
                for (var r = 0; r < items.Count; r++)
                    for (var c = 0; c < 3; c++)
                        Assert.Equal(r == row ? Color.FromArgb(70, 120, 120, 100) : Color.FromArgb(0, 0, 0, 0), Mark(Cell(grid, r, c)));
            }
        }

        [Theory]
        [InlineData("Validation")]
        [InlineData("Hierarchy")]
        public void DoubleClickOpensTheEditDialogOnACopyOfTheSelectedRow(string caption)
        {
            var page = Start();
            var grid = GridOf(page, caption);

            var window = DoubleClick(grid, 1);

            Assert.NotNull(window);
            dynamic selected = ViewModel(page, caption).SelectedRow;
            Assert.Same(selected, grid.SelectedItem);
            // The dialog edits a different object from the selected row.
            Assert.NotSame(selected, window.DataContext);
            Assert.Equal(new[] { "Dana Whitlow", "16500", "26000" }, new[] { "NameBox", "MinBox", "MaxBox" }.Select(n => Named<TextBox>(window, n).Text));
            // Editing MaxBox changes the copy's Max to 27000, while the row keeps 26000.
            Named<TextBox>(window, "MaxBox").Text = "27000";
            Assert.Equal(27000.0, (double)((dynamic)window.DataContext).Max);
            Assert.Equal(26000.0, (double)selected.Max);
            Assert.Equal(new object[] { "Save", "Cancel" }, All(window).OfType<Button>().Select(b => b.Content));
            window.DialogResult = false;
        }

        /// <summary>
        /// summaries holds the values before editing, and saved holds those after John Smith goes
        /// from 37,500 / 43,000 to 40,000 / 600,000. For Validation: 666,500 + 2,500 = 669,000,
        /// 1,315,240 + 557,000 = 1,872,240, and their mean is 1,270,620.
        /// </summary>
        [Theory]
        [InlineData("Validation", "666500,1315240,$990,870.00", "669000,1872240,$1,270,620.00")]
        [InlineData("Hierarchy", "1423000,3426720,$2,424,860.00", "1425500,3983720,$2,704,610.00")]
        public void SaveCopiesTheEditBackCancelKeepsTheRowAndNoSelectionOpensNothing(string caption, string summaries, string saved)
        {
            var page = Start();
            var grid = GridOf(page, caption);
            var before = Dialogs();
            // A button-up on the grid itself, with nothing selected, twice, must open no dialog.
            PluginInput.LeftButtonUp(grid);
            PluginInput.LeftButtonUp(grid);
            Assert.Equal(before, Dialogs());

            // Cancel runs first, so its pass sees the untouched row; the save pass then checks the
            // written values.
            foreach (var save in new[] { false, true })
            {
                var window = DoubleClick(grid, 0);
                Named<TextBox>(window, "NameBox").Text = "Jane Roe";
                Named<TextBox>(window, "MinBox").Text = "40000";
                Named<TextBox>(window, "MaxBox").Text = "600000";
                PluginInput.LeftButtonClick(Named<Button>(window, save ? "SaveButton" : "CancelButton"));

                Assert.DoesNotContain(window, Dialogs());
                dynamic row = ViewModel(page, caption).SelectedRow;
                Assert.Equal(save ? new[] { "Jane Roe", "$40,000.00", "$600,000.00" } : new[] { "John Smith", "$37,500.00", "$43,000.00" },
                    GridText.Row(GridText.Body(grid), 0));
                Assert.Equal(save ? 600000.0 : 43000.0, (double)row.Max);
                // 600,000 makes the Max cell Invalid after saving; after cancel it stays Valid.
                Assert.Equal(save ? "Invalid" : "Valid", VisualStateManager.GetCurrentState(Cell(grid, 0, 2)));
                Assert.Equal(save ? saved : summaries, string.Join(",", Summaries(grid)));
            }
        }

        [Fact]
        public void ASingleClickOrTwoClicksFurtherApartThanTheTimeoutRunNoCommand()
        {
            var page = Start();
            var grid = GridOf(page, "Validation");
            var before = Dialogs();

            PluginInput.LeftButtonClick(Cell(grid, 3));
            Assert.Equal(before, Dialogs());
            // The 400 ms gap puts the two clicks further apart than the double-click timeout, so
            // no dialog opens, though the row is still selected.
            Thread.Sleep(400);
            PluginInput.LeftButtonClick(Cell(grid, 3));

            Assert.NotNull(ViewModel(page, "Validation").SelectedRow);
            Assert.Equal(before, Dialogs());
        }

        [Fact]
        public void AnExceptionFromAHandlerIsHandledByTheAppAndReportedThroughEval()
        {
            var page = Start();
            var handled = new List<bool>();
            // Records whether the app marked each unhandled exception as handled.
            Application.Current.UnhandledException += (s, e) => handled.Add(e.Handled);
            // The exception comes from a handler on the page, reached by the button press on a
            // cell.
            page.MouseLeftButtonDown += (s, e) => throw new InvalidOperationException("Boom \"here\"");
            var error = new StringWriter();
            var original = Console.Error;
            // Console.Error is swapped to capture the report and restored in finally, even if the
            // press throws.
            Console.SetError(error);
            try
            {
                PluginInput.LeftButtonDown(Cell(GridOf(page, "Basic"), 0));
                Dispatcher.RunPending();
            }
            finally { Console.SetError(original); }

            Assert.Equal(new[] { true }, handled);
            // The report is a JavaScript throw statement, with the message's double quotes turned
            // into single quotes.
            Assert.StartsWith("throw new Error(\"Unhandled Error in Silverlight Application Boom 'here'", error.ToString());
        }
    }

    /// <summary>
    /// Runs SilverlightHost.dll from the test output folder with dotnet and checks what it prints.
    /// </summary>
    public class HostSampleTests
    {
        [Fact]
        public async System.Threading.Tasks.Task TheHostPrintsTheSevenGridsAndExitsWithZero()
        {
            var dll = Path.Combine(AppContext.BaseDirectory, "SilverlightHost.dll");
            var info = new ProcessStartInfo("dotnet", $"\"{dll}\"") { RedirectStandardOutput = true, RedirectStandardError = true };
            using var host = Process.Start(info);
            // Standard error is read concurrently with standard output, so neither redirected pipe
            // can fill up and stall the process.
            var stderr = host.StandardError.ReadToEndAsync();
            var lines = (await host.StandardOutput.ReadToEndAsync()).Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            await host.WaitForExitAsync();

            // On a non-zero exit, the captured standard error becomes the failure message.
            Assert.True(host.ExitCode == 0, await stderr);
            var captions = new[] { "Basic", "Formatting", "Summaries", "Validation", "Hierarchy", "Dynamic", "Example" };
            // The line index of each caption, or -1 if it is absent, which the assert after the
            // ordering check rejects.
            var at = captions.Select(c => lines.IndexOf(c)).ToList();
            Assert.Equal(at.OrderBy(i => i), at);
            Assert.DoesNotContain(-1, at);
            // The three lines after Basic are the group row with an empty first cell, the caption
            // row and the first data row, with cells joined by " | ".
            Assert.Equal(new[] { " | Salary", "Employee name | Min | Max", "John Smith | 37500 | 43000" }, lines.Skip(at[0] + 1).Take(3));
            // Searched only among the lines from the Validation caption up to the Hierarchy
            // caption.
            Assert.Contains("Nora Finch | $112,500.00 | $521,120.00 [Invalid: Maximum cannot be heigher than $500000]", lines.Skip(at[3]).Take(at[4] - at[3]));
            // The lines strictly between the Hierarchy and Dynamic captions: the 18 tree rows plus
            // four more.
            Assert.Equal(18 + 4, at[5] - at[4] - 1);
        }
    }

    public class HelperSampleTests
    {
        /// <summary>
        /// Declared out of alphabetical order, so the expected result pins declaration order.
        /// </summary>
        enum Size
        {
            [EnumDescription("big")] Large,
            [EnumDescription("tiny")] Small,
            [EnumDescription("middle")] Medium,
        }

        /// <summary>
        /// Two has no EnumDescription, which Each is expected to reject.
        /// </summary>
        enum Partly
        {
            [EnumDescription("one")] One,
            Two,
        }

        [Fact]
        public void FindChildFindsTheFirstOfATypeOrTheNamedOneAndNullOtherwise()
        {
            TextBox x = new TextBox { Name = "x" }, target = new TextBox { Name = "target" }, y = new TextBox { Name = "y" };
            var root = new StackPanel();
            root.Children.Add(new Grid { Name = "a", Children = { new TextBlock(), x, target } });
            root.Children.Add(new Grid { Name = "b", Children = { y } });

            // With a null name, FindChild returns the first TextBox in the walk, which is x,
            // before target and y.
            Assert.Same(x, CurriculumControl.FindChild<TextBox>(root, null));
            Assert.Same(y, CurriculumControl.FindChild<TextBox>(root, "y"));
            Assert.Null(CurriculumControl.FindChild<Button>(root, null));
            Assert.Null(CurriculumControl.FindChild<TextBox>(root, "none"));
            // A null root gives null.
            Assert.Null(CurriculumControl.FindChild<TextBox>(null, null));
            // A base type such as FrameworkElement also matches, by name.
            Assert.Same(target, CurriculumControl.FindChild<FrameworkElement>(root, "target"));
        }

        [Fact]
        public void EachYieldsTheValuesWithTheirDescriptionsInDeclarationOrderAndFailsOnAFieldWithout()
        {
            // ToList forces the sequence, so the throw happens inside the lambda.
            Assert.Throws<InvalidOperationException>(() => EnumDescriptionAttributeHelper.Each<Partly>().ToList());
            Assert.Equal(new[] { (Size.Large, "big"), (Size.Small, "tiny"), (Size.Medium, "middle") },
                EnumDescriptionAttributeHelper.Each<Size>().Select(p => (p.Key, p.Value)));
        }
    }
}

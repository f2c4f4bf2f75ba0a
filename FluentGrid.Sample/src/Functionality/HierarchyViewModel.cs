/*
 * Backs the hierarchy sample. The constructor configures a FluentGridSource for HierarchyRow with
 * hierarchy properties, per-column formatters, summary rows and cell validators for the salary Min
 * and Max columns, then replaces it with the source that CreateFrom builds from the repository
 * rows. Edit opens an EditRowWindow on a copy of the selected row, and OnEditCompleted copies the
 * edited Name, Min and Max back only when the dialog was saved, so cancelling leaves the grid row
 * unchanged.
 */
using System;
using System.Linq;
using FluentGrid.Core;
using FluentGrid.Helpers;
using FluentGrid.Sample.ChildWindows;
using FluentGrid.Sample.Core;
using FluentGrid.Sample.Rows;
using System.Linq.Expressions;
using System.Globalization;
using System.Windows.Media;
namespace FluentGrid.Sample.Functionality
{
    public class HierarchyViewModel : PropertyChangedBase
    {
        private FluentGridSource _hierarchySampleSource;
        private HierarchyRow _selectedRow;

        public HierarchyViewModel()
        {
            EditCommand = new DelegateCommand(Edit);

            HierarchySampleSource = new FluentGridSource(typeof(HierarchyRow));
            // Lambdas select the nullable ParentId, the Id and the Name properties of
            // HierarchyRow, in that order, as the arguments to SetHieararchy.
            HierarchySampleSource
                .SetOptions(false, 50)
                .SetHieararchy(PropertyOf<HierarchyRow, int?>(x => x.ParentId), PropertyOf<HierarchyRow, int>(x => x.Id), PropertyOf<HierarchyRow, string>(x => x.Name))
                    .AddFormatter(new DynamicHeader() { Name = "Min", HeaderGroup = new OverallSalaryHeaderGroup() },
                                    (row, value) => ((double) value).ToString("c", new CultureInfo("en-us")))
                    .AddFormatter(new DynamicHeader() { Name = "Max", HeaderGroup = new OverallSalaryHeaderGroup() }, (row, value) =>
                    {
                        // The cell value is unboxed straight to double, so a value of any other
                        // boxed type throws InvalidCastException. Salaries of 100000 or more get a
                        // red foreground: 120000 shows as $120,000.00 in red, while 99999.5 shows
                        // as $99,999.50 in the default colour.
                        var real = (double) value;
                        var valueToString = real.ToString("c", new CultureInfo("en-us"));
                        return real >= 100000
                            ? new FormattedCell(valueToString) { Foreground = Color.FromArgb(255, 255, 60, 60) }
                            : new FormattedCell(valueToString);
                    })
                    .AddFormatter(new DynamicHeader() {Name = "Employee name"}, (row, value) => 
                        new FormattedCell(value) { Foreground = Color.FromArgb(255, 100, 0, 20) });
            HierarchySampleSource
                    .AddSummary(new DynamicHeaderCollection
                                    {
                                        new DynamicHeader {Name = "Name"}, 
                                    }, x => "Total")
                    .AddSummary(new DynamicHeaderCollection
                        {
                             new DynamicHeader{ Name = "Min", HeaderGroup = new OverallSalaryHeaderGroup()},
                        }, allValues =>
                        {
                            // Single throws if allValues has no key named Min or more than one;
                            // the column's values are unboxed as doubles and summed, e.g. 40000
                            // and 60000 give 100000.
                            var minHeader = allValues.Keys.Single(x => x.Name == "Min");
                            var minValues = allValues[minHeader].Cast<double>();
                            return minValues.Sum();

                        })
                    .AddSummary(new DynamicHeaderCollection
                                    {
                                        new DynamicHeader{ Name = "Max", HeaderGroup = new OverallSalaryHeaderGroup()},
                                    }, allValues =>
                                    {
                                        // Mirrors the Min summary for the Max column, summing all
                                        // its values as doubles.
                                        var maxHeader = allValues.Keys.Single(x => x.Name == "Max");
                                        var maxValues = allValues[maxHeader].Cast<double>();
                                        return maxValues.Sum();
                                        
                                    })
                    .AddSummary(1, new DynamicHeaderCollection
                        {
                            new DynamicHeader { Name = "Min", HeaderGroup = new OverallSalaryHeaderGroup() },
                            new DynamicHeader { Name = "Max", HeaderGroup = new OverallSalaryHeaderGroup() },
                        }, 
                        allValues =>
                        {
                            // This summary spans both salary columns and returns the mean of the
                            // two column totals as en-us currency text, e.g. a Min total of 100000
                            // and a Max total of 300000 give $200,000.00.
                            var maxHeader = allValues.Keys.Single(x => x.Name == "Max");
                            var minHeader = allValues.Keys.Single(x => x.Name == "Min");
                            var maxValues = allValues[maxHeader].Cast<double>().Sum();
                            var minValues = allValues[minHeader].Cast<double>().Sum();
                            return ((maxValues + minValues) / 2).ToString("c", new CultureInfo("en-us"));
                        }
                    );
            HierarchySampleSource
                    .AddCellValidator(new DynamicHeader { Name = "Min", HeaderGroup = new OverallSalaryHeaderGroup() }, (row, value) =>
                    {
                        // Returning null accepts the value and any string is the error message.
                        // The check against Max comes first, so 4000 with a Max of 3000 reports
                        // the maximum message rather than the $5000 floor.
                        var rowData = (HierarchyRow)row;
                        var realValue = ((double)value);
                        if (realValue > rowData.Max)
                        {
                            return "Minimum cannot be higher than maximum!";
                        }
                        if (realValue < 5000)
                        {
                            return "Minimum cannot be lower than $5000";
                        }
                        return null;
                    })
                    .AddCellValidator(new DynamicHeader { Name = "Max", HeaderGroup = new OverallSalaryHeaderGroup() }, (row, value) =>
                    {
                        // The allowed range runs from the row's current Min up to 500000
                        // inclusive; e.g. with Min 20000, 15000 fails the first check and 600000
                        // the second.
                        var rowData = (HierarchyRow) row;
                        var realValue = ((double) value);
                        if(realValue < rowData.Min)
                        {
                            return "Maximum cannot be lower than minimum!";
                        }
                        if(realValue > 500000)
                        {
                            return "Maximum cannot be heigher than $500000";
                        }
                        return null;
                    });
            // Every setting above sits on the source passed in here; the returned source then
            // replaces the property value and raises a change notification.
            HierarchySampleSource = FluentGridSource.CreateFrom(HierarchySampleSource, Repository.GetHierarchyRows());
        }

        public FluentGrid.Helpers.DelegateCommand EditCommand
        {
            get; 
            set;
        }

        public FluentGridSource HierarchySampleSource
        {
            get { return _hierarchySampleSource; }
            set
            {
                _hierarchySampleSource = value;
                NotifyPropertyChanged(() => HierarchySampleSource);
            }
        }

        public HierarchyRow SelectedRow
        {
            get { return _selectedRow; }
            set
            {
                _selectedRow = value;
                NotifyPropertyChanged(() => SelectedRow);
            }
        }

        public void Edit()
        {
            if(SelectedRow != null)
            {
                // The dialog edits a copy, so changes typed into it reach the grid only through
                // OnEditCompleted after a save.
                var editedRow = new HierarchyRow(
                    SelectedRow.Id,
                    SelectedRow.ParentId,
                    SelectedRow.Name,
                    SelectedRow.Min,
                    SelectedRow.Max
                    );

                var editRowWindow = new EditRowWindow { DataContext = editedRow };
                editRowWindow.Closed += OnEditCompleted;
                editRowWindow.Show();
            }
        }

        private void OnEditCompleted(object sender, EventArgs e)
        {
            var editRowWindow = (EditRowWindow) sender;
            var editedRow = (HierarchyRow) editRowWindow.DataContext;
            // Removing the handler makes it run once per Edit call for this window.
            editRowWindow.Closed -= OnEditCompleted;

            // DialogResult is a nullable bool; null and false both leave the selected row
            // untouched.
            if (editRowWindow.DialogResult != null && editRowWindow.DialogResult.Value)
            {
                SelectedRow.Max = editedRow.Max;
                SelectedRow.Min = editedRow.Min;
                SelectedRow.Name = editedRow.Name;
                NotifyPropertyChanged(() => SelectedRow);
            }
        }
    }
}

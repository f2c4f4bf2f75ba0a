/*
 * Sets up a salary grid with validation, and a command that edits the selected row. The
 * constructor builds a FluentGridSource of SimpleRow from repository rows. It then chains
 * formatters, summaries and per-cell validators onto it, each keyed by a DynamicHeader that names
 * the column and, for Min and Max, its salary header group. Edit opens a window on a copy of the
 * selected row, and OnEditCompleted writes the copy back only when the window closes with a true
 * DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

using FluentGrid.Helpers;
using FluentGrid.Core;
using FluentGrid.Sample.ChildWindows;
using FluentGrid.Sample.Core;
using FluentGrid.Sample.Rows;

namespace FluentGrid.Sample.Functionality
{
    public class ValidationViewModel : PropertyChangedBase
    {
        private FluentGridSource _validationSampleSource;
        private SimpleRow _selectedRow;

        public ValidationViewModel()
        {
            EditCommand = new DelegateCommand(Edit);

            ValidationSampleSource = new FluentGridSource(typeof(SimpleRow));
            ValidationSampleSource = FluentGridSource.CreateFrom(ValidationSampleSource, Repository.GetSimpleRows());
            ValidationSampleSource.SetOptions(true, 50)
                .AddFormatter(new DynamicHeader { Name = "Min", HeaderGroup = new OverallSalaryHeaderGroup()}, (row, value) => ((double)value).ToString("c", new CultureInfo("en-us") ))
                .AddFormatter(new DynamicHeader { Name = "Max", HeaderGroup = new OverallSalaryHeaderGroup() }, (row, value) =>
                    {
                        var valueDouble = (double) value;
                        var result = valueDouble.ToString("c", new CultureInfo("en-us"));
                        // Max values of 100000 or more get a red foreground: 100000 is
                        // highlighted, 99999.99 is not.
                        return valueDouble >= 100000 ? new FormattedCell(result){Foreground = Color.FromArgb(255, 255, 60, 60)} : new FormattedCell(result);
                    })
                .AddFormatter(new DynamicHeader { Name = "Employee name" }, (row, value) =>new FormattedCell(value) {Foreground = Color.FromArgb(255,100,0, 20)});
                
            ValidationSampleSource
                .AddSummary(new DynamicHeaderCollection { new DynamicHeader { Name = "Employee name" } }, x => "Total")
                .AddSummary(new DynamicHeaderCollection { new DynamicHeader { Name = "Min", HeaderGroup = new OverallSalaryHeaderGroup() } }, x => ((List<object>)x[x.Keys.Single(y => y.Name == "Min")]).Sum(y => (double)(y)))
                .AddSummary(new DynamicHeaderCollection { new DynamicHeader { Name = "Max", HeaderGroup = new OverallSalaryHeaderGroup() } }, x => ((List<object>)x[x.Keys.Single(y => y.Name == "Max")]).Sum(y => (double)(y)))
                .AddSummary(1, new DynamicHeaderCollection { new DynamicHeader { Name = "Min", HeaderGroup = new OverallSalaryHeaderGroup() }, new DynamicHeader{Name = "Max", HeaderGroup = new OverallSalaryHeaderGroup()} }, x => ((((List<object>)x[x.Keys.Single(y => y.Name == "Min")]).Sum(y => (double)(y)) + ((List<object>)x[x.Keys.Single(y => y.Name == "Max")]).Sum(y => (double)(y))) / 2).ToString("c", new CultureInfo("en-us")));

            ValidationSampleSource
                .AddCellValidator(new DynamicHeader{Name = "Min", HeaderGroup = new OverallSalaryHeaderGroup()}, (row, value) =>
                    {
                        var salaryRow = (SimpleRow)row;
                        var realValue = (double) value;
                        // Order matters: a Min above the row's Max is reported before the 5000
                        // floor is checked; returning null means the value passes.
                        if(realValue > salaryRow.Max)
                            return "Minimum cannot be higher than maximum!";
                        if (realValue < 5000)
                            return "Minimum cannot be lower than $5000";
                        return null;
                    })
                .AddCellValidator(new DynamicHeader{Name = "Max", HeaderGroup= new OverallSalaryHeaderGroup()}, (row, value) =>
                    {
                        var salaryRow = (SimpleRow)row;
                        var realValue = (double)value;
                        // Mirrors the Min check: a Max below Min is reported before the 500000
                        // ceiling, so Max 600000 with Min 700000 gives the lower-than-minimum
                        // message.
                        if(realValue < salaryRow.Min)
                            return "Maximum cannot be lower than minimum!";
                        if(realValue > 500000)
                            return "Maximum cannot be heigher than $500000";
                        return null;
                    });
        }

        public DelegateCommand EditCommand { get; set; }

        public FluentGridSource ValidationSampleSource
        {
            get { return _validationSampleSource; }
            set
            {
                _validationSampleSource = value;
                NotifyPropertyChanged(() => ValidationSampleSource);
            }
        }

        public SimpleRow SelectedRow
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
                // The window edits a copy, so the grid row keeps its values if the edit is
                // cancelled.
                var row = new SimpleRow(SelectedRow.Guid, SelectedRow.Name, SelectedRow.Min, SelectedRow.Max);
                var editRowWindow = new EditRowWindow {DataContext = row};
                editRowWindow.Closed += OnEditCompleted;
                editRowWindow.Show();
            }
        }

        private void OnEditCompleted(object sender, EventArgs e)
        {
            var editRowWindow = (EditRowWindow) sender;
            var row = (SimpleRow) editRowWindow.DataContext;
            // Each Edit creates a new window, so the handler is detached from the one that just
            // closed.
            editRowWindow.Closed -= OnEditCompleted;
            // A null DialogResult counts as cancelled.
            if (editRowWindow.DialogResult ?? false)
            {
                // Values are copied onto the existing row object rather than replacing it, and its
                // Guid stays unchanged.
                SelectedRow.Max = row.Max;
                SelectedRow.Min = row.Min;
                SelectedRow.Name = row.Name;
                NotifyPropertyChanged(() => SelectedRow);
            }
        }
    }
}

/*
 * Configures a grid source for SimpleRow with cell formatters and summaries, then fills it with
 * repository rows. A formatter turns a cell value into either a string or a FormattedCell. Each
 * summary receives a map from header to that column's values as a List<object> and returns the
 * text to show. All of this is applied to the first source before it is passed to CreateFrom, so
 * new formatters or summaries belong above that call.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using FluentGrid.Core;
using FluentGrid.Sample.Core;
using FluentGrid.Sample.Rows;
using System.Linq;

namespace FluentGrid.Sample.Functionality
{
    public class SummariesViewModel : PropertyChangedBase
    {
        public SummariesViewModel()
        {
            SummariesSampleSource = new FluentGridSource(typeof(SimpleRow));
            SummariesSampleSource.SetOptions(false, 50)
                .AddFormatter(new DynamicHeader() { Name = "Min", HeaderGroup = new OverallSalaryHeaderGroup() },
                              (row, value) => ((double)value).ToString("c", new System.Globalization.CultureInfo("en-us")))
                .AddFormatter(new DynamicHeader() { Name = "Max", HeaderGroup = new OverallSalaryHeaderGroup() },
                              (row, value) =>
                                  {
                                      var decimalValue = (double)value;
                                      var valueToFormat = decimalValue.ToString("c", new System.Globalization.CultureInfo("en-us"));
                                      // Values of 100000 or more get an opaque reddish foreground,
                                      // so 100000 is coloured and 99999.99 is not; both render as
                                      // en-US currency such as "$100,000.00".
                                      return decimalValue >= 100000 ? new FormattedCell(valueToFormat) { Foreground = Color.FromArgb(255, 255, 60, 60) } : new FormattedCell(valueToFormat);
                                  })
                .AddFormatter(new DynamicHeader() { Name = "Employee name" },
                              (row, value) => new FormattedCell(value) { Foreground = Color.FromArgb(255, 100, 0, 20) });

            // Each lambda below looks up its column by header name with Single, which throws
            // unless exactly one key has that name. It unboxes every value as double, which fails
            // for any other type. The Min and Max summaries each sum their whole column.
            SummariesSampleSource
                .AddSummary(new DynamicHeaderCollection() { new DynamicHeader() { Name = "Employee name" } },
                            x => "Total")
                .AddSummary(1, new DynamicHeaderCollection() { new DynamicHeader() { Name = "Employee name" } },
                            x => "Average")
                .AddSummary(new DynamicHeaderCollection() { new DynamicHeader() { Name = "Min", HeaderGroup = new OverallSalaryHeaderGroup() } },
                            x => ((List<object>)x[x.Keys.Single(q => q.Name == "Min")]).Sum(s => (double)s).ToString("c", new System.Globalization.CultureInfo("en-us")))
                .AddSummary(new DynamicHeaderCollection() { new DynamicHeader() { Name = "Max", HeaderGroup = new OverallSalaryHeaderGroup() } },
                            x => ((List<object>)x[x.Keys.Single(q => q.Name == "Max")]).Sum(s => (double)s).ToString("c", new System.Globalization.CultureInfo("en-us")))
                .AddSummary(1, new DynamicHeaderCollection() { new DynamicHeader() { Name = "Min", HeaderGroup = new OverallSalaryHeaderGroup() }, new DynamicHeader() { Name = "Max", HeaderGroup = new OverallSalaryHeaderGroup() } },
                            x =>
                                {
                                    var maxHeader = x.Keys.Single(q => q.Name == "Max");
                                    var minHeader = x.Keys.Single(q => q.Name == "Min");
                                    var minValues = (List<object>)x[minHeader];
                                    var maxValues = (List<object>)x[maxHeader];
                                    // Adds both column totals and halves the result: Min values
                                    // 40000 and 50000 with Max values 60000 and 80000 give (90000
                                    // + 140000) / 2 = 115000, shown as "$115,000.00".
                                    return ((minValues.Sum(s => (double)s) + maxValues.Sum(s => (double)s)) / 2).ToString("c", new System.Globalization.CultureInfo("en-us"));
                                });
                


            // Replacing the property through its setter raises the SummariesSampleSource change
            // notification a second time, now for the filled source.
            SummariesSampleSource = FluentGridSource.CreateFrom(SummariesSampleSource, Repository.GetSimpleRows());
        }

        private FluentGridSource _summariesSampleSource;
        public FluentGridSource SummariesSampleSource
        {
            get { return _summariesSampleSource; }
            set
            {
                _summariesSampleSource = value; 
                NotifyPropertyChanged(() => SummariesSampleSource);
            }
        }

        private SimpleRow _selectedRow;
        public SimpleRow SelectedRow
        {
            get { return _selectedRow; }
            set
            {
                _selectedRow = value;
                NotifyPropertyChanged(() => SelectedRow);
            }
        }
    }
}

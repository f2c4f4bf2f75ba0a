/*
 * Configures a grid source for SimpleRow with three cell formatters, then passes that configured
 * source and the repository's flat rows to FluentGridSource.CreateFrom. The result replaces the
 * property. Because the formatters are registered on the first source before the CreateFrom call,
 * they must be added before that line. The source and the selected row are exposed as properties
 * that raise change notifications.
 */
using FluentGrid.Core;
using FluentGrid.Sample.Core;
using System.Windows.Media;
using FluentGrid.Sample.Rows;
using System.Globalization;

namespace FluentGrid.Sample.Functionality
{
    public class FormattingViewModel : PropertyChangedBase
    {
        private FluentGridSource _formattingSampleSource;
        private SimpleRow _selectedRow;


        public FormattingViewModel()
        {
            FormattingSampleSource = new FluentGridSource(typeof(SimpleRow));
            // Each formatter is keyed by a DynamicHeader. The "Min" and "Max" headers each get a
            // new OverallSalaryHeaderGroup instance, and the name header is given no group.
            FormattingSampleSource.SetOptions(false, 50)
                .AddFormatter(new DynamicHeader { Name = "Min", HeaderGroup = new OverallSalaryHeaderGroup() },
                    (row, value) => ((double)value).ToString("c", new CultureInfo("en-us")))
                .AddFormatter(new DynamicHeader { Name = "Max", HeaderGroup = new OverallSalaryHeaderGroup() },
                    (row, value) =>
                    {
                        // The cell value arrives as an object and is unboxed straight to double,
                        // so this formatter only fits columns whose values are doubles.
                        double salary = (double)value;
                        string text = salary.ToString("c", new CultureInfo("en-us"));
                        // The fixed en-us culture gives dollar formatting whatever the machine's
                        // culture is. For example, 123000 becomes "$123,000.00" in red because it
                        // is at least 100000, while 43000 becomes "$43,000.00" with no foreground
                        // set.
                        return salary >= 100000
                            ? new FormattedCell(text) { Foreground = Color.FromArgb(255, 255, 60, 60) }
                            : new FormattedCell(text);
                    })
                .AddFormatter(new DynamicHeader { Name = "Employee name" },
                    (row, value) => new FormattedCell(value) { Foreground = Color.FromArgb(255, 100, 0, 20) });

            FormattingSampleSource = FluentGridSource.CreateFrom(FormattingSampleSource, Repository.GetSimpleRows());

        }

        public FluentGridSource FormattingSampleSource
        {
            get { return _formattingSampleSource; }
            set {
                _formattingSampleSource = value;
                
                // The notification is raised after the field is stored, so bound views read the
                // new source.
                NotifyPropertyChanged(()=>FormattingSampleSource);
                    }
        }

        public SimpleRow SelectedRow
        {
            get { return _selectedRow; }
            set { _selectedRow = value;
            NotifyPropertyChanged(() => SelectedRow);
            }
        }
    }
}

/*
 * Exposes a grid source over DynamicRow and a selected-row property for binding. The constructor
 * configures a source for the DynamicRow type, then replaces it with the result of CreateFrom over
 * the repository's dynamic rows.
 */
using FluentGrid.Core;
using FluentGrid.Sample.Core;
using FluentGrid.Sample.Rows;

namespace FluentGrid.Sample.Functionality
{
    public class DynamicViewModel : PropertyChangedBase
    {
        private FluentGridSource _dynamicSampleSource;
        private DynamicRow _selectedRow;

        public DynamicViewModel()
        {
            DynamicSampleSource = new FluentGridSource(typeof(DynamicRow));
            DynamicSampleSource.SetOptions(false, 50);
            // The configured source goes into CreateFrom together with the rows, and reassigning
            // the property raises a second change notification.
            DynamicSampleSource = FluentGridSource.CreateFrom(
                DynamicSampleSource,
                Repository.GetDynamicRows()
            );
        }

        public FluentGridSource DynamicSampleSource
        {
            get { return _dynamicSampleSource; }
            set { _dynamicSampleSource = value; NotifyPropertyChanged(() => DynamicSampleSource); }
        }

        public DynamicRow SelectedRow
        {
            get { return _selectedRow; }
            set { _selectedRow = value; NotifyPropertyChanged(() => SelectedRow); }
        }
    }
}

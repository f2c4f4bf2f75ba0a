/*
 * Builds the data source for a plain grid sample and exposes it together with the row the user
 * selects; both properties raise change notifications when set.
 */
using FluentGrid.Core;
using FluentGrid.Sample.Core;
using FluentGrid.Sample.Rows;

namespace FluentGrid.Sample.Functionality
{
    public class BasicViewModel : PropertyChangedBase
    {
        public BasicViewModel()
        {
            SimpleSampleSource = new FluentGridSource(typeof(SimpleRow)).SetOptions(false, 50);
            // CreateFrom receives the source configured on the previous line together with the
            // repository rows, and its result replaces that source through the setter.
            SimpleSampleSource = FluentGridSource.CreateFrom(SimpleSampleSource, Repository.GetSimpleRows());
        }

        private FluentGridSource _simpleSampleSource;
        public FluentGridSource SimpleSampleSource
        {
            get { return _simpleSampleSource; }
            set
            {
                _simpleSampleSource = value;
                NotifyPropertyChanged(() => SimpleSampleSource);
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

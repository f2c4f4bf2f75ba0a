/*
 * Builds the grid source an example view binds to: a FluentGridSource for ExampleRow is created
 * and given options, then replaced by one made from it and the repository rows. Both properties
 * raise change notification on set, so a bound view picks up the new source and the selected row.
 */
using FluentGrid.Sample.Core;
using FluentGrid.Core;
using FluentGrid.Sample.Rows;

namespace FluentGrid.Sample.Functionality
{
    public class ExampleViewModel : PropertyChangedBase
    {
        #region Private Members

        private FluentGridSource _dynamicExampleSource;
        private ExampleRow _selectedRow;

        #endregion Private Members

        #region Constructors
        public ExampleViewModel()
        {      
            DynamicExampleSource = new FluentGridSource(typeof(ExampleRow));
            DynamicExampleSource.SetOptions(false, 50);
            // The property is assigned twice, so listeners are notified twice; the value they end
            // up with is the one CreateFrom returns.
            DynamicExampleSource = FluentGridSource.CreateFrom(DynamicExampleSource, Repository.GetExampleRows());
        }
        #endregion Constructors

        #region Properties
        public FluentGridSource DynamicExampleSource
        {
            get
            {
                return _dynamicExampleSource;
            }
            set
            {
                _dynamicExampleSource = value;
                NotifyPropertyChanged(() => DynamicExampleSource);
            }
        }

        public ExampleRow SelectedRow
        {
            get
            {
                return _selectedRow;
            }
            set
            {
                _selectedRow = value;
                NotifyPropertyChanged(() => SelectedRow);
            }
        }
        #endregion Properties
    }
}

/*
 * Root view model that creates one child view model per sample area and exposes each as a
 * property. Every setter stores the new value and raises a change notification named by a lambda,
 * without checking whether the value changed, so assigning the same instance still notifies. The
 * constructor goes through those setters, so each child is built and announced in the order
 * listed.
 */
using FluentGrid.Core;
using FluentGrid.Sample.Functionality;

namespace FluentGrid.Sample
{
    public class MainViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Children are created eagerly and in sequence, so an exception from any child constructor
        /// leaves MainViewModel unbuilt and the later children uncreated.
        /// </summary>
        public MainViewModel()
        {
            BasicViewModel = new BasicViewModel();
            FormattingViewModel = new FormattingViewModel();
            SummariesViewModel = new SummariesViewModel();
            ValidationViewModel = new ValidationViewModel();
            HierarchyViewModel = new HierarchyViewModel();
            DynamicViewModel = new DynamicViewModel();
            ExampleViewModel = new ExampleViewModel();
        }

        /// <summary>
        /// ExampleViewModel is declared first but constructed last; the order of field declarations
        /// has no effect on creation order.
        /// </summary>
        private ExampleViewModel _exampleViewModel;
        public ExampleViewModel ExampleViewModel
        {
            get { return _exampleViewModel; }
            set
            {
                _exampleViewModel = value; 
                NotifyPropertyChanged(() => ExampleViewModel);
            }
        }

        private BasicViewModel _basicViewModel;
        public BasicViewModel BasicViewModel
        {
            get { return _basicViewModel; }
            set
            {
                _basicViewModel = value;
                NotifyPropertyChanged(() => BasicViewModel);
            }
        }

        private FormattingViewModel _formattingViewModel;
        public FormattingViewModel FormattingViewModel 
        {
            get { return _formattingViewModel; }
            set
            {
                _formattingViewModel = value; 
                NotifyPropertyChanged(() => FormattingViewModel);
            }
        }

        private SummariesViewModel _summariesViewModel;
        public SummariesViewModel SummariesViewModel
        {
            get { return _summariesViewModel; }
            set
            {
                _summariesViewModel = value;
                NotifyPropertyChanged(() => SummariesViewModel);
            }
        }
        
        private ValidationViewModel _validationViewModel;
        public ValidationViewModel ValidationViewModel
        {
            get { return _validationViewModel; }
            set
            {
                _validationViewModel = value;
                NotifyPropertyChanged(() => ValidationViewModel);
            }
        }

        private HierarchyViewModel _hierarchyViewModel;
        public HierarchyViewModel HierarchyViewModel
        {
            get { return _hierarchyViewModel; }
            set
            {
                _hierarchyViewModel = value;
                NotifyPropertyChanged(() => HierarchyViewModel);
            }
        }

        /// <summary>
        /// As with the other properties, NotifyPropertyChanged receives an expression naming the
        /// property, so renaming the property forces the notification to be renamed with it.
        /// </summary>
        private DynamicViewModel _dynamicViewModel;
        public DynamicViewModel DynamicViewModel
        {
            get { return _dynamicViewModel;}
            set
            {
                _dynamicViewModel = value;
                NotifyPropertyChanged(() => DynamicViewModel);
            }
        }
    }
}

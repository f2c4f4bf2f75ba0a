/*
 * The observable model of one summary cell. Setting Value or ErrorMessage raises PropertyChanged
 * each time. The column, span and alignments are fixed when it is built, while Row and
 * TargetControl can be set freely without notification.
 */
using System.Windows;
using System.Windows.Controls;
using FluentGrid.Core;

namespace FluentGrid {
    public class FluentGridSummaryItem : PropertyChangedBase {
        private string _errorMessage;

        /// <summary>
        /// Both alignments are centred unless given.
        /// </summary>
        public FluentGridSummaryItem(object value, int column, int colSpan,
            HorizontalAlignment horizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment verticalAlignment = VerticalAlignment.Center) {
            Value = value;
            Column = column;
            ColSpan = colSpan;
            HorizontalAlignment = horizontalAlignment;
            VerticalAlignment = verticalAlignment;
        }

        public object Value
        {
            get { return _value; }
            set
            {
                _value = value;
                // This is raised even when the same value is assigned again.
                NotifyPropertyChanged(() => Value);
            }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set
            {
                _errorMessage = value;
                NotifyPropertyChanged(() => ErrorMessage);
            }
        }

        public int Column { get; private set; }

        public int ColSpan { get; private set; }

        /// <summary>
        /// The grid row of the summary cell.
        /// </summary>
        public int Row { get; set; }

        public HorizontalAlignment HorizontalAlignment { get; private set; }

        public VerticalAlignment VerticalAlignment { get; private set; }

        public Control TargetControl { get; set; }

        private object _value;
    }
}

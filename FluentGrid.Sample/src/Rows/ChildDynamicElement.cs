/*
 * A mutable header/value pair implementing IDynamicElement, the element type of
 * DynamicRow.Children; both setters raise a change notification, including the assignments made in
 * the constructor.
 */
using FluentGrid.Core;
using FluentGrid.Interfaces;

namespace FluentGrid.Sample.Rows
{
    public class ChildDynamicElement : PropertyChangedBase, IDynamicElement
    {
        public DynamicHeader Header
        {
            get { return _header; }
            set
            {
                _header = value;
                NotifyPropertyChanged(() => Header);
            }
        }

        public object Value
        {
            get { return _value; }
            set
            {
                _value = value;
                NotifyPropertyChanged(() => Value);
            }
        }

        public ChildDynamicElement(DynamicHeader header, object value)
        {
            Header = header;
            Value = value;
        }

        private DynamicHeader _header;
        private object _value;
    }
}

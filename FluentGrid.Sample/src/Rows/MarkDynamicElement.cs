/*
 * Holds one header-and-value pair as an IDynamicElement, the kind of item ExampleRow.Marks holds.
 * Only Value raises change notification, and it does so once during construction too.
 */
using FluentGrid.Attributes;
using FluentGrid.Core;
using System.Windows;
using FluentGrid.Interfaces;

namespace FluentGrid.Sample.Rows
{
    public class MarkDynamicElement : PropertyChangedBase, IDynamicElement
    {
        private object _value;

        public MarkDynamicElement(DynamicHeader header, object value)
        {
            Header = header;
            Value = value;
        }

        public DynamicHeader Header { get; set; }

        public object Value
        { 
            get { return _value; } 
            set { _value = value; NotifyPropertyChanged(() => Value); }
        }
    }
}

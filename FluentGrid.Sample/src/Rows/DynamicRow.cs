/*
 * Row model for the dynamic sample: Id is hidden, while Name, Min and Max carry DynamicHeader
 * attributes giving each column's label, width and alignment, and every setter raises a change
 * notification. Children holds extra IDynamicElement cells and is stored exactly as passed, so the
 * caller keeps the same list reference and null is accepted.
 */
using System.Collections.Generic;
using FluentGrid.Attributes;
using FluentGrid.Core;
using FluentGrid.Interfaces;
using System.Windows;

namespace FluentGrid.Sample.Rows
{
    public class DynamicRow : PropertyChangedBase
    {
        [Hidden]
        public int Id { get; set; }

        [DynamicHeader("Name", false, HorizontalAlignment = HorizontalAlignment.Left, Width = 300)]
        public string Name
        {
            get { return _name; }
            set { _name = value; NotifyPropertyChanged(() => Name); }
        }

        [DynamicHeader("Minimum", false, HorizontalAlignment = HorizontalAlignment.Center, Width = 100)]
        public int Min
        {
            get { return _min; }
            set { _min = value; NotifyPropertyChanged(() => Min); }
        }

        [DynamicHeader("Maximum", false, HorizontalAlignment = HorizontalAlignment.Center, Width = 100)]
        public int Max
        {
            get { return _max; }
            set { _max = value; NotifyPropertyChanged(() => Max); }
        }

        /// <summary>
        /// A plain auto-property, so replacing or changing the list raises no notification.
        /// </summary>
        public IList<IDynamicElement> Children { get; set; }


        public DynamicRow(int id, string name, int min, int max, IList<IDynamicElement> children)
        {
            Id = id;
            Name = name;
            Min = min;
            Max = max;
            Children = children;
        }

        private int _max;
        private int _min;
        private string _name;
    }
}

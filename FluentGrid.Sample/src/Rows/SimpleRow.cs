/*
 * Row model with a hidden Guid and three attributed columns: Employee name, plus Min and Max
 * placed under the OverallSalaryHeaderGroup header type; each setter, including those called from
 * the constructor, raises a change notification.
 */
using System;
using FluentGrid.Attributes;
using FluentGrid.Core;
using System.Windows;

namespace FluentGrid.Sample.Rows
{
    public class SimpleRow : PropertyChangedBase
    {
        [Hidden]
        public Guid Guid { get; set; }

        [DynamicHeader("Employee name", false, Width = 450, HorizontalAlignment = HorizontalAlignment.Left)]
        public string Name
        {
            get { return _name; }
            set { _name = value; NotifyPropertyChanged(() => Name); }
        }

        /// <summary>
        /// The third attribute argument names OverallSalaryHeaderGroup, the same group
        /// HierarchyViewModel attaches to its Min and Max headers.
        /// </summary>
        [DynamicHeader("Min", false, typeof(OverallSalaryHeaderGroup), Width = 100, HorizontalAlignment = HorizontalAlignment.Right)]
        public double Min
        {
            get { return _min; }
            set { _min = value; NotifyPropertyChanged(() => Min); }
        }

        [DynamicHeader("Max", false, typeof(OverallSalaryHeaderGroup), Width = 100, HorizontalAlignment = HorizontalAlignment.Right)]
        public double Max
        {
            get { return _max; }
            set { _max = value; NotifyPropertyChanged(() => Max); }
        }

        public SimpleRow(Guid guid, string name, double min, double max)
        {
            Guid = guid;
            Name = name;
            Min = min;
            Max = max;
        }

        private double _max;
        private double _min;
        private string _name;
    }
}

/*
 * A change-notifying row for tree data. Id and ParentId link rows into a hierarchy and are marked
 * Hidden, while Name, Min and Max carry column attributes giving each column's header name, width
 * and alignment. There are two constructors: one leaves ParentId null, as the repository does for
 * its root row, and the other sets the parent. Every setter stores its value first and then raises
 * a notification naming that property.
 */
using FluentGrid.Core;
using FluentGrid.Attributes;
using System.Windows;

namespace FluentGrid.Sample.Rows
{
    public class HierarchyRow : PropertyChangedBase
    {

        private double _max;
        private double _min;
        private string _name;
        private int _id;
        /// <summary>
        /// This is null only when the constructor without a parent id was used; the repository
        /// relies on that to mark its single root.
        /// </summary>
        private int? _parentId;

        /// <summary>
        /// Root-row constructor: it never assigns ParentId, so the nullable field keeps its default
        /// of null.
        /// </summary>
        public HierarchyRow(int id, string name, double min, double max)
        {
            Id = id;
            Name = name;
            Min = min;
            Max = max;
        }

        public HierarchyRow(int id, int? parentId, string name, double min, double max)
        {
            Id = id;
            ParentId = parentId;
            Name = name;
            Min = min;
            Max = max;
        }

        [Hidden]
        public int Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
                NotifyPropertyChanged(() => Id);
            }
        }

        [Hidden]
        public int? ParentId
        {
            get
            {
                return _parentId;
            }
            set
            {
                _parentId = value;
                NotifyPropertyChanged(() => ParentId);
            }
        }
        /// <summary>
        /// The wide, left-aligned name column (450) sits beside the two 100-wide, right-aligned
        /// salary columns below.
        /// </summary>
        [DynamicHeaderAttribute("Name", false, HorizontalAlignment = HorizontalAlignment.Left,Width = 450)]
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
                NotifyPropertyChanged(() => Name);
            }
        }

        /// <summary>
        /// Min and Max both name the OverallSalaryHeaderGroup type, which places them under the
        /// same group of salary headers.
        /// </summary>
        [DynamicHeaderAttribute("Min", false, typeof(OverallSalaryHeaderGroup), Width = 100,HorizontalAlignment = HorizontalAlignment.Right)]
        public double Min
        {
            get
            {
                return _min;
            }
            set
            {
                _min = value;
                NotifyPropertyChanged(() => Min);
            }
        }

        [DynamicHeaderAttribute("Max", false, typeof(OverallSalaryHeaderGroup), Width = 100,HorizontalAlignment = HorizontalAlignment.Right)]
        public double Max
        {
            get
            {
                return _max;
            }
            set
            {
                // The value is stored before the notification, so anything reacting to it reads
                // the new Max.
                _max = value;
                NotifyPropertyChanged(() => Max);
            }
        }
    }
}

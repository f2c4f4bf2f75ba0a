/*
 * Defines a grid row with an Id, a Name and a list of extra elements in Marks. Id and Name carry
 * DynamicHeader attributes that set header text and alignment, plus a width for Name. Their
 * setters raise change notification, while Marks is a plain auto-property that raises none.
 */
using System.Collections.Generic;
using System.Windows;
using FluentGrid.Attributes;
using FluentGrid.Core;
using FluentGrid.Interfaces;

namespace FluentGrid.Sample.Rows
{
    public class ExampleRow : PropertyChangedBase
    {
        #region Private Members

        private int _id;
        private string _name;

        #endregion //Private Members

        #region Constructors

        public ExampleRow(int id, string name, IList<IDynamicElement> marks)
        {
            _id = id;
            _name = name;
            // The list is kept by reference, so changes made through the caller's list show up in
            // Marks.
            Marks = marks;
        }

        #endregion //Constructors

        #region Properties

        [DynamicHeader("Id", false, HorizontalAlignment = HorizontalAlignment.Center)]
        public int Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
                NotifyPropertyChanged(()=>Id);
            }
        }

        [DynamicHeader("Name", false, HorizontalAlignment = HorizontalAlignment.Left, Width = 200)]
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

        public IList<IDynamicElement> Marks { get; set; }
        #endregion //Properties

    }
}

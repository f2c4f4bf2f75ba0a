/*
 * Links a grid column to the name of the property it shows, marks whether that property is
 * one-to-many, and can carry the column's header.
 */
using System.Windows;

namespace FluentGrid {
    class ColumnToProp {
        public ColumnToProp(string propName, bool isOneToMany) {
            PropertyName = propName;
            IsOneToMany = isOneToMany;
        }

        public ColumnToProp(string propName, bool isOneToMany, DynamicHeader header) : this(propName,isOneToMany) {
            Header = header;
        }

        public string PropertyName { get; set; }

        public bool IsOneToMany { get; set; }

        public DynamicHeader Header {get;set;}
    }
}

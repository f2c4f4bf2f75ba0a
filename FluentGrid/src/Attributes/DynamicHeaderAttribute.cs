/*
 * A property attribute that describes how a grid column header is shown: its name, whether the
 * text is rotated, an optional group header, visibility, both alignments and a width. Unless set
 * otherwise, an instance is visible, centred both ways and 50 wide. The three-argument constructor
 * builds the group header by reflection from the given type.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace FluentGrid.Attributes
{
    [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
    [AttributeUsage(AttributeTargets.Property,
        AllowMultiple = false, Inherited = true)]
    public class DynamicHeaderAttribute : Attribute
    {
        private DynamicHeader _headerGroup;
        private VerticalAlignment _verticalAlignment = VerticalAlignment.Center;
        private HorizontalAlignment _horizontalAlignment = HorizontalAlignment.Center;
        private double _width = 50;

        /// <summary>
        /// Both public constructors chain through here, so every instance starts visible.
        /// </summary>
        protected DynamicHeaderAttribute()
        {
            IsVisible = true;
        }

        public DynamicHeaderAttribute(string name, bool rotate) : this() {
            Rotate = rotate;
            Name = name;
        }

        /// <summary>
        /// The type needs a public parameterless constructor and must derive from DynamicHeader,
        /// else creation or the cast throws. Each construction makes a new group header object.
        /// </summary>
        public DynamicHeaderAttribute(string name, bool rotate, Type typeofHeaderGroup) : this(name, rotate) {
            HeaderGroup = (DynamicHeader) Activator.CreateInstance(typeofHeaderGroup);
        }

        public DynamicHeader HeaderGroup
        {
            get { return _headerGroup; }
            set { _headerGroup = value; }
        }

        public string Name { get; private set; }

        public bool Rotate { get; private set; }

        public bool IsVisible { get; set; }

        public VerticalAlignment VerticalAlignment
        {
            get { return _verticalAlignment; }
            set { _verticalAlignment = value; }
        }

        public HorizontalAlignment HorizontalAlignment
        {
            get { return _horizontalAlignment; }
            set { _horizontalAlignment = value; }
        }

        public double Width
        {
            get { return _width; }
            set { _width = value; }
        }
    }
}

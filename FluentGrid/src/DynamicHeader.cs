/*
 * Describes a grid column header: its name, an optional parent group, child headers, alignment,
 * width, rotation and visibility. Equality and hashing use only Name and HeaderGroup, compared
 * recursively up the group chain, so separately built headers with the same name under equal
 * groups count as one column.
 */
using System.Collections.Generic;
using System.Windows;

namespace FluentGrid
{
    public class DynamicHeader
    {
        private HorizontalAlignment _horizontalAlignment = HorizontalAlignment.Center;
        private VerticalAlignment _verticalAlignment = VerticalAlignment.Center;
        /// <summary>
        /// A header is 50 units wide until a caller sets Width.
        /// </summary>
        private double _width = 50;

        public DynamicHeader()
        {
            IsVisible = true;
            SubHeaders = new List<DynamicHeader>();
        }

        public string Name { get; set; }

        public DynamicHeader HeaderGroup { get; set; }

        public IList<DynamicHeader> SubHeaders { get; private set; }

        public bool Rotate { get; set; }

        public VerticalAlignment VerticalAlignment
        {
            get { return _verticalAlignment; }
            set { _verticalAlignment = value; }
        }

        public HorizontalAlignment HorizontalAlignment
        {
            get
            {
                return _horizontalAlignment;
            }
            set
            {
                _horizontalAlignment = value;
            }
        }

        public bool IsVisible { get; set; }

        public double Width
        {
            get
            {
                return _width;
            }
            set
            {
                _width = value;
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;

            // Accepts DynamicHeader and any subclass, so a subclass instance can equal a base
            // instance with the same name and group.
            if (obj.GetType() != typeof (DynamicHeader) && !obj.GetType().IsSubclassOf(typeof (DynamicHeader))) return false;

            return Equals((DynamicHeader) obj);
        }

        public bool Equals(DynamicHeader other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // Comparing HeaderGroup calls these overrides again for each parent, and a null group
            // matches only another null group. For example, two headers named "A" with no group
            // are equal.
            return Equals(other.Name, Name) && Equals(other.HeaderGroup, HeaderGroup);
        }

        /// <summary>
        /// Headers are compared by value: callers build new, equal headers to name a column.
        /// </summary>
        public static bool operator ==(DynamicHeader left, DynamicHeader right)
        {
            // object.Equals returns true for two nulls and false for a single null. Otherwise it
            // calls the override above, so neither operator throws on null.
            return Equals(left, right);
        }

        public static bool operator !=(DynamicHeader left, DynamicHeader right)
        {
            return !Equals(left, right);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // The name's hash is multiplied by 397 before the XOR so that the name and group
                // hashes do not simply cancel. Unchecked lets the product wrap instead of
                // throwing. Because Name and HeaderGroup can be set, changing them after storing a
                // header in a hash-based collection changes its hash.
                return ((Name != null ? Name.GetHashCode() : 0)*397) ^ (HeaderGroup != null ? HeaderGroup.GetHashCode() : 0);
            }
        }
    }
}

// Stand-in for Silverlight 5's runtime (System.Windows, System.Windows.Media): the value types
// that layout and text properties carry (lengths, thicknesses, alignments, colours, brushes,
// fonts). They only hold values; nothing is measured or drawn.
using System.Globalization;
using System.Linq;

namespace System.Windows
{
    public enum HorizontalAlignment { Left, Center, Right, Stretch }

    public enum VerticalAlignment { Top, Center, Bottom, Stretch }

    public enum Visibility { Visible, Collapsed }

    public enum GridUnitType { Auto, Pixel, Star }

    /// <summary>A row height or column width. new GridLength() is Auto; new GridLength(0.0) is 0 pixels.</summary>
    public struct GridLength
    {
        public GridLength(double pixels) : this(pixels, GridUnitType.Pixel) { }

        public GridLength(double value, GridUnitType type)
        {
            Value = value;
            GridUnitType = type;
        }

        public double Value { get; }
        public GridUnitType GridUnitType { get; }
        public bool IsAuto => GridUnitType == GridUnitType.Auto;

        public override string ToString() => GridUnitType switch
        {
            GridUnitType.Auto => "Auto",
            GridUnitType.Star => Value == 1 ? "*" : Value.ToString(CultureInfo.InvariantCulture) + "*",
            _ => Value.ToString(CultureInfo.InvariantCulture)
        };
    }

    public struct Thickness
    {
        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength) { }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }

        public override string ToString() => string.Join(",", new[] { Left, Top, Right, Bottom }.Select(v => v.ToString(CultureInfo.InvariantCulture)));
    }

    public struct FontWeight
    {
        internal FontWeight(int weight) { Weight = weight; }

        internal int Weight { get; }
    }

    public static class FontWeights
    {
        public static FontWeight Normal => new FontWeight(400);
        public static FontWeight Bold => new FontWeight(700);
    }

    public struct FontStyle
    {
        internal FontStyle(string name) { Name = name; }

        internal string Name { get; }
    }

    public static class FontStyles
    {
        public static FontStyle Normal => new FontStyle("Normal");
    }

    /// <summary>Holds nothing: no caller builds setters, and nothing is drawn.</summary>
    public sealed class Style
    {
    }
}

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };

        public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";
    }

    public static class Colors
    {
        public static Color Black => Color.FromArgb(255, 0, 0, 0);
        public static Color White => Color.FromArgb(255, 255, 255, 255);
        public static Color Gray => Color.FromArgb(255, 128, 128, 128);
        public static Color LightGray => Color.FromArgb(255, 211, 211, 211);
    }

    public abstract class Brush
    {
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }

        public SolidColorBrush(Color color) { Color = color; }

        public Color Color { get; set; }

        public override string ToString() => Color.ToString();
    }
}

/*
 * Carries a cell value together with its font weight, font style, text color, indent and
 * background for display.
 */
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Media;

namespace FluentGrid
{
    public class FormattedCell
    {
        public FontWeight FontWeight { get; set; }
        public Color Foreground { get; set; }
        public FontStyle FontStyle { get; set; }
        public double Indent { get; set; }
        public Brush Background { get; set; }
        public object Value { get; set; }

        private static readonly Color DefaultColor = Colors.Black;

        /// <summary>
        /// Starts as normal-weight, non-italic black text with zero indent. Background stays null
        /// until a caller sets it.
        /// </summary>
        public FormattedCell(object value)
        {
            FontStyle = FontStyles.Normal;
            FontWeight = FontWeights.Normal;
            Indent = 0;
            Foreground = DefaultColor;
            Background = null;
            Value = value;
        }
    }
}

namespace FluentGrid
{
    /// <summary>
    /// Элемент строителя для вычислений диапазонов колонок
    /// </summary>
    class HeaderBuilderHelper
    {
        /// <summary>
        /// Column range spanned by HeaderRef, from MinPos to MaxPos.
        /// </summary>
        public DynamicHeader HeaderRef;
        public int MaxPos;
        public int MinPos;
    }
}

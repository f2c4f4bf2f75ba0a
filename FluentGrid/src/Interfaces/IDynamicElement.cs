/*
 * Pairs an untyped value with the DynamicHeader that identifies its column.
 */
namespace FluentGrid.Interfaces
{
    public interface IDynamicElement
    {
        DynamicHeader Header { get; set; }
        object Value { get; set; }
    }
}

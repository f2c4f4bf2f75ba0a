/*
 * Three-valued enum with None as zero, then MayFail and Success.
 */
namespace System.Linq.Dynamic
{
    public enum Cer
    {
        None = 0,
        MayFail = 1,
        Success = 2
    }
}

/*
 * Orders corruption scope from whole process (0) down to none (3).
 */
namespace System.Linq.Dynamic
{
    public enum Consistency
    {
        MayCorruptProcess = 0,
        MayCorruptAppDomain = 1,
        MayCorruptInstance = 2,
        WillNotCorruptState = 3
    }
}

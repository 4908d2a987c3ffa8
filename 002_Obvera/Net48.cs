/*
 * Supplies the newer .NET member the client calls that .NET Framework 4.8 and Polyfill lack:
 * float.IsFinite.
 */
namespace Obvera
{
    static class Net48
    {
        extension(float)
        {
            public static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
        }
    }
}

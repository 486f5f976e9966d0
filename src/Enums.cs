/*
 * Two enumerations with fixed numeric values: event kinds and data sources.
 */
namespace Miqat
{
    public enum EventKind
    {
        Pre = 0,
        Adhan = 1,
        Iqama = 2,
    }

    public enum Source
    {
        Computed = 0,
        Bundled = 1,
        Fetched = 2,
    }
}

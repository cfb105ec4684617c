/*
 * Event ids; after EPWLoad = 2001 the values continue 2002, 2003, 2004.
 */
namespace RVFileHandling
{
    public enum EventId
    {
        Source,
        EPWLoad = 2001,
        EPWConvert,
        DRBWrite,
        DRBWritten
    }
}

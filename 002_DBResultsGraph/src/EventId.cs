/*
 * Numeric event identifiers: Source is zero, and the others start at 2000.
 */
namespace DBResultsGraph
{
    public enum EventId
    {
        Source = 0,
        MinimalRange = 2000,
        NoPesgo = 2001,
        Message = 2002
    }
}

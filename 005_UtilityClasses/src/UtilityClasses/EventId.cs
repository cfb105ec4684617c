/*
 * Event identifiers: zero for the source, one for generic exceptions.
 */
namespace UtilityClasses
{
    public enum EventId
    {
        Source = 0,
        GenericException = 1,
    }
}

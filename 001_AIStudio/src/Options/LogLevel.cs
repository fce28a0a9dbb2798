/*
 * Two logging verbosity settings, Basic and Detailed, in that order.
 */
namespace AIStudio.Options
{
    public enum LogLevel
    {
        Basic,

        Detailed
    }
}

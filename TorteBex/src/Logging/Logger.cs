/*
 * Declares log severity levels and the output destinations logging can target.
 */
namespace TorteBex.Logging
{
    public enum LOG_LEVEL
	{
        INFO,
        WARNING,
        ERROR,
        VERBOSE
    };

    public enum OUTPUT_TYPE
	{
		CONSOLE,
        TRACE,
        DEBUG,
        FILE,
        EVENTLOG,
        BOGUS
	};
}

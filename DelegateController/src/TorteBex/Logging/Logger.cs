/*
 * Declares two enumerations, log levels and output targets, numbered from zero.
 */
namespace TorteBex.Logging
{
    public enum LOG_LEVEL { INFO = 0, WARNING = 1, ERROR = 2, VERBOSE = 3 }
    public enum OUTPUT_TYPE { CONSOLE = 0, TRACE = 1, DEBUG = 2, FILE = 3 }
}

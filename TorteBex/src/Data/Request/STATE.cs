/*
 * Declares four request states: new, in process, complete and error.
 */
namespace TorteBex.Data.Request
{
    public enum STATE
    {
        NEW,
        IN_PROCESS,
        COMPLETE,
        ERROR
    }
}

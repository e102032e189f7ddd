/*
 * Severity of a scan error: none, recoverable or fatal.
 */
namespace ArpAgents
{
    internal enum ScanErrorStatus
    {
        None = 0,
        Recoverable = 1,
        Fatal = 2,
    }
}

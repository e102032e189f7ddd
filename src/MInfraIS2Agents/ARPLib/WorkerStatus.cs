/*
 * Lifecycle stages a worker can report, from uninitialized through working, pausing and stopping
 * to error or completion.
 */
namespace MInfraIS2Agents.ARPLib
{
    internal enum WorkerStatus
    {
        Uninitialized = 0,
        Initialized = 1,
        Working = 2,
        Stopping = 3,
        Stopped = 4,
        Pausing = 5,
        Paused = 6,
        Error = 7,
        Completed = 8
    }
}

/*
 * Contract for a scan engine that can be started, halted, suspended, reset, flushed and
 * reconfigured.
 */
namespace ArpAgents
{
    internal interface IArpScanEngine
    {
        bool TryStart();
        void Halt();
        void Suspend();
        bool IsIdle();
        void ApplySettings(ScanSettings settings);
        void Reset();
        void Flush();
    }
}

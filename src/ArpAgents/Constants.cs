/*
 * Names shared by the ARP agent's classes.
 */
namespace ArpAgents
{
    internal static class Constants
    {
        internal const string AGENTNAME = "ArpAgent";
    }
}

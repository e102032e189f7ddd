/*
 * Base of the agents' callback handlers: debug text handed to SignalDebugOut is raised as the
 * DebugEvent, which the owner of the handler passes on to the host.
 */
namespace MInfraIS2Agents.Cb
{
    internal delegate void DebugEventHandler(string text);

    /// <summary>
    /// T is the host callback type the agent reports through.
    /// </summary>
    internal abstract class AgentBaseCallbackHandler<T>
    {
        internal event DebugEventHandler DebugEvent;

        public abstract void SignalDebugOut(string str);

        /// <summary>
        /// Raises the debug event when anyone listens.
        /// </summary>
        protected void OnDebugEvent(string str)
        {
            DebugEventHandler handler = this.DebugEvent;
            if (handler != null)
            {
                handler(str);
            }
        }
    }
}

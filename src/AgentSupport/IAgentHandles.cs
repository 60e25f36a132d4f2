/*
 * Declares what agent support code reads from an agent: label, count, router agent and worker,
 * plus stop and signal events.
 */
using System.Threading;
using Fendavel.RtrAgent;

namespace AgentSupport
{
    internal interface IAgentHandles
    {
        string GetLabel();

        int GetCount();

        TRtrAgent GetRtrAgent();

        RouterContext GetWorker();

        ManualResetEvent GetStopEvent();

        AutoResetEvent GetSignalEvent();
    }
}

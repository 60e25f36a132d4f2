/*
 * The router agent's worker: runs the steps of one job at a time on a background thread named by
 * the label, holds while paused and ends the job early once the stop event is set. A failing step
 * is written out, so that a client that left ends neither the job nor the host.
 */
using System;
using System.Threading;
using Fendavel.MInfraIS2;
using Fendavel.MSystemHlp;
using Fendavel.RtrAgent;

namespace AgentSupport
{
    internal sealed class RouterContext
    {
        private readonly IAgentHandles m_Handles;
        private Thread m_Thread;
        private volatile bool m_Paused;

        public RouterContext(IAgentHandles handles)
        {
            m_Handles = handles;
        }

        public void Run(AgentPrio prio, Action<TRtrAgent, int> step, Action end)
        {
            m_Handles.GetStopEvent().Reset();
            m_Paused = false;
            m_Thread = new Thread(() =>
            {
                WaitHandle[] events = { m_Handles.GetStopEvent(), m_Handles.GetSignalEvent() };
                for (int i = 0; i < m_Handles.GetCount(); i++)
                {
                    while (m_Paused && WaitHandle.WaitAny(events) != 0)
                    {
                    }
                    if (events[0].WaitOne(0))
                        break;
                    Catch(() => step(m_Handles.GetRtrAgent(), i));
                }
                Catch(end);
            });
            m_Thread.Name = m_Handles.GetLabel();
            m_Thread.IsBackground = true;
            SetPriority(prio);
            m_Thread.Start();
        }

        public void Hold()
        {
            m_Paused = true;
        }

        public void Go()
        {
            m_Paused = false;
            m_Handles.GetSignalEvent().Set();
        }

        public void SetPriority(AgentPrio prio)
        {
            Thread thread = m_Thread;
            if (thread != null && (thread.IsAlive || thread.ThreadState == ThreadState.Unstarted))
                thread.Priority = prio == AgentPrio.LOW ? ThreadPriority.BelowNormal
                    : prio == AgentPrio.HIGH ? ThreadPriority.AboveNormal : ThreadPriority.Normal;
        }

        public void Join()
        {
            Thread thread = m_Thread;
            if (thread != null)
                thread.Join();
        }

        private void Catch(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                OutputHelper.WriteLine(m_Handles.GetLabel() + ": " + ex.Message);
            }
        }
    }
}

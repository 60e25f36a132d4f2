/*
 * The router agent's operations behind AgentRouterIF. Every state change goes through the owner's
 * callback handler, so the owner's gates and its clients both see it; a start sets RUNNING before
 * it returns and the worker's end sets IDLE.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Fendavel.MInfraIS2;
using Fendavel.MInfraIS2.Rtr;
using Fendavel.RtrAgent;

namespace AgentSupport
{
    /// <summary>
    /// Hands itself to its RouterContext as the handles, so the worker thread reads the step count,
    /// the stop and signal events, the label and the shared TRtrAgent from here on each pass.
    /// </summary>
    internal sealed class RouterOperations : IAgentHandles, IDisposable
    {
        /// <summary>
        /// Spacing of scan steps: a scan from 2400 to 2420 measures at 2400, 2405, 2410, 2415 and
        /// 2420.
        /// </summary>
        private const double StepMHz = 5;

        private readonly IAgentBaseMainProtected<IAgentRouterCallback> m_Owner;
        /// <summary>
        /// One driver instance serves the worker's steps and the GetExtData and GetDeviceInfoData
        /// calls made on the caller's thread, so ext data read during a scan reflects the step
        /// measured last.
        /// </summary>
        private readonly TRtrAgent m_RtrAgent = new TRtrAgent();
        private readonly RouterContext m_Worker;
        /// <summary>
        /// Manual reset, so once set by Dispose it stays set until the next Run resets it; the
        /// worker checks it before each step, and it also ends the wait of a paused worker.
        /// </summary>
        private readonly ManualResetEvent m_StopEvent = new ManualResetEvent(false);
        /// <summary>
        /// Auto reset: Go sets it to wake a paused worker, and one wait consumes it. A stale signal
        /// only costs the paused loop one extra pass, since m_Paused is checked again.
        /// </summary>
        private readonly AutoResetEvent m_SignalEvent = new AutoResetEvent(false);
        /// <summary>
        /// Footprints by scan label; entries are added at each scan start and removed only by
        /// Cleanup, all at once.
        /// </summary>
        private readonly Dictionary<int, Footprint> m_Footprints = new Dictionary<int, Footprint>();
        /// <summary>
        /// Counts scans in this instance and is never reset, so the first scan gets label 1. A
        /// status job does not change it, so its thread is named after the latest scan label, e.g.
        /// "RouterAgent 0" before any scan.
        /// </summary>
        private int m_Label;
        /// <summary>
        /// Steps of the current job; Start sets it before Run, and the worker reads it on each loop
        /// pass.
        /// </summary>
        private int m_Count;

        public RouterOperations(IAgentBaseMainProtected<IAgentRouterCallback> owner)
        {
            m_Owner = owner;
            m_Worker = new RouterContext(this);
        }

        public AgentReturn TRtrAgent_Init()
        {
            return SetState(AgentState.IDLE);
        }

        /// <summary>
        /// Returns the stored state; with withCallback each registered client also gets an IsAlive
        /// call first.
        /// </summary>
        public StateChange TRtrAgent_Init(bool withCallback)
        {
            if (withCallback)
                m_Owner.GetCallback().IsAlive();
            return m_Owner.GetState();
        }

        /// <summary>
        /// After this, GetFootprintTable returns only empty footprints for earlier labels. m_Label
        /// is kept, so the next scan's label continues the count.
        /// </summary>
        public AgentReturn TRtrAgent_Cleanup()
        {
            m_Footprints.Clear();
            return SetState(AgentState.NONE);
        }

        public AgentReturn TRtrAgent_StartRouterScanning(AgentPrio prio, string frequencyStart, string frequencyEnd, Guid scannerID)
        {
            double start, end;
            // Invariant culture means "2400.5" parses the same on any host. A string that does not
            // parse, or a range with end below start, returns before a label is taken, so the
            // state stays as it was.
            if (!double.TryParse(frequencyStart, NumberStyles.Float, CultureInfo.InvariantCulture, out start)
                || !double.TryParse(frequencyEnd, NumberStyles.Float, CultureInfo.InvariantCulture, out end) || end < start)
                return AgentReturn.INVALID_PARAM;
            // The footprint is stored before the job starts, so GetFootprintTable returns the
            // partial data while the scan runs.
            Footprint footprint = new Footprint { label = ++m_Label };
            m_Footprints[footprint.label] = footprint;
            // The count is truncated: 2400 to 2450 gives 50/5 + 1 = 11 steps, and 2400 to 2403
            // gives 0 + 1 = 1 step at 2400 only. The last frequency never exceeds end.
            return Start(prio, (int)((end - start) / StepMHz) + 1, (rtrAgent, step) =>
            {
                double frequency = start + step * StepMHz;
                // If Measure throws, the worker's Catch writes the error and the loop goes on, so
                // that step leaves no footprint entry and sends no callback.
                double level = rtrAgent.Measure(scannerID, frequency);
                footprint.frequencies.Add(frequency);
                footprint.levels.Add(level);
                // The label in each detection is what a client passes to GetFootprintTable later.
                m_Owner.GetCallback().RtrDetected(new InfoRouterDetection { label = footprint.label, scannerID = scannerID, frequency = frequency, level = level });
            });
        }

        public AgentReturn TRtrAgent_StartGetStatus(AgentPrio prio, string comPort)
        {
            // A single step that reports the port's status. It adds no footprint and leaves
            // m_Label unchanged.
            return Start(prio, 1, (rtrAgent, step) =>
                m_Owner.GetCallback().RtrStatus(new InfoRouterStatus { comPort = comPort, status = rtrAgent.ReadStatus(comPort) }));
        }

        public AgentReturn TRtrAgent_GetExtData()
        {
            // Runs synchronously on the caller's thread, even while a job is running.
            m_Owner.GetCallback().RtrExtData(new InfoRouterExtData { data = m_RtrAgent.ReadExtData() });
            return AgentReturn.SUCCESS;
        }

        public AgentReturn TRtrAgent_GetDeviceInfoData()
        {
            m_Owner.GetCallback().RtrDeviceInfoData(new InfoRouterDeviceInfoData { deviceInfo = m_RtrAgent.ReadDeviceInfo() });
            return AgentReturn.SUCCESS;
        }

        public AgentReturn TRtrAgent_Pause()
        {
            // The worker sees the flag only at the next step boundary, so a step already in
            // progress still finishes and reports.
            m_Worker.Hold();
            return SetState(AgentState.PAUSED);
        }

        public AgentReturn TRtrAgent_Resume()
        {
            // RUNNING is set before the worker is woken. Otherwise the worker could run its last
            // steps and set IDLE first, and this RUNNING would then overwrite it.
            SetState(AgentState.RUNNING);
            m_Worker.Go();
            return AgentReturn.SUCCESS;
        }

        public AgentReturn TRtrAgent_Abort()
        {
            // Dispose joins the worker, whose end action sets IDLE, so the state is IDLE by the
            // time this returns.
            Dispose();
            return AgentReturn.SUCCESS;
        }

        public void TRtrAgent_ChangePrio(AgentPrio prio)
        {
            // Takes effect only on a thread that is alive or not yet started; the new priority is
            // reported to the clients either way.
            m_Worker.SetPriority(prio);
            m_Owner.GetCallback().PrioChanged(new PrioChange { actPrio = prio });
        }

        public Footprint TRtrAgent_GetFootprintTable(int label)
        {
            Footprint footprint;
            // An unknown label returns a new empty footprint carrying that label, never null.
            return m_Footprints.TryGetValue(label, out footprint) ? footprint : new Footprint { label = label };
        }

        public void Dispose()
        {
            // The stop event is set before the Join, so a paused worker leaves its wait and the
            // loop ends. With no job ever started, Join returns at once.
            m_StopEvent.Set();
            m_Worker.Join();
        }

        private AgentReturn Start(AgentPrio prio, int count, Action<TRtrAgent, int> step)
        {
            // Must be stored before Run, because the worker thread reads it through GetCount.
            m_Count = count;
            // RUNNING is reported before the thread starts, so the end action's IDLE always comes
            // after it.
            SetState(AgentState.RUNNING);
            // The end action runs even when the loop stops early, so an aborted job still returns
            // to IDLE.
            m_Worker.Run(prio, step, () => SetState(AgentState.IDLE));
            return AgentReturn.SUCCESS;
        }

        private AgentReturn SetState(AgentState state)
        {
            // Always returns SUCCESS, so the public calls that return this value report success
            // whatever the outcome.
            m_Owner.GetCallback().StateChanged(new StateChange { actState = state });
            return AgentReturn.SUCCESS;
        }

        #region IAgentHandles Members

        /// <summary>
        /// Used as the worker thread's name and as the prefix of its error lines.
        /// </summary>
        public string GetLabel() { return "RouterAgent " + m_Label; }

        public int GetCount() { return m_Count; }

        public TRtrAgent GetRtrAgent() { return m_RtrAgent; }

        public RouterContext GetWorker() { return m_Worker; }

        public ManualResetEvent GetStopEvent() { return m_StopEvent; }

        public AutoResetEvent GetSignalEvent() { return m_SignalEvent; }

        #endregion
    }
}

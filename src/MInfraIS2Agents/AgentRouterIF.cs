/*
 * Exposes the router agent as a per-session WCF service. Each client call first passes a state
 * check inherited from the base agent, may register the caller's callback, and then delegates to
 * one RouterOperations object that the constructor creates and OnDispose releases. Exceptions from
 * that object are logged and rethrown unchanged, except in GetAlive, which turns a failure into a
 * NONE state. The companion callback handler hands each detection, status, extended-data and
 * device-info report to every proxy in MyCallbacks. The define keeps the Conditional debug output
 * calls in both classes compiled in.
 */
#define EXTENDED_DEBUGOUT

using System;
using System.ServiceModel;
using System.Diagnostics;
using Fendavel.MInfraIS2;
using Fendavel.MSystemHlp;
using AgentSupport;

namespace MInfraIS2Agents
{
    /// <summary>
    /// Router Agent.
    /// </summary>
    [ServiceBehavior(Namespace = "MInfraIS2AgentsBH",
        InstanceContextMode = InstanceContextMode.PerSession)]
    public sealed class AgentRouterIF : AgentBase<IAgentRouter, IAgentRouterCallback>, IAgentRouter, IAgentBase
    {
        /// <summary>
        /// Created once per session instance and set to null by OnDispose; GetAlive tests for that
        /// null before using it.
        /// </summary>
        private RouterOperations m_TRtrAgent;

        #region Member functions


        #region Constructor, Destructor etc...

        /// <summary>
        /// Konstruktor.
        /// </summary>
        public AgentRouterIF()
            : base(AgentType.Router, false)
        {
            // The operations object receives this agent as its owner.
            m_TRtrAgent = new RouterOperations(this);
        }

        /// <summary>
        /// The base class calls this factory to get the handler that relays router reports, passing
        /// this agent as the calling agent.
        /// </summary>
        protected override ICallbackHandler<IAgentRouterCallback> CreateCallbackInstance()
        {
            return new AgentRouterCallbackHandler(this);
        }

        /// <summary>
        /// If disposal finds any state other than NONE, that state is logged first. The operations
        /// object is then disposed and dropped, and the null check lets a repeated dispose pass
        /// quietly.
        /// </summary>
        protected override void OnDispose()
        {
            AgentState agentState = GetState().actState;
            if (agentState != AgentState.NONE)
                DebugOutText(AssemblyText.ST_C5 + agentState.ToString());
            if (m_TRtrAgent != null)
                m_TRtrAgent.Dispose();
            m_TRtrAgent = null;
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// Unlike the Start, data and lifecycle calls, no state check runs here, so the priority
        /// change always reaches the operations layer.
        /// </summary>
        public void ChangePrio(AgentPrio prio)
        {
            AddCallback();
            try
            {
                m_TRtrAgent.TRtrAgent_ChangePrio(prio);
            }
            catch (Exception ex)
            {
                DebugOutText(ex, "ChangePrio failed!");
                throw;
            }
        }

        /// <summary>
        /// Also skips any state check; the footprint for the label comes straight from the
        /// operations layer.
        /// </summary>
        public Footprint GetFootprintTable(int label)
        {
            AddCallback();
            try
            {
                return m_TRtrAgent.TRtrAgent_GetFootprintTable(label);
            }
            catch (Exception ex)
            {
                DebugOutText(ex, "GetFootprintTable failed!");
                throw;
            }
        }
        #endregion

        #endregion

        #region Function IF IAgentRouter

        AgentReturn IAgentRouter.StartRouterScanning(AgentPrio prio, string frequencyStart, string frequencyEnd, Guid scannerID)
        {
            // When CheckStartXXX returns anything but SUCCESS, that value goes back to the client
            // as is, with no callback registered and no scan started.
            AgentReturn ret = CheckStartXXX();
            if (ret == AgentReturn.SUCCESS)
            {
                // The callback is registered before the scan starts, so the caller is already
                // subscribed when detection reports arrive.
                AddCallback();
                try
                {
                    // The frequency bounds are passed on as strings without parsing or range
                    // checks here.
                    return m_TRtrAgent.TRtrAgent_StartRouterScanning(prio, frequencyStart, frequencyEnd, scannerID);
                }
                catch (Exception ex)
                {
                    DebugOutText(ex, "StartRouterScanning failed!");
                    throw;
                }
            }
            return ret;
        }

        /// <summary>
        /// Uses the same start gate as scanning, so a status query and a scan are admitted under
        /// the same state rules.
        /// </summary>
        AgentReturn IAgentRouter.StartGetStatus(AgentPrio prio, string comPort)
        {
            AgentReturn ret = CheckStartXXX();
            if (ret == AgentReturn.SUCCESS)
            {
                AddCallback();
                try
                {
                    return m_TRtrAgent.TRtrAgent_StartGetStatus(prio, comPort);
                }
                catch (Exception ex)
                {
                    DebugOutText(ex, "StartGetStatus failed!");
                    throw;
                }
            }
            return ret;
        }

        AgentReturn IAgentRouter.GetExtData()
        {
            // Data requests reuse the Pause check, so they are admitted only in states where Pause
            // would also be accepted.
            AgentReturn ret = CheckPause();
            if (ret == AgentReturn.SUCCESS)
            {
                AddCallback();
                try
                {
                    return m_TRtrAgent.TRtrAgent_GetExtData();
                }
                catch (Exception ex)
                {
                    DebugOutText(ex, "GetExtData failed!");
                    throw;
                }
            }
            return ret;
        }

        /// <summary>
        /// Same gate and flow as GetExtData; the result arrives later through RtrDeviceInfoData on
        /// the callback handler.
        /// </summary>
        AgentReturn IAgentRouter.GetDeviceInfoData()
        {
            AgentReturn ret = CheckPause();
            if (ret == AgentReturn.SUCCESS)
            {
                AddCallback();
                try
                {
                    return m_TRtrAgent.TRtrAgent_GetDeviceInfoData();
                }
                catch (Exception ex)
                {
                    DebugOutText(ex, "GetDeviceInfoData failed!");
                    throw;
                }
            }
            return ret;
        }

        // Init
        public AgentReturn Init()
        {
            // CheckInit decides whether initialisation may proceed. A refusal is returned without
            // registering the caller.
            AgentReturn ret = CheckInit();
            if (ret == AgentReturn.SUCCESS)
            {
                AddCallback();
                try
                {
                    return m_TRtrAgent.TRtrAgent_Init();
                }
                catch (Exception ex)
                {
                    DebugOutText(ex, "Init failed!");
                    throw;
                }
            }
            return ret;
        }

        // Cleanup
        public AgentReturn Cleanup()
        {
            // Cleanup, Pause, Resume and Abort never call AddCallback, unlike Init and the Start
            // and data calls.
            AgentReturn ret = CheckCleanup();
            if (ret == AgentReturn.SUCCESS)
            {
                try
                {
                    return m_TRtrAgent.TRtrAgent_Cleanup();
                }
                catch (Exception ex)
                {
                    DebugOutText(ex, "Cleanup failed!");
                    throw;
                }
            }
            return ret;
        }

        // Pause
        public AgentReturn Pause()
        {
            AgentReturn ret = CheckPause();
            if (ret == AgentReturn.SUCCESS)
            {
                try
                {
                    return m_TRtrAgent.TRtrAgent_Pause();
                }
                catch (Exception ex)
                {
                    DebugOutText(ex, "Pause failed!");
                    throw;
                }
            }
            return ret;
        }

        // Resume
        public AgentReturn Resume()
        {
            AgentReturn ret = CheckResume();
            if (ret == AgentReturn.SUCCESS)
            {
                try
                {
                    return m_TRtrAgent.TRtrAgent_Resume();
                }
                catch (Exception ex)
                {
                    DebugOutText(ex, "Resume failed!");
                    throw;
                }
            }
            return ret;
        }

        // Abort
        public AgentReturn Abort()
        {
            AgentReturn ret = CheckAbort();
            if (ret == AgentReturn.SUCCESS)
            {
                try
                {
                    return m_TRtrAgent.TRtrAgent_Abort();
                }
                catch (Exception ex)
                {
                    DebugOutText(ex, "Abort failed!");
                    throw;
                }
            }
            return ret;
        }

        // GetAlive
        public override StateChange GetAlive(bool WithCallback)
        {
            // While the operations object exists, the TRtrAgent_Init overload that takes the
            // callback flag reports the state. After disposal the base implementation answers
            // instead.
            StateChange sc = null;
            try
            {
                if (m_TRtrAgent != null)
                    sc = m_TRtrAgent.TRtrAgent_Init(WithCallback);
                else
                    sc = base.GetAlive(WithCallback);
            }
            catch (Exception ex)
            {
                // Every exception is absorbed here and reported as a new StateChange with state
                // NONE, so a liveness query never throws to the client.
                DebugOutText(ex, "GetAlive failed!");
                sc = new StateChange();
                sc.actState = AgentState.NONE;
            }
            return sc;
        }

        #endregion

        #region IF Routines


        /// <summary>
        /// Writes the label and the full exception text on a new line. The output still depends on
        /// the Conditional overload it calls.
        /// </summary>
        private void DebugOutText(Exception ex, string txt)
        {
            DebugOutText("exception:" + txt + ":" + Environment.NewLine + ex.ToString());
        }

        /// <summary>
        /// Calls to this method are compiled only where EXTENDED_DEBUGOUT is defined. Each line is
        /// prefixed with the class name and the short session ID.
        /// </summary>
        [Conditional("EXTENDED_DEBUGOUT")]
        private void DebugOutText(string txt)
        {
            OutputHelper.WriteLine("AgentRouterIF." + GetShortSessionID() + ":" + txt);
        }

        #endregion

        #region IAgentBase Members

        /// <summary>
        /// Explicit interface members forward to the base implementations.
        /// </summary>
        void IAgentBase.EnableTracing()
        {
            EnableTracing();
        }

        CapabilitiesFlags IAgentBase.GetCapabilities()
        {
            return GetCapabilities();
        }

        #endregion

    }

    /// <summary>
    /// Receives router reports and passes each one on to every registered client proxy.
    /// </summary>
    public sealed class AgentRouterCallbackHandler : AgentBaseCallbackHandler<IAgentRouterCallback>, IAgentRouterCallback
    {
        public AgentRouterCallbackHandler(IAgentBaseMainProtected<IAgentRouterCallback> callingAgent)
            : base(callingAgent)
        {
        }

        /// <summary>
        /// Debug text raised through the callback path goes to this class's own conditional output.
        /// </summary>
        public override void SignalDebugOut(string str)
        {
            DebugOutText(str);
        }

        public void RtrDetected(Fendavel.MInfraIS2.Rtr.InfoRouterDetection infoRouterDetection)
        {
            // The same detection object goes to each proxy in turn. An exception from one proxy is
            // not caught here, so it escapes RtrDetected and the remaining proxies are skipped.
            MyCallbacks.ForEach(delegate(IAgentRouterCallback proxy)
            {
                proxy.RtrDetected(infoRouterDetection);
            }
            );
        }

        /// <summary>
        /// Status reports fan out the same way, with the same propagation of proxy exceptions.
        /// </summary>
        public void RtrStatus(Fendavel.MInfraIS2.Rtr.InfoRouterStatus infoRouterStatus)
        {
            MyCallbacks.ForEach(delegate(IAgentRouterCallback proxy)
            {
                proxy.RtrStatus(infoRouterStatus);
            }
            );
        }

        public void RtrExtData(Fendavel.MInfraIS2.Rtr.InfoRouterExtData infoRouterExtData)
        {
            MyCallbacks.ForEach(delegate(IAgentRouterCallback proxy)
            {
                proxy.RtrExtData(infoRouterExtData);
            }
            );
        }

        public void RtrDeviceInfoData(Fendavel.MInfraIS2.Rtr.InfoRouterDeviceInfoData infoRouterDeviceInfoData)
        {
            MyCallbacks.ForEach(delegate(IAgentRouterCallback proxy)
            {
                proxy.RtrDeviceInfoData(infoRouterDeviceInfoData);
            }
            );
        }

        #region Private members

        /// <summary>
        /// Formats an exception like the agent's helper does; this method has no callers in the
        /// class.
        /// </summary>
        private void DebugOutText(Exception ex, string txt)
        {
            DebugOutText("exception:" + txt + ":" + Environment.NewLine + ex.ToString());
        }

        [Conditional("EXTENDED_DEBUGOUT")]
        private void DebugOutText(string txt)
        {
            // Unlike the agent's output, this prefix has no session ID, only the class name and a
            // colon.
            OutputHelper.WriteLine("AgentRouterCallback." + ":" + txt);
        }

        #endregion

        #region IAgentBaseCallback Members

        /// <summary>
        /// The explicit base callback members delegate to the base handler, which handles state,
        /// priority and liveness notifications.
        /// </summary>
        void IAgentBaseCallback.StateChanged(StateChange sc)
        {
            base.StateChanged(sc);
        }

        void IAgentBaseCallback.PrioChanged(PrioChange pChange)
        {
            base.PrioChanged(pChange);
        }

        void IAgentBaseCallback.IsAlive()
        {
            base.IsAlive();
        }

        #endregion
    }
}

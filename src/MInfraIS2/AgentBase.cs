/*
 * Base of every per-session agent service: keeps the session's state, tracing flag and callback
 * handler, registers the caller's callback channel, and gives the state gates that each call
 * passes before it runs. WCF disposes the instance when its session ends.
 */
using System;
using System.ServiceModel;

namespace Fendavel.MInfraIS2
{
    /// <summary>
    /// The owner passed to RouterOperations and to the callback handler; they reach the session
    /// state and the callback object through the IAgentBaseMainProtected members.
    /// </summary>
    public abstract class AgentBase<TInterface, TCallback> : IAgentBaseMainProtected<TCallback>, IDisposable
        where TCallback : IAgentBaseCallback
    {
        private readonly AgentType m_AgentType;
        private readonly string m_SessionID;
        private readonly ICallbackHandler<TCallback> m_CallbackHandler;
        /// <summary>
        /// Starts as NONE, the first enum value, so CheckInit is the only gate that admits calls
        /// before Init.
        /// </summary>
        private StateChange m_State = new StateChange();
        private bool m_Tracing;

        protected AgentBase(AgentType agentType, bool tracing)
        {
            m_AgentType = agentType;
            m_Tracing = tracing;
            // OperationContext.Current is set only inside a WCF call, so the instance must be
            // built while one is in progress.
            m_SessionID = OperationContext.Current.SessionId;
            // A virtual call made from the base constructor runs before the derived constructor
            // body, so the override must not rely on derived fields.
            m_CallbackHandler = CreateCallbackInstance();
        }

        protected abstract ICallbackHandler<TCallback> CreateCallbackInstance();

        protected abstract void OnDispose();

        public void Dispose()
        {
            OnDispose();
        }

        public StateChange GetState()
        {
            return m_State;
        }

        public void SetState(StateChange sc)
        {
            m_State = sc;
            // The trace line is the agent type, the short session ID and the state; the base
            // handler's SignalDebugOut discards it unless overridden.
            if (m_Tracing)
                m_CallbackHandler.SignalDebugOut(m_AgentType + " " + GetShortSessionID() + " " + sc.actState);
        }

        public TCallback GetCallback()
        {
            // The handler object itself must implement TCallback, or this cast throws
            // InvalidCastException.
            return (TCallback)m_CallbackHandler;
        }

        protected void AddCallback()
        {
            // Must run inside a WCF call; the handler adds a given session's channel only once.
            m_CallbackHandler.AddCallback(OperationContext.Current.GetCallbackChannel<TCallback>());
        }

        protected string GetShortSessionID()
        {
            // Keeps the last four characters of the session ID, or the whole ID if it is shorter.
            return m_SessionID.Substring(Math.Max(0, m_SessionID.Length - 4));
        }

        protected AgentReturn CheckInit() { return Check(AgentState.NONE); }

        protected AgentReturn CheckStartXXX() { return Check(AgentState.IDLE); }

        /// <summary>
        /// Cleanup is refused while a job is RUNNING or PAUSED.
        /// </summary>
        protected AgentReturn CheckCleanup() { return Check(AgentState.IDLE); }

        protected AgentReturn CheckPause() { return Check(AgentState.RUNNING); }

        protected AgentReturn CheckResume() { return Check(AgentState.PAUSED); }

        /// <summary>
        /// The only gate that admits two states.
        /// </summary>
        protected AgentReturn CheckAbort() { return Check(AgentState.RUNNING, AgentState.PAUSED); }

        private AgentReturn Check(params AgentState[] admitted)
        {
            return Array.IndexOf(admitted, m_State.actState) >= 0 ? AgentReturn.SUCCESS : AgentReturn.WRONG_STATE;
        }

        public virtual StateChange GetAlive(bool WithCallback)
        {
            if (WithCallback)
                GetCallback().IsAlive();
            return m_State;
        }

        public void EnableTracing()
        {
            m_Tracing = true;
        }

        public CapabilitiesFlags GetCapabilities()
        {
            CapabilitiesFlags flags = CapabilitiesFlags.PAUSE | CapabilitiesFlags.ABORT | CapabilitiesFlags.PRIO;
            // PAUSE, ABORT and PRIO are always reported; TRACING appears only when tracing was set
            // at construction or by EnableTracing.
            return m_Tracing ? flags | CapabilitiesFlags.TRACING : flags;
        }
    }
}

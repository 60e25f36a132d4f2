/*
 * Base of an agent's callback handler: keeps one client proxy a session and relays the state,
 * priority and liveness notifications to each of them; a state change is first stored on the
 * calling agent.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace Fendavel.MInfraIS2
{
    public abstract class AgentBaseCallbackHandler<TCallback> : ICallbackHandler<TCallback>
        where TCallback : IAgentBaseCallback
    {
        private readonly IAgentBaseMainProtected<TCallback> m_CallingAgent;

        protected List<TCallback> MyCallbacks = new List<TCallback>();

        protected AgentBaseCallbackHandler(IAgentBaseMainProtected<TCallback> callingAgent)
        {
            m_CallingAgent = callingAgent;
        }

        /// <summary>
        /// Each call may hand in a new proxy object for the same session, so sessions are compared.
        /// </summary>
        public void AddCallback(TCallback callback)
        {
            string sessionID = ((IContextChannel)callback).SessionId;
            if (!MyCallbacks.Exists(proxy => ((IContextChannel)proxy).SessionId == sessionID))
                MyCallbacks.Add(callback);
        }

        public virtual void SignalDebugOut(string str)
        {
        }

        public void StateChanged(StateChange sc)
        {
            m_CallingAgent.SetState(sc);
            MyCallbacks.ForEach(proxy => proxy.StateChanged(sc));
        }

        public void PrioChanged(PrioChange pChange)
        {
            MyCallbacks.ForEach(proxy => proxy.PrioChanged(pChange));
        }

        public void IsAlive()
        {
            MyCallbacks.ForEach(proxy => proxy.IsAlive());
        }
    }
}

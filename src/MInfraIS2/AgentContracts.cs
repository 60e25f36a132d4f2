/*
 * The WCF contracts of the agents and their callbacks, and the interfaces through which an agent,
 * its callback handler and its operations reach each other.
 */
using System;
using System.ServiceModel;
using Fendavel.MInfraIS2.Rtr;

namespace Fendavel.MInfraIS2
{
    /// <summary>
    /// Base callback contract. Its operations are one-way, so the service sends each notification
    /// without waiting for a reply message.
    /// </summary>
    public interface IAgentBaseCallback
    {
        [OperationContract(IsOneWay = true)]
        void StateChanged(StateChange sc);

        [OperationContract(IsOneWay = true)]
        void PrioChanged(PrioChange pChange);

        [OperationContract(IsOneWay = true)]
        void IsAlive();
    }

    /// <summary>
    /// SessionMode.Required needs a session-capable binding such as net.tcp, and each client keeps
    /// one session with its own agent state.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IAgentBaseCallback), SessionMode = SessionMode.Required)]
    public interface IAgentBase
    {
        [OperationContract]
        AgentReturn Init();

        [OperationContract]
        AgentReturn Cleanup();

        [OperationContract]
        AgentReturn Pause();

        [OperationContract]
        AgentReturn Resume();

        [OperationContract]
        AgentReturn Abort();

        /// <summary>
        /// Returns the session's current state; WithCallback true also sends IsAlive to the
        /// session's clients.
        /// </summary>
        [OperationContract]
        StateChange GetAlive(bool WithCallback);

        /// <summary>
        /// Not one-way despite returning void: the caller still waits until the service has handled
        /// it.
        /// </summary>
        [OperationContract]
        void ChangePrio(AgentPrio prio);

        [OperationContract]
        void EnableTracing();

        [OperationContract]
        CapabilitiesFlags GetCapabilities();
    }

    /// <summary>
    /// Extends the base callbacks, so a router client receives state, priority and liveness
    /// notifications as well as router data.
    /// </summary>
    public interface IAgentRouterCallback : IAgentBaseCallback
    {
        [OperationContract(IsOneWay = true)]
        void RtrDetected(InfoRouterDetection infoRouterDetection);

        [OperationContract(IsOneWay = true)]
        void RtrStatus(InfoRouterStatus infoRouterStatus);

        [OperationContract(IsOneWay = true)]
        void RtrExtData(InfoRouterExtData infoRouterExtData);

        [OperationContract(IsOneWay = true)]
        void RtrDeviceInfoData(InfoRouterDeviceInfoData infoRouterDeviceInfoData);
    }

    /// <summary>
    /// Inherits every IAgentBase operation; the callback contract must be the router callback so
    /// the data notifications can reach the client.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IAgentRouterCallback), SessionMode = SessionMode.Required)]
    public interface IAgentRouter : IAgentBase
    {
        [OperationContract]
        AgentReturn StartRouterScanning(AgentPrio prio, string frequencyStart, string frequencyEnd, Guid scannerID);

        [OperationContract]
        AgentReturn StartGetStatus(AgentPrio prio, string comPort);

        [OperationContract]
        AgentReturn GetExtData();

        [OperationContract]
        AgentReturn GetDeviceInfoData();

        /// <summary>
        /// Returns the frequencies and levels stored for a scan label.
        /// </summary>
        [OperationContract]
        Footprint GetFootprintTable(int label);
    }

    /// <summary>
    /// What the agent base needs from a handler: registering a session's channel and taking trace
    /// text.
    /// </summary>
    public interface ICallbackHandler<TCallback>
    {
        void AddCallback(TCallback callback);

        void SignalDebugOut(string str);
    }

    /// <summary>
    /// Lets a handler and the operations read and store the session state and reach the callback
    /// object without depending on the concrete agent.
    /// </summary>
    public interface IAgentBaseMainProtected<TCallback>
    {
        StateChange GetState();

        void SetState(StateChange sc);

        TCallback GetCallback();
    }
}

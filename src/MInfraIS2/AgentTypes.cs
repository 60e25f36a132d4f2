/*
 * The agent framework's enums and the data contracts that its services and callbacks exchange.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Fendavel.MInfraIS2
{
    public enum AgentType { Router }

    /// <summary>
    /// NONE is the default value, so a new StateChange holds NONE.
    /// </summary>
    public enum AgentState { NONE, IDLE, RUNNING, PAUSED }

    /// <summary>
    /// WRONG_STATE comes from the state gates; INVALID_PARAM comes from parameters that fail to
    /// parse or check.
    /// </summary>
    public enum AgentReturn { SUCCESS, WRONG_STATE, INVALID_PARAM }

    public enum AgentPrio { LOW, NORMAL, HIGH }

    /// <summary>
    /// Values are powers of two, so capabilities combine with | and are tested with HasFlag.
    /// </summary>
    [Flags]
    public enum CapabilitiesFlags { NONE = 0, PAUSE = 1, ABORT = 2, PRIO = 4, TRACING = 8 }

    [DataContract]
    public class StateChange
    {
        [DataMember] public AgentState actState;
    }

    [DataContract]
    public class PrioChange
    {
        [DataMember] public AgentPrio actPrio;
    }

    /// <summary>
    /// frequencies and levels are parallel: levels[i] was measured at frequencies[i].
    /// </summary>
    [DataContract]
    public class Footprint
    {
        [DataMember] public int label;
        [DataMember] public List<double> frequencies = new List<double>();
        [DataMember] public List<double> levels = new List<double>();
    }
}

namespace Fendavel.MInfraIS2.Rtr
{
    [DataContract]
    public class InfoRouterDetection
    {
        /// <summary>
        /// Same label as the Footprint that stores this measurement.
        /// </summary>
        [DataMember] public int label;
        [DataMember] public Guid scannerID;
        [DataMember] public double frequency;
        [DataMember] public double level;
    }

    [DataContract]
    public class InfoRouterStatus
    {
        [DataMember] public string comPort;
        [DataMember] public string status;
    }

    [DataContract]
    public class InfoRouterExtData
    {
        [DataMember] public string data;
    }

    [DataContract]
    public class InfoRouterDeviceInfoData
    {
        [DataMember] public string deviceInfo;
    }
}

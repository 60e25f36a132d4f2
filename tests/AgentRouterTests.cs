/*
 * Each test opens a session on AgentRouterIF, hosted as Program hosts it, records the callbacks
 * that arrive and ends the session with Abort(), as Close() hangs under Mono.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Fendavel.MInfraIS2;
using Fendavel.MInfraIS2.Rtr;
using MInfraIS2Agents;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh session and Dispose
    /// ends it.
    /// </summary>
    public sealed class AgentRouterTests : IDisposable
    {
        /// <summary>
        /// A port other than Program's default, so a host already running with the default address
        /// does not clash with the test host.
        /// </summary>
        private const string Address = "net.tcp://localhost:8741/AgentRouterTest";
        /// <summary>
        /// Opened once on first use and shared by every test in the class; it is not closed here.
        /// </summary>
        private static readonly ServiceHost Host = Program.Open(Address);
        private readonly Recorder m_Calls = new Recorder();
        private readonly IAgentRouter m_Agent;

        public AgentRouterTests()
        {
            m_Agent = Connect(m_Calls);
        }

        public void Dispose()
        {
            End(m_Agent);
        }

        private static IAgentRouter Connect(Recorder calls)
        {
            // The InstanceContext routes the service's callbacks to the recorder. The channel
            // opens on its first call.
            return new DuplexChannelFactory<IAgentRouter>(new InstanceContext(calls), new NetTcpBinding(SecurityMode.None), Address).CreateChannel();
        }

        /// <summary>
        /// Mono's listener can miss a connection made at once after another one ends.
        /// </summary>
        private static void End(IAgentRouter agent)
        {
            ((ICommunicationObject)agent).Abort();
            Thread.Sleep(200);
        }

        private static void Eventually(Func<bool> condition)
        {
            // Polls up to 500 times at 20 ms, about 10 s; the final check makes a timeout fail the
            // assertion.
            for (int i = 0; i < 500 && !condition(); i++)
                Thread.Sleep(20);
            Assert.True(condition());
        }

        /// <summary>
        /// Waits for the first detection, so the job is known to be running when the caller goes
        /// on. A 2600 end gives 41 steps, long enough to act on mid-scan.
        /// </summary>
        private void InitAndScan(string frequencyEnd)
        {
            Assert.Equal(AgentReturn.SUCCESS, m_Agent.Init());
            Assert.Equal(AgentReturn.SUCCESS, m_Agent.StartRouterScanning(AgentPrio.NORMAL, "2400", frequencyEnd, Guid.Empty));
            Eventually(() => m_Calls.Of<InfoRouterDetection>().Any());
        }

        private bool StatesAre(params AgentState[] states)
        {
            // True only when the whole sequence of recorded states matches in order, not merely
            // its last state.
            return m_Calls.Of<AgentState>().SequenceEqual(states);
        }

        [Fact]
        public void InitThenCleanupThenInitAgain()
        {
            Assert.Equal(AgentReturn.SUCCESS, m_Agent.Init());
            Assert.Equal(AgentReturn.SUCCESS, m_Agent.Cleanup());
            Assert.Equal(AgentReturn.SUCCESS, m_Agent.Init());
            // Waits until the one-way state callbacks have arrived.
            Eventually(() => StatesAre(AgentState.IDLE, AgentState.NONE, AgentState.IDLE));
        }

        [Fact]
        public void ScanReportsEachStepAndKeepsTheFootprint()
        {
            Guid scannerID = Guid.NewGuid();
            m_Agent.Init();
            Assert.Equal(AgentReturn.SUCCESS, m_Agent.StartRouterScanning(AgentPrio.NORMAL, "2400", "2420", scannerID));
            // IDLE closes the sequence only after the worker has run every step.
            Eventually(() => StatesAre(AgentState.IDLE, AgentState.RUNNING, AgentState.IDLE));
            List<InfoRouterDetection> detections = m_Calls.Of<InfoRouterDetection>().ToList();
            // 2400 to 2420 at 5 MHz gives five steps.
            Assert.Equal(new double[] { 2400, 2405, 2410, 2415, 2420 }, detections.Select(d => d.frequency));
            // Label 1 is the first scan of this session.
            Assert.All(detections, d => Assert.True(d.label == 1 && d.scannerID == scannerID));
            Footprint footprint = m_Agent.GetFootprintTable(1);
            Assert.Equal(detections.Select(d => d.frequency), footprint.frequencies);
            Assert.Equal(detections.Select(d => d.level), footprint.levels);
        }

        [Fact]
        public void StatusQueryReportsThePort()
        {
            m_Agent.Init();
            Assert.Equal(AgentReturn.SUCCESS, m_Agent.StartGetStatus(AgentPrio.LOW, "COM3"));
            Eventually(() => StatesAre(AgentState.IDLE, AgentState.RUNNING, AgentState.IDLE));
            Assert.Equal("COM3", m_Calls.Of<InfoRouterStatus>().Single().comPort);
        }

        [Fact]
        public void ExtDataAndDeviceInfoDuringAScan()
        {
            InitAndScan("2600");
            Assert.Equal(AgentReturn.SUCCESS, m_Agent.GetExtData());
            Assert.Equal(AgentReturn.SUCCESS, m_Agent.GetDeviceInfoData());
            Eventually(() => m_Calls.Of<InfoRouterExtData>().Any() && m_Calls.Of<InfoRouterDeviceInfoData>().Any());
        }

        [Fact]
        public void PauseHoldsTheScanAndResumeRunsItToTheEnd()
        {
            InitAndScan("2450");
            Assert.Equal(AgentReturn.SUCCESS, m_Agent.Pause());
            Eventually(() => m_Calls.Of<AgentState>().Last() == AgentState.PAUSED);
            int reported = m_Calls.Of<InfoRouterDetection>().Count();
            Thread.Sleep(300);
            // One more detection is allowed: a step may have been in progress when Pause arrived,
            // or its one-way callback may still have been in flight.
            Assert.InRange(m_Calls.Of<InfoRouterDetection>().Count(), reported, reported + 1);
            Assert.Equal(AgentReturn.SUCCESS, m_Agent.Resume());
            Eventually(() => m_Calls.Of<AgentState>().Last() == AgentState.IDLE);
            // 2400 to 2450 gives 50/5 + 1 = 11 steps, all reported once resumed.
            Assert.Equal(11, m_Calls.Of<InfoRouterDetection>().Count());
        }

        [Fact]
        public void AbortEndsTheScanEarly()
        {
            InitAndScan("2600");
            Assert.Equal(AgentReturn.SUCCESS, m_Agent.Abort());
            // IDLE is read at once, with no wait, because Abort waits for the worker's end action.
            Assert.Equal(AgentState.IDLE, m_Agent.GetAlive(false).actState);
            // Fewer than the 41 steps of the full 2400 to 2600 scan.
            Assert.True(m_Calls.Of<InfoRouterDetection>().Count() < 41);
        }

        [Fact]
        public void GetAliveCallsBackOnlyWhenAsked()
        {
            m_Agent.Init();
            Assert.Equal(AgentState.IDLE, m_Agent.GetAlive(false).actState);
            Assert.Equal(AgentState.IDLE, m_Agent.GetAlive(true).actState);
            Eventually(() => m_Calls.Of<string>().Any());
            // The recorder stores a string only for IsAlive, so exactly one means GetAlive(false)
            // sent none.
            Assert.Single(m_Calls.Of<string>());
        }

        [Fact]
        public void ChangePrioDuringAScanReportsTheNewPriority()
        {
            InitAndScan("2600");
            m_Agent.ChangePrio(AgentPrio.HIGH);
            Eventually(() => m_Calls.Of<AgentPrio>().Contains(AgentPrio.HIGH));
        }

        [Fact]
        public void TracingIsACapabilityOnlyOnceEnabledAndTracesStates()
        {
            StringWriter output = new StringWriter();
            // Console.SetOut is process-wide, and the host runs in this process, so its output
            // lines land in this writer.
            Console.SetOut(output);
            m_Agent.Init();
            Assert.Equal(CapabilitiesFlags.PAUSE | CapabilitiesFlags.ABORT | CapabilitiesFlags.PRIO, m_Agent.GetCapabilities());
            m_Agent.EnableTracing();
            Assert.True(m_Agent.GetCapabilities().HasFlag(CapabilitiesFlags.TRACING));
            m_Agent.Cleanup();
            // Cleanup causes a state change, which with tracing on is expected to produce a traced
            // line carrying the agent type.
            Eventually(() => output.ToString().Contains(":Router "));
        }

        [Fact]
        public void SessionEndDuringAScanStopsItAndTheHostServesOn()
        {
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            InitAndScan("2600");
            End(m_Agent);
            // Ending the session mid-scan is expected to write a disposal line naming the RUNNING
            // state.
            Eventually(() => output.ToString().Contains("disposed in state RUNNING"));
            // A new session succeeding shows the host still serves after the ended one.
            IAgentRouter next = Connect(new Recorder());
            Assert.Equal(AgentReturn.SUCCESS, next.Init());
            End(next);
        }

        [Fact]
        public void EachGateRefusesACallItsStateDoesNotAdmit()
        {
            // The state is NONE before Init, so starting a job or cleaning up is refused.
            Func<AgentReturn>[] beforeInit = { () => m_Agent.StartRouterScanning(AgentPrio.NORMAL, "2400", "2420", Guid.Empty), () => m_Agent.StartGetStatus(AgentPrio.NORMAL, "COM3"), m_Agent.Cleanup };
            Assert.All(beforeInit, call => Assert.Equal(AgentReturn.WRONG_STATE, call()));
            m_Agent.Init();
            // In IDLE each of these is refused, including a second Init and the data reads.
            Func<AgentReturn>[] whenIdle = { m_Agent.Init, m_Agent.GetExtData, m_Agent.GetDeviceInfoData, m_Agent.Pause, m_Agent.Resume, m_Agent.Abort };
            Assert.All(whenIdle, call => Assert.Equal(AgentReturn.WRONG_STATE, call()));
        }

        [Fact]
        public void BadFrequenciesStartNothingAndAnUnknownLabelHasAnEmptyFootprint()
        {
            m_Agent.Init();
            // "24x0" does not parse as a number.
            Assert.Equal(AgentReturn.INVALID_PARAM, m_Agent.StartRouterScanning(AgentPrio.NORMAL, "24x0", "2420", Guid.Empty));
            // The end is below the start.
            Assert.Equal(AgentReturn.INVALID_PARAM, m_Agent.StartRouterScanning(AgentPrio.NORMAL, "2420", "2400", Guid.Empty));
            // Rejected starts leave the agent IDLE.
            Assert.Equal(AgentState.IDLE, m_Agent.GetAlive(false).actState);
            Assert.Empty(m_Agent.GetFootprintTable(99).frequencies);
        }
    }

    /// <summary>
    /// Callbacks run on WCF threads rather than a synchronization context, and Multiple lets them
    /// arrive while a call from the test is still waiting, such as the StateChanged sent during
    /// Init; the lock keeps concurrent adds apart.
    /// </summary>
    [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public sealed class Recorder : IAgentRouterCallback
    {
        /// <summary>
        /// Every callback in arrival order, of mixed types; Of&lt;T&gt; picks one kind.
        /// </summary>
        private readonly List<object> m_Calls = new List<object>();

        public IEnumerable<T> Of<T>()
        {
            lock (m_Calls)
                return m_Calls.OfType<T>().ToList();
        }

        private void Add(object call)
        {
            lock (m_Calls)
                m_Calls.Add(call);
        }

        /// <summary>
        /// States and priorities are stored as their enum values and IsAlive as a string, so
        /// Of&lt;AgentState&gt;, Of&lt;AgentPrio&gt; and Of&lt;string&gt; each select exactly one
        /// kind of callback.
        /// </summary>
        public void StateChanged(StateChange sc) { Add(sc.actState); }
        public void PrioChanged(PrioChange pChange) { Add(pChange.actPrio); }
        public void IsAlive() { Add("IsAlive"); }
        public void RtrDetected(InfoRouterDetection infoRouterDetection) { Add(infoRouterDetection); }
        public void RtrStatus(InfoRouterStatus infoRouterStatus) { Add(infoRouterStatus); }
        public void RtrExtData(InfoRouterExtData infoRouterExtData) { Add(infoRouterExtData); }
        public void RtrDeviceInfoData(InfoRouterDeviceInfoData infoRouterDeviceInfoData) { Add(infoRouterDeviceInfoData); }
    }
}

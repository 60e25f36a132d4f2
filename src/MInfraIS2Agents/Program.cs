/*
 * Hosts the router agent over net.tcp at the first argument's address until a line is read from
 * standard input or the input ends.
 */
using System;
using System.ServiceModel;
using Fendavel.MInfraIS2;
using Fendavel.MSystemHlp;

namespace MInfraIS2Agents
{
    public static class Program
    {
        public const string DefaultAddress = "net.tcp://localhost:8731/AgentRouter";

        public static ServiceHost Open(string address)
        {
            ServiceHost host = new ServiceHost(typeof(AgentRouterIF));
            host.AddServiceEndpoint(typeof(IAgentRouter), new NetTcpBinding(SecurityMode.None), address);
            host.Open();
            return host;
        }

        public static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : DefaultAddress;
            ServiceHost host = Open(address);
            OutputHelper.WriteLine("AgentRouter listens at " + address);
            Console.ReadLine();
            host.Abort();
        }
    }
}

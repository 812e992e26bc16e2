// Stand-in for the Exchange transport service, which is a host and not rebuilt here. It does its part
// and no more: it loads an agent as Install-TransportAgent registers it (assembly path and factory type
// name), creates the agent with a server, and raises the agent's end-of-data event for each message.
using System;
using System.IO;
using System.Net;
using System.Reflection;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;

namespace TransportHost
{
    public static class Program
    {
        /// <summary>
        /// TransportHost.exe agent-assembly factory-type sending-ip message.eml [message.eml ...]
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("Usage: TransportHost.exe <agent assembly> <factory type> <sending IP> <message.eml>...");
                return 2;
            }

            SmtpReceiveAgent agent = CreateAgent(args[0], args[1]);
            IPAddress sender = IPAddress.Parse(args[2]);
            for (int nC = 3; nC < args.Length; nC++)
            {
                Deliver(agent, sender, File.ReadAllBytes(args[nC]));
                Console.WriteLine("Delivered " + args[nC]);
            }
            return 0;
        }

        public static SmtpReceiveAgent CreateAgent(string assemblyPath, string factoryType)
        {
            Assembly assembly = Assembly.LoadFrom(assemblyPath);
            SmtpReceiveAgentFactory factory = (SmtpReceiveAgentFactory)Activator.CreateInstance(assembly.GetType(factoryType, true));
            return factory.CreateAgent(new SmtpServer());
        }

        /// <summary>
        /// Hands one received message to the agent at the end of its data.
        /// </summary>
        public static void Deliver(SmtpReceiveAgent agent, IPAddress sender, byte[] mime)
        {
            SmtpSession session = new SmtpSession(new IPEndPoint(sender, 0));
            agent.RaiseEndOfData(new ReceiveMessageEventSource(), new EndOfDataEventArgs(session, new MailItem(mime, DateTime.Now)));
        }
    }
}

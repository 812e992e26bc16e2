// Stand-in for the Exchange transport API's SMTP receive agents (Microsoft.Exchange.Data.Transport.Smtp):
// only the members that the mail monitor agent calls, shaped as the real ones.
using System.Net;

namespace Microsoft.Exchange.Data.Transport.Smtp
{
    public abstract class SmtpReceiveAgentFactory
    {
        public abstract SmtpReceiveAgent CreateAgent(SmtpServer server);
    }

    public delegate void EndOfDataEventHandler(ReceiveMessageEventSource source, EndOfDataEventArgs e);

    /// <summary>
    /// An agent that handles the events of received messages; the host raises them.
    /// </summary>
    public abstract class SmtpReceiveAgent
    {
        protected event EndOfDataEventHandler OnEndOfData;

        internal void RaiseEndOfData(ReceiveMessageEventSource source, EndOfDataEventArgs e)
        {
            if (OnEndOfData != null)
            {
                OnEndOfData(source, e);
            }
        }
    }

    public class ReceiveMessageEventSource
    {
        internal ReceiveMessageEventSource()
        {
        }
    }

    /// <summary>
    /// The SMTP session that a message arrives on.
    /// </summary>
    public class SmtpSession
    {
        internal SmtpSession(IPEndPoint remoteEndPoint)
        {
            RemoteEndPoint = remoteEndPoint;
        }

        public IPEndPoint RemoteEndPoint { get; private set; }
    }

    public class EndOfDataEventArgs
    {
        internal EndOfDataEventArgs(SmtpSession session, MailItem mailItem)
        {
            SmtpSession = session;
            MailItem = mailItem;
        }

        public SmtpSession SmtpSession { get; private set; }

        public MailItem MailItem { get; private set; }
    }
}

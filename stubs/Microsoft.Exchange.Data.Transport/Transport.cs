// Stand-in for the Exchange transport API (Microsoft.Exchange.Data.Transport), which is not served:
// only the members that the mail monitor agent calls, shaped as the real ones. MIME parsing is handed
// on to MimeKit. The transport host in stubs/TransportHost creates these objects.
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Exchange.Data.Transport.Email;

[assembly: InternalsVisibleTo("TransportHost")]

namespace Microsoft.Exchange.Data.Transport
{
    /// <summary>
    /// The transport server that creates the agents.
    /// </summary>
    public class SmtpServer
    {
        internal SmtpServer()
        {
        }
    }

    /// <summary>
    /// An SMTP address split at its last '@'.
    /// </summary>
    public struct RoutingAddress
    {
        private readonly string address;

        internal RoutingAddress(string address)
        {
            this.address = address;
        }

        public string LocalPart
        {
            get { return address.Substring(0, Math.Max(0, address.LastIndexOf('@'))); }
        }

        public string DomainPart
        {
            get { return address.Substring(address.LastIndexOf('@') + 1); }
        }

        public override string ToString()
        {
            return address;
        }
    }

    /// <summary>
    /// One message in transport: its envelope and its MIME content.
    /// </summary>
    public class MailItem
    {
        private readonly byte[] mime;

        /// <summary>
        /// The envelope sender is the message's Sender, else its first From mailbox.
        /// </summary>
        internal MailItem(byte[] mime, DateTime received)
        {
            this.mime = mime;
            Message = new EmailMessage(MimeKit.MimeMessage.Load(new MemoryStream(mime)));
            MimeKit.MailboxAddress sender = Message.Mime.Sender ?? Message.Mime.From.Mailboxes.FirstOrDefault();
            FromAddress = new RoutingAddress(sender == null ? string.Empty : sender.Address);
            DateTimeReceived = received;
        }

        public RoutingAddress FromAddress { get; private set; }

        public EmailMessage Message { get; private set; }

        public DateTime DateTimeReceived { get; private set; }

        public long MimeStreamLength
        {
            get { return mime.LongLength; }
        }

        public Stream GetMimeReadStream()
        {
            return new MemoryStream(mime, false);
        }
    }
}

// Stand-in for the Exchange transport API's message model (Microsoft.Exchange.Data.Transport.Email):
// only the members that the mail monitor agent calls, shaped as the real ones, read from a MimeKit message.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Exchange.Data.Mime;

namespace Microsoft.Exchange.Data.Transport.Email
{
    public class EmailMessage
    {
        internal readonly MimeKit.MimeMessage Mime;

        internal EmailMessage(MimeKit.MimeMessage mime)
        {
            Mime = mime;
            MimeDocument = new MimeDocument(new MimePart(mime.Headers, mime.Body == null ? null : mime.Body.ContentType.MimeType));
            Attachments = new AttachmentCollection(mime.Attachments.OfType<MimeKit.MimePart>().Select(part => new Attachment(part)).ToList());
            MimeKit.TextPart text = mime.BodyParts.OfType<MimeKit.TextPart>().FirstOrDefault();
            Body = new Body(text == null ? null : text.ContentType.Charset);
        }

        public EmailRecipientCollection To
        {
            get { return new EmailRecipientCollection(Mime.To); }
        }

        public EmailRecipientCollection Cc
        {
            get { return new EmailRecipientCollection(Mime.Cc); }
        }

        public EmailRecipientCollection Bcc
        {
            get { return new EmailRecipientCollection(Mime.Bcc); }
        }

        public string Subject
        {
            get { return Mime.Subject; }
        }

        /// <summary>
        /// The Date header in UTC; DateTime.MinValue when the message has none.
        /// </summary>
        public DateTime Date
        {
            get { return Mime.Headers.Contains(MimeKit.HeaderId.Date) ? Mime.Date.UtcDateTime : DateTime.MinValue; }
        }

        /// <summary>
        /// The Message-ID header as written, with its angle brackets.
        /// </summary>
        public string MessageId
        {
            get { return Mime.Headers.Contains(MimeKit.HeaderId.MessageId) ? Mime.Headers[MimeKit.HeaderId.MessageId].Trim() : null; }
        }

        public AttachmentCollection Attachments { get; private set; }

        public MimeDocument MimeDocument { get; private set; }

        public Body Body { get; private set; }
    }

    public class Body
    {
        internal Body(string charsetName)
        {
            CharsetName = charsetName;
        }

        public string CharsetName { get; private set; }
    }

    public class EmailRecipient
    {
        internal EmailRecipient(MimeKit.MailboxAddress mailbox)
        {
            DisplayName = mailbox.Name;
            SmtpAddress = mailbox.Address;
        }

        public string DisplayName { get; private set; }

        public string SmtpAddress { get; private set; }
    }

    public class EmailRecipientCollection : IEnumerable<EmailRecipient>
    {
        private readonly List<EmailRecipient> recipients;

        internal EmailRecipientCollection(MimeKit.InternetAddressList addresses)
        {
            recipients = addresses.Mailboxes.Select(mailbox => new EmailRecipient(mailbox)).ToList();
        }

        public int Count
        {
            get { return recipients.Count; }
        }

        public IEnumerator<EmailRecipient> GetEnumerator()
        {
            return recipients.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Attachment
    {
        private readonly MimeKit.MimePart part;

        internal Attachment(MimeKit.MimePart part)
        {
            this.part = part;
        }

        public string FileName
        {
            get { return part.FileName; }
        }

        public string ContentType
        {
            get { return part.ContentType.MimeType; }
        }

        /// <summary>
        /// The attachment's content with its transfer encoding removed.
        /// </summary>
        public Stream GetContentReadStream()
        {
            MemoryStream content = new MemoryStream();
            part.Content.DecodeTo(content);
            content.Position = 0;
            return content;
        }
    }

    public class AttachmentCollection : IEnumerable<Attachment>
    {
        private readonly List<Attachment> attachments;

        internal AttachmentCollection(List<Attachment> attachments)
        {
            this.attachments = attachments;
        }

        public int Count
        {
            get { return attachments.Count; }
        }

        public IEnumerator<Attachment> GetEnumerator()
        {
            return attachments.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

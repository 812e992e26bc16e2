using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Mime;

[assembly: InternalsVisibleTo("TeltaTia.Tests")]

namespace TeltaTia
{
    /// <summary>
    /// Records each received message as an Email in the Email Monitor database. While the database
    /// cannot be reached the Email is kept in a file in the offline directory, and those files are
    /// stored and removed by the next insert that works.
    /// </summary>
    public class EssMailAgent : SmtpReceiveAgent
    {
        private const string OfflineExtension = ".email";

        /// <summary>
        /// The Emails columns, each filled from the Email field of the same name.
        /// </summary>
        private static readonly string[] Columns =
        {
            "from_user", "to_users", "cc_users", "bcc_users", "subject", "date_received", "date_sent",
            "message_content", "domain", "content_type", "ip_address", "message_id", "interpersonal",
            "system", "priority", "disposition_to", "original_size", "compressed_size", "attachments",
            "attachments_size", "total_size", "properties", "server_id", "encoding", "references",
            "in_reply_to", "thread_topic", "thread_index", "route"
        };

        private readonly string connectionString;
        private readonly string offlineDirectory;

        /// <summary>
        /// The settings come from MailMonitor.dll.config beside this assembly, which the console
        /// writes when it installs the agent.
        /// </summary>
        public EssMailAgent()
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(Assembly.GetExecutingAssembly().Location);
            connectionString = GetSetting(config, "SQL Connection String");
            offlineDirectory = GetSetting(config, "Offline Directory");

            this.OnEndOfData += new EndOfDataEventHandler(EndOfDataHandler);
        }

        private static string GetSetting(Configuration config, string key)
        {
            KeyValueConfigurationElement setting = config.AppSettings.Settings[key];
            return setting == null ? null : setting.Value;
        }

        private void EndOfDataHandler(ReceiveMessageEventSource source, EndOfDataEventArgs e)
        {
            try
            {
                Store(CreateEmail(e));
            }
            catch (Exception)
            {
                // The agent never throws into the transport, so mail keeps flowing.
            }
        }

        #region Email

        /// <summary>
        /// Fills each field that the message carries; the others keep their defaults.
        /// </summary>
        private static Email CreateEmail(EndOfDataEventArgs e)
        {
            MailItem mailItem = e.MailItem;
            EmailMessage message = mailItem.Message;
            HeaderList headers = message.MimeDocument.RootPart.Headers;

            Email email = new Email();
            email.from_user = mailItem.FromAddress.ToString();
            email.domain = mailItem.FromAddress.DomainPart;
            email.to_users = JoinAddresses(message.To);
            email.cc_users = JoinAddresses(message.Cc);
            email.bcc_users = JoinAddresses(message.Bcc);
            email.subject = message.Subject;
            email.date_sent = message.Date;
            email.date_received = mailItem.DateTimeReceived;
            email.message_id = message.MessageId;
            email.in_reply_to = GetHeaderValue(headers, "In-Reply-To");
            email.references = GetHeaderValue(headers, "References");
            email.thread_topic = GetHeaderValue(headers, "Thread-Topic");
            email.thread_index = GetThreadGuid(GetHeaderValue(headers, "Thread-Index"));
            email.priority = GetPriority(GetHeaderValue(headers, "X-Priority"), GetHeaderValue(headers, "Importance"));
            email.disposition_to = GetHeaderValue(headers, "Disposition-Notification-To");
            Header[] received = headers.FindAll("Received");
            if (received.Length > 0)
            {
                email.route = string.Join(Environment.NewLine, received.Select(header => header.Value));
            }
            email.content_type = message.MimeDocument.RootPart.ContentType;
            email.encoding = message.Body.CharsetName;
            email.ip_address = e.SmtpSession.RemoteEndPoint.Address.ToString();

            email.message_content = ReadAll(mailItem.GetMimeReadStream());
            email.original_size = (int)mailItem.MimeStreamLength;
            email.total_size = email.message_content.Length;

            if (message.Attachments.Count > 0)
            {
                List<Attachment> attachments = message.Attachments.ToList();
                email.attachments = attachments.Count;
                email.attachment_content_types = attachments.Select(attachment => attachment.ContentType).ToArray();
                email.attachment_file_names = attachments.Select(attachment => attachment.FileName).ToArray();
                email.attachment_contents = attachments.Select(attachment => ReadAll(attachment.GetContentReadStream())).ToArray();
                email.attachments_size = email.attachment_contents.Sum(content => content.Length);
            }

            return email;
        }

        private static string JoinAddresses(EmailRecipientCollection recipients)
        {
            return recipients.Count == 0 ? null : string.Join(";", recipients.Select(recipient => recipient.SmtpAddress));
        }

        private static string GetHeaderValue(HeaderList headers, string name)
        {
            Header header = headers.FindFirst(name);
            return header == null ? null : header.Value.Trim();
        }

        /// <summary>
        /// Thread-Index is base64: a 6-byte time stamp followed by the thread's 16-byte GUID.
        /// </summary>
        private static Guid GetThreadGuid(string threadIndex)
        {
            byte[] index = threadIndex == null ? new byte[0] : Convert.FromBase64String(threadIndex);
            return index.Length < 22 ? Guid.Empty : new Guid(index.Skip(6).Take(16).ToArray());
        }

        /// <summary>
        /// X-Priority gives its digit (1 highest to 5 lowest); otherwise Importance high, normal and low
        /// give 1, 3 and 5.
        /// </summary>
        private static byte GetPriority(string xPriority, string importance)
        {
            if (!string.IsNullOrEmpty(xPriority) && char.IsDigit(xPriority[0]))
            {
                return (byte)(xPriority[0] - '0');
            }

            switch ((importance ?? string.Empty).ToLowerInvariant())
            {
                case "high":
                    return 1;
                case "normal":
                    return 3;
                case "low":
                    return 5;
                default:
                    return 0;
            }
        }

        private static byte[] ReadAll(Stream stream)
        {
            using (stream)
            using (MemoryStream content = new MemoryStream())
            {
                stream.CopyTo(content);
                return content.ToArray();
            }
        }

        #endregion

        #region Storage

        private void Store(Email email)
        {
            bool stored = false;
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    Insert(connection, email);
                    stored = true;

                    // The database is reachable again: the Emails kept offline are stored and their
                    // files removed.
                    foreach (string file in Directory.GetFiles(offlineDirectory, "*" + OfflineExtension))
                    {
                        Insert(connection, ReadOffline(file));
                        File.Delete(file);
                    }
                }
            }
            catch (Exception)
            {
                if (!stored)
                {
                    WriteOffline(email);
                }
            }
        }

        private static void Insert(SqlConnection connection, Email email)
        {
            using (SqlTransaction transaction = connection.BeginTransaction())
            {
                SqlCommand command = new SqlCommand("INSERT INTO Emails (" + string.Join(", ", Columns.Select(column => "[" + column + "]")) +
                    ") VALUES (" + string.Join(", ", Columns.Select(column => "@" + column)) + "); SELECT CAST(SCOPE_IDENTITY() AS bigint);",
                    connection, transaction);
                foreach (string column in Columns)
                {
                    object value = typeof(Email).GetField(column).GetValue(email);
                    SqlParameter parameter = command.Parameters.AddWithValue("@" + column, value ?? DBNull.Value);
                    if (value is DateTime)
                    {
                        parameter.SqlDbType = SqlDbType.DateTime2;
                    }
                }
                long emailId = (long)command.ExecuteScalar();

                for (int nC = 0; nC < email.attachments; nC++)
                {
                    SqlCommand attachment = new SqlCommand("INSERT INTO EmailAttachments (email_id, content_type, file_name, content) " +
                        "VALUES (@email_id, @content_type, @file_name, @content);", connection, transaction);
                    attachment.Parameters.AddWithValue("@email_id", emailId);
                    attachment.Parameters.AddWithValue("@content_type", (object)email.attachment_content_types[nC] ?? DBNull.Value);
                    attachment.Parameters.AddWithValue("@file_name", (object)email.attachment_file_names[nC] ?? DBNull.Value);
                    attachment.Parameters.AddWithValue("@content", email.attachment_contents[nC]);
                    attachment.ExecuteNonQuery();
                }

                transaction.Commit();
            }
        }

        private void WriteOffline(Email email)
        {
            using (FileStream stream = File.Create(Path.Combine(offlineDirectory, Guid.NewGuid().ToString("N") + OfflineExtension)))
            {
                new BinaryFormatter().Serialize(stream, email);
            }
        }

        /// <summary>
        /// Reads back an Email kept offline, resolving its types through the Binder.
        /// </summary>
        internal static Email ReadOffline(string file)
        {
            using (FileStream stream = File.OpenRead(file))
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Binder = new Binder();
                return (Email)formatter.Deserialize(stream);
            }
        }

        #endregion
    }
}

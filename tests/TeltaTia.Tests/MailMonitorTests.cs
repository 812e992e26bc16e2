using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace TeltaTia.Tests
{
    /// <summary>
    /// The transport agent, loaded and fed by the stand-in transport host as the transport service does.
    /// </summary>
    public class MailMonitorTests : IDisposable
    {
        /// <summary>
        /// One offline folder per test, so files from other tests never show up in Deliver's
        /// result.
        /// </summary>
        private readonly string offline = Path.Combine(Path.GetTempPath(), "mm-offline-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The config is written next to this assembly and is shared by every test in the class.
        /// </summary>
        private readonly string agentPath = typeof(MailMonitor).Assembly.Location;

        public MailMonitorTests()
        {
            Directory.CreateDirectory(offline);
            // A closed port on this machine stands for an unreachable SQL Server.
            WriteAgentConfig("Data Source=localhost,1;Initial Catalog=MSESEmailMonitor;User ID=sa;Password=none;Connect Timeout=2", offline);
        }

        public void Dispose()
        {
            Directory.Delete(offline, true);
        }

        /// <summary>
        /// A file of the checkout, found from the test's folder upwards.
        /// </summary>
        internal static string RepoFile(params string[] parts)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs until a folder holds "stubs". Past the root, GetDirectoryName gives null and
            // Path.Combine throws ArgumentNullException.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                // Trimming the trailing separator keeps GetDirectoryName from returning the same
                // folder.
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return Path.Combine(new[] { dir }.Concat(parts).ToArray());
        }

        private static string Sample(string name)
        {
            return RepoFile("stubs", "TransportHost", "samples", name);
        }

        private void WriteAgentConfig(string connectionString, string offlineDirectory)
        {
            // Values are spliced in unescaped, so they must hold no quotes, ampersands or angle
            // brackets.
            File.WriteAllText(agentPath + ".config", "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings>" +
                "<add key=\"SQL Connection String\" value=\"" + connectionString + "\" />" +
                "<add key=\"Offline Directory\" value=\"" + offlineDirectory + "\" /></appSettings></configuration>");
        }

        private Email[] Deliver(params string[] samples)
        {
            // A new agent is loaded for each call, after the config has been written.
            var agent = TransportHost.Program.CreateAgent(agentPath, "TeltaTia.MailMonitor");
            foreach (string sample in samples)
            {
                // ip_address is expected to record this sender address.
                TransportHost.Program.Deliver(agent, IPAddress.Parse("192.0.2.20"), File.ReadAllBytes(Sample(sample)));
            }
            // With the database unreachable, every message ends up as a file here. Sorting by
            // subject fixes the order, so "Lunch on Friday" comes before "Quarterly figures".
            return Directory.GetFiles(offline).Select(EssMailAgent.ReadOffline).OrderBy(email => email.subject).ToArray();
        }

        [Fact]
        public void AgentRecordsMessageWithAttachmentOffline()
        {
            Email email = Deliver("attachment.eml").Single();

            Assert.Equal("carol@example.org", email.from_user);
            Assert.Equal("example.org", email.domain);
            Assert.Equal("bob@contoso.local;dave@contoso.local", email.to_users);
            Assert.Equal("erin@contoso.local", email.cc_users);
            Assert.Null(email.bcc_users);
            Assert.Equal("Quarterly figures", email.subject);
            Assert.Equal(new DateTime(2026, 12, 14, 10, 2, 0), email.date_sent);
            Assert.True((DateTime.Now - email.date_received).TotalMinutes < 5);
            Assert.Equal("<figures-7@example.org>", email.message_id);
            Assert.Equal("<figures-6@contoso.local>", email.in_reply_to);
            Assert.Equal("<figures-5@example.org> <figures-6@contoso.local>", email.references);
            Assert.Equal("Quarterly figures", email.thread_topic);
            Assert.Equal(new Guid("0f8fad5b-d9cb-469f-a165-70867728950e"), email.thread_index);
            Assert.Equal(1, email.priority);
            Assert.Equal("carol@example.org", email.disposition_to);
            Assert.Equal(2, email.route.Split('\n').Length);
            Assert.StartsWith("from relay.example.org", email.route);
            Assert.Equal("multipart/mixed", email.content_type);
            Assert.Equal("iso-8859-1", email.encoding);
            Assert.Equal("192.0.2.20", email.ip_address);
            byte[] mime = File.ReadAllBytes(Sample("attachment.eml"));
            // The whole MIME is kept byte for byte, and original_size is its length.
            Assert.Equal(mime, email.message_content);
            Assert.Equal(mime.Length, email.original_size);
            Assert.Equal(1, email.attachments);
            Assert.Equal(new[] { "text/csv" }, email.attachment_content_types);
            Assert.Equal(new[] { "figures.csv" }, email.attachment_file_names);
            Assert.Equal("Quarter,Revenue\r\nQ1,1200\r\nQ2,1350\r\n", System.Text.Encoding.ASCII.GetString(email.attachment_contents[0]));
            Assert.Equal(email.attachment_contents[0].Length, email.attachments_size);
        }

        [Fact]
        public void HeadersTheMessageLacksKeepTheirDefaults()
        {
            // Index 0 is plain.eml, by subject order.
            Email email = Deliver("plain.eml", "attachment.eml")[0];

            Assert.Equal("Lunch on Friday", email.subject);
            Assert.Null(email.cc_users);
            Assert.Null(email.in_reply_to);
            Assert.Null(email.references);
            Assert.Null(email.thread_topic);
            Assert.Equal(Guid.Empty, email.thread_index);
            Assert.Equal(0, email.priority);
            Assert.Null(email.disposition_to);
            Assert.Equal(0, email.attachments);
            Assert.Null(email.attachment_file_names);
        }

        [Fact]
        public void AgentNeverThrowsWhenNeitherDatabaseNorOfflineDirectoryWork()
        {
            // Both the database and an offline folder two levels short of existing fail. Delivery
            // must still return, with no file written.
            WriteAgentConfig("Data Source=localhost,1;Connect Timeout=2", Path.Combine(offline, "missing", "deeper"));

            Assert.Empty(Deliver("plain.eml"));
        }

        [Fact]
        public void OfflineFileReadsBackThroughTheBinder()
        {
            Email email = new Email { from_user = "a@b.c", subject = "s", thread_index = Guid.NewGuid(), attachment_file_names = new[] { "x.txt" } };
            email.property_bag["k"] = 3;
            string file = Path.Combine(offline, "one.email");
            using (FileStream stream = File.Create(file))
            {
                // Written with BinaryFormatter directly, then read the way the agent's offline
                // files are.
                new BinaryFormatter().Serialize(stream, email);
            }

            Email read = EssMailAgent.ReadOffline(file);

            Assert.Equal(email.from_user, read.from_user);
            Assert.Equal(email.subject, read.subject);
            Assert.Equal(email.thread_index, read.thread_index);
            Assert.Equal(email.attachment_file_names, read.attachment_file_names);
            Assert.Equal(3, read.property_bag["k"]);
        }

        [Theory]
        [InlineData("MailMonitor, Version=1.0.0.0", "TeltaTia.Email", typeof(Email))]
        [InlineData("NoSuchAssembly, Version=1.0.0.0", "System.Int32", typeof(int))]
        [InlineData("NoSuchAssembly", "TeltaTia.NoSuchType", null)]
        [InlineData("MailMonitor", "System.Int32", null)]
        public void BinderLooksInLoadedAssemblyElseFallsBackToTypeGetType(string assembly, string type, Type expected)
        {
            // An unknown assembly falls back to Type.GetType, which finds System.Int32. Under the
            // MailMonitor name, a type that assembly lacks gives null instead.
            Assert.Equal(expected, new Binder().BindToType(assembly, type));
        }
    }
}

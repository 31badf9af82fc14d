/*
 * End-to-end tests that seed change entries over SQL, run the alert service and inspect both the
 * mails the SMTP server stored and the Alerts rows. The constructor starts both processes, waits
 * until their ports accept connections, and then overrides the service's settings through
 * reflection. A run is Start followed by Stop on a subclass that exposes the protected service
 * handlers. The tests check that every change is mailed exactly once, including changes added
 * while the service runs, runs that outlast the timer interval, and deliveries that fail while the
 * SMTP server is down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CtxConfigAlert;
using Microsoft.Win32;
using Xunit;

namespace SBend.Tests
{
    // Each test starts the SQL Server stand-in on a fresh file and an SMTP server that writes a
    // Maildir, on ports of their own.
    public class ServiceTests : IDisposable
    {
        const string ConnectionString = "Data Source=127.0.0.1,14331;Initial Catalog=ConfigLogging;User ID=ConfigLogging;Password=ConfigLogging";
        const int StubPort = 14331, SmtpPort = 2526;

        /// <summary>
        /// A new GUID per test instance keeps the database file, the Maildir and the registry of
        /// separate tests apart.
        /// </summary>
        readonly string work = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly Process stub;
        Process smtp;

        /// <summary>
        /// The `new` Stop hides the base Stop so a test can call OnStop directly.
        /// </summary>
        class Service : CtxConfigAlertService
        {
            public void Start() { OnStart(new string[0]); }
            public new void Stop() { OnStop(); }
        }

        public ServiceTests()
        {
            Directory.CreateDirectory(work);
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/sqlserver.py");
            stub = Start("python3", "\"" + script + "\" " + StubPort + " \"" + work + "/ConfigLogging.db\"", StubPort);
            StartSmtp();

            // Mono reads settings from the entry assembly's config, which a test run does not have
            ApplicationSettingsBase settings = (ApplicationSettingsBase)typeof(CtxConfigAlertService).Assembly.GetType("SBend.Properties.Settings").GetProperty("Default").GetValue(null);
            settings["ConfigLoggingConnectionString"] = ConnectionString;
            settings["SMTPServer"] = "127.0.0.1";
            settings["SMTPPort"] = SmtpPort;
        }

        public void Dispose()
        {
            // ClearAllPools drops pooled connections to the killed stub so that the next test
            // starts without them.
            stub.Kill();
            smtp.Kill();
            SqlConnection.ClearAllPools();
            Directory.Delete(work, true);
        }

        /// <summary>
        /// Polls the port every 100 ms. When i reaches 100 the filter fails and the 101st
        /// SocketException propagates, so a port that never opens fails the test after about 10
        /// seconds.
        /// </summary>
        static Process Start(string program, string arguments, int port)
        {
            Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false });
            for (int i = 0; ; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return process;
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        void StartSmtp()
        {
            // The Mailbox handler stores each message as a file in the Maildir under work/mail;
            // new messages land in mail/new.
            smtp = Start("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:" + SmtpPort + " -c aiosmtpd.handlers.Mailbox \"" + work + "/mail\"", SmtpPort);
        }

        /// <summary>
        /// The object row reuses id as Object_RecordID, so each entry gets exactly one object.
        /// </summary>
        static void AddChange(int id, DateTime utc, string user, string objectName)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                SqlCommand entry = new SqlCommand("INSERT INTO CtxLog_AdminTask_LogEntry (LogEntry_RecordID, [DateTime], LogonUserName) VALUES (@id, @when, @user)", conn);
                entry.Parameters.AddWithValue("@id", id);
                entry.Parameters.AddWithValue("@when", utc);
                entry.Parameters.AddWithValue("@user", user);
                entry.ExecuteNonQuery();
                SqlCommand obj = new SqlCommand("INSERT INTO CtxLog_AdminTask_Object (Object_RecordID, LogEntry_RecordID, ObjectName) VALUES (@id, @id, @name)", conn);
                obj.Parameters.AddWithValue("@id", id);
                obj.Parameters.AddWithValue("@name", objectName);
                obj.ExecuteNonQuery();
            }
        }

        static List<int> Alerted()
        {
            List<int> ids = new List<int>();
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                // Only rows with Processed = 1 count, sorted so that tests can compare them to an
                // ordered array.
                SqlDataReader reader = new SqlCommand("SELECT LogEntry_RecordID FROM Alerts WHERE Processed = 1 ORDER BY LogEntry_RecordID", conn).ExecuteReader();
                while (reader.Read())
                    ids.Add(reader.GetInt32(0));
            }
            return ids;
        }

        // the HTML bodies of the mails the SMTP server received
        List<string> Mails()
        {
            string received = Path.Combine(work, "mail/new");
            if (!Directory.Exists(received))
                return new List<string>();
            return Directory.GetFiles(received).Select(file =>
            {
                string mail = File.ReadAllText(file).Replace("\r\n", "\n");
                // The body is taken from the first blank line onward and decoded as base64; the
                // leading newlines pass because FromBase64String ignores whitespace.
                return Encoding.UTF8.GetString(Convert.FromBase64String(mail.Substring(mail.IndexOf("\n\n"))));
            }).ToList();
        }

        /// <summary>
        /// Tests that assert right after Run expect every pending change to have been handled by
        /// the time Stop returns.
        /// </summary>
        static void Run()
        {
            Service service = new Service();
            service.Start();
            service.Stop();
        }

        [Fact]
        public void EachChangeIsMailedOnceAndRecorded()
        {
            DateTime first = new DateTime(2026, 3, 1, 8, 15, 0);
            DateTime second = new DateTime(2026, 3, 2, 17, 40, 0);
            AddChange(1, first, @"CORP\alice", "Farm policy Printing");
            AddChange(2, second, @"CORP\bob", "Server XA01");

            Run();

            List<string> mails = Mails();
            Assert.Equal(2, mails.Count);
            string alice = Assert.Single(mails, m => m.Contains("Farm policy Printing"));
            Assert.Contains(@"CORP\alice", alice);
            // The stored DateTime is read as UTC and converted to local time with the default
            // format, for example 08:15 UTC shown in the machine's zone.
            Assert.Contains(DateTime.SpecifyKind(first, DateTimeKind.Utc).ToLocalTime().ToString(), alice);
            string bob = Assert.Single(mails, m => m.Contains("Server XA01"));
            Assert.Contains(@"CORP\bob", bob);
            Assert.Contains(DateTime.SpecifyKind(second, DateTimeKind.Utc).ToLocalTime().ToString(), bob);
            Assert.Equal(new[] { 1, 2 }, Alerted());

            // A second run finds no entry outside Alerts, so the mail count stays at 2.
            Run();
            Assert.Equal(2, Mails().Count);
        }

        [Fact]
        public void ChangeAddedWhileRunningIsMailedOnALaterTick()
        {
            Service service = new Service();
            service.Start();
            AddChange(7, DateTime.UtcNow, "admin", "Application Notepad");

            // Waits up to 50 × 200 ms = 10 s for the timer to alert the entry added after Start.
            for (int i = 0; i < 50 && Alerted().Count == 0; i++)
                Thread.Sleep(200);
            service.Stop();

            Assert.Equal(new[] { 7 }, Alerted());
            Assert.Contains("Application Notepad", Assert.Single(Mails()));
        }

        [Fact]
        public void TickDuringALongRunMailsNoChangeTwice()
        {
            // enough changes that the first run outlasts the 2 second interval
            for (int id = 1; id <= 150; id++)
                AddChange(id, DateTime.UtcNow, "admin", "Server XA" + id);

            Run();

            // 150 mails for 150 rows show that an overlapping tick did not send any change a
            // second time.
            Assert.Equal(150, Alerted().Count);
            Assert.Equal(150, Mails().Count);
        }

        [Fact]
        public void UndeliveredChangeIsMailedOnTheNextRun()
        {
            AddChange(3, DateTime.UtcNow, "admin", "Load evaluator");
            smtp.Kill();
            // WaitForExit ensures the port is closed before the run tries to deliver.
            smtp.WaitForExit();

            Run();
            // A failed delivery must leave no Processed row, so the entry is still pending.
            Assert.Empty(Alerted());

            // The new server writes to the same Maildir, which still holds no messages.
            StartSmtp();
            Run();
            Assert.Equal(new[] { 3 }, Alerted());
            Assert.Contains("Load evaluator", Assert.Single(Mails()));
        }

        [Fact]
        public void InstallWritesTheDescriptionUnderTheServiceKey()
        {
            // Mono's file registry; Windows' service control manager would have made the key
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(work, "registry"));
            const string key = "System\\CurrentControlSet\\Services\\Citrix Change Alerts (S-Bend)";
            // The key is created first so that Install has a service key to write into.
            Registry.LocalMachine.CreateSubKey(key).Close();

            new ProjectInstaller().Install(new Hashtable());

            Assert.StartsWith("Project S-Bend sends alerts", (string)Registry.LocalMachine.OpenSubKey(key).GetValue("Description"));
        }
    }
}

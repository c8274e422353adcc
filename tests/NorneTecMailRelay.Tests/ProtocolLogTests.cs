/*
 * Tests the SMTP protocol log in each output format by sending one message and reading the log
 * back. The file formats write a single file in the protocol folder, and its two-letter name
 * prefix depends on the format. The ODBC format inserts rows through a SQLite ODBC driver into a
 * table the test creates first. In every case the one session yields seven entries.
 */
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using Xunit;

namespace NorneTec.MailRelay.Tests
{
    public class ProtocolLogTests
    {
        private static void SendOne(TestRelay relay)
        {
            using (var s = relay.Connect())
            {
                Assert.StartsWith("250 2.6.0", s.SendMail("a@example.org", new[] { "b@relay.test" }, "logged"));
                // QUIT is sent explicitly so that its command and reply are logged as part of the
                // seven entries.
                s.Send("QUIT");
            }
        }

        /// <summary>
        /// Each row gives the format name, the expected file-name prefix, the start of the MAIL
        /// line and a fragment holding the MAIL command and its reply.
        /// </summary>
        [Theory]
        [InlineData("W3C", "ex", "127.0.0.1 client.test SMTPSVC1 ", " MAIL FROM:<a@example.org> 250 ")]
        [InlineData("NCSA", "nc", "127.0.0.1 - client.test [", "\"MAIL FROM:<a@example.org> SMTP\" 250 ")]
        [InlineData("IIS", "in", "127.0.0.1, client.test, ", ", MAIL, -, FROM:<a@example.org>,")]
        public void FileFormatsRecordEveryReply(string format, string prefix, string start, string mail)
        {
            using (var relay = new TestRelay((c, vs) => vs.Logging.Format = format).Start())
            {
                SendOne(relay);
                string[] files = Directory.GetFiles(relay.Folder("protocol"));
                Assert.Equal(prefix, Path.GetFileName(Assert.Single(files)).Substring(0, 2));
                List<string> lines = null;
                // The reply to QUIT reaches the client just before its line reaches the log.
                TestRelay.WaitFor(() => (lines = File.ReadAllLines(files[0]).Where(l => !l.StartsWith("#")).ToList()).Count == 7, "7 lines");
                Assert.Contains(lines, l => l.Contains(start) && l.Contains(mail));
                foreach (string verb in new[] { "EHLO", "RCPT", "DATA", "QUIT" }) Assert.Contains(lines, l => l.Contains(verb));
                // Only the W3C format writes a #Fields directive that names the columns.
                if (format == "W3C") Assert.Contains("#Fields: date time c-ip", File.ReadAllText(files[0]));
            }
        }

        [Fact]
        public void OdbcFormatInsertsRowsThroughTheSqliteDriver()
        {
            // A temporary file serves as the SQLite database, and the finally block deletes it.
            string db = Path.GetTempFileName();
            string cs = "Driver=SQLite3;Database=" + db;
            try
            {
                using (var conn = new OdbcConnection(cs))
                {
                    conn.Open();
                    using (OdbcCommand cmd = conn.CreateCommand())
                    {
                        // The table is created before the relay starts, with the columns that are
                        // read back below.
                        cmd.CommandText = "CREATE TABLE InternetLog (ClientHost varchar(255), username varchar(255), LogTime datetime,"
                            + " service varchar(255), machine varchar(255), serverip varchar(50), processingtime int, bytesrecvd int,"
                            + " bytessent int, servicestatus int, win32status int, operation varchar(255), target varchar(255), parameters varchar(255))";
                        cmd.ExecuteNonQuery();
                    }
                    // The relay is disposed before the SELECT, so the session has ended by the
                    // time the rows are counted.
                    using (var relay = new TestRelay((c, vs) => { vs.Logging.Format = "ODBC"; vs.Logging.OdbcConnectionString = cs; }).Start())
                        SendOne(relay);
                    var rows = new List<string>();
                    using (OdbcCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT ClientHost, username, service, operation, parameters, servicestatus FROM InternetLog";
                        using (OdbcDataReader r = cmd.ExecuteReader())
                            while (r.Read()) rows.Add(string.Join("|", Enumerable.Range(0, 6).Select(i => r.GetValue(i).ToString())));
                    }
                    Assert.Equal(7, rows.Count);
                    // The first row records the connection itself: no user name yet, operation
                    // +Connect and the 220 greeting as status.
                    Assert.Equal("127.0.0.1|-|SMTPSVC1|+Connect|-|220", rows[0]);
                    Assert.Contains("127.0.0.1|client.test|SMTPSVC1|MAIL|FROM:<a@example.org>|250", rows);
                }
            }
            finally { File.Delete(db); }
        }
    }
}

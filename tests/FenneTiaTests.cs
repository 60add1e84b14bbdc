/*
 * Integration tests against a local MySQL sales database, the FenneTia program run under Mono and
 * the Android document server on a loopback port. Each test uses orders numbered 9000 to 9999,
 * which are deleted before and after it, and checks program output, event log entries or a queue.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using MySql.Data.MySqlClient;
using SaleDBConnector;
using SYTAREXClientAndroidConnector;
using SYTAREXLib;
using Xunit;

namespace Tests
{
    public class FenneTiaTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test opens its own connection here and
        /// closes it in Dispose.
        /// </summary>
        private CSaleDBConnector sale = new CSaleDBConnector("127.0.0.1", "salesdb", "sales_user", "<db-password>");

        public FenneTiaTests()
        {
            DeleteOrders();
        }

        public void Dispose()
        {
            DeleteOrders();
            sale.connection.Close();
        }

        private void DeleteOrders()
        {
            // The reader is disposed at once, as the connector needs it closed before the next
            // command.
            using (sale.ExecuteReader("DELETE FROM orcament WHERE numlanc BETWEEN 9000 AND 9999")) { }
        }

        private void AddItem(int numlanc, DateTime when, string aberto, int terminal)
        {
            using (sale.ExecuteReader("INSERT INTO orcament (numlanc, data, hora, aberto, terminal) VALUES (?numlanc, ?data, ?hora, ?aberto, ?terminal)",
                new MySqlParameter("?numlanc", numlanc), new MySqlParameter("?data", when.ToString("yyyy-MM-dd")),
                new MySqlParameter("?hora", when.ToString("HH:mm:ss")), new MySqlParameter("?aberto", aberto), new MySqlParameter("?terminal", terminal))) { }
        }

        private static string[] RunFenneTia()
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "FenneTia.exe") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
            using (Process process = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full pipe cannot stall the
                // process.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Trimming drops Windows '\r' and empty lines are removed, so indexes count only
                // lines with text.
                return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToArray();
            }
        }

        [Fact]
        public void Main7ListsOnlyRecentClosedOrdersOfTerminal1()
        {
            DateTime minuteAgo = DateTime.Now.AddMinutes(-1);
            AddItem(9001, minuteAgo, "N", 1);
            // A duplicate of 9001; with 9002 still open, 9003 on terminal 2 and 9004 an hour old,
            // the output should hold just one time, that of 9001.
            AddItem(9001, minuteAgo, "N", 1);
            AddItem(9002, DateTime.Now, "S", 1);
            AddItem(9003, DateTime.Now, "N", 2);
            AddItem(9004, DateTime.Now.AddHours(-1), "N", 1);

            string[] lines = RunFenneTia();
            Assert.Equal("True", lines[2]);
            // Both sides are reduced to the second, since hora keeps no fractions.
            Assert.Equal(new[] { minuteAgo.ToString("yyyy-MM-dd HH:mm:ss") }, lines.Skip(3).Select(l => DateTime.Parse(l).ToString("yyyy-MM-dd HH:mm:ss")));

            DeleteOrders();
            lines = RunFenneTia();
            Assert.Equal(new[] { "False" }, lines.Skip(2));
        }

        [Fact]
        public void LinkerDBMonitorReportsANewlyClosedOrderOnce()
        {
            // One second back, so entries from earlier runs are not counted.
            DateTime since = DateTime.Now.AddSeconds(-1);
            LinkerDBMonitor monitor = new LinkerDBMonitor("127.0.0.1", "salesdb", "sales_user", "<db-password>", 300, 1, true, true, null, 9010);
            monitor.Start();
            AddItem(9010, DateTime.Now, "N", 1);
            AddItem(9011, DateTime.Now, "N", 1);
            AddItem(9012, DateTime.Now, "N", 2);

            Assert.True(Helpers.WaitFor(() => Helpers.EventLogCount(since, "Pedido 9011 fechado") > 0));
            // Another second of monitor polls before checking that 9011 was reported once; 9010,
            // the number passed to the monitor, and 9012, on terminal 2, should not appear.
            System.Threading.Thread.Sleep(1000);
            Assert.Equal(1, Helpers.EventLogCount(since, "Pedido 9011 fechado"));
            Assert.Equal(0, Helpers.EventLogCount(since, "Pedido 9010 fechado"));
            Assert.Equal(0, Helpers.EventLogCount(since, "Pedido 9012 fechado"));
            monitor.Stop();
        }

        [Fact]
        public void AndroidServerQueuesTheDocumentItIsSent()
        {
            SYTAREXQueue queue = SYTAREXQueue.Create("android");
            new SYTAREXClientAndroidServer("127.0.0.1", 9137).Start();

            // Retried because the server thread may not be listening yet; a refused connection
            // throws SocketException and counts as not ready.
            Assert.True(Helpers.WaitFor(() =>
            {
                try
                {
                    using (TcpClient client = new TcpClient("127.0.0.1", 9137))
                    {
                        byte[] document = Encoding.UTF8.GetBytes("txt/cliente\n123.456.789-00;Maria");
                        // The first line is the format; disposing the client closes its side,
                        // which ends the server's ReadToEnd.
                        client.GetStream().Write(document, 0, document.Length);
                    }
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }));
            Assert.True(Helpers.WaitFor(() => queue.Size() == 1));
            SYTAREXQueueItem item;
            queue.TryPeek(out item);
            Assert.Equal("txt/cliente", item.format);
            Assert.Equal("123.456.789-00;Maria", item.RawSource);
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using COMPANYTECDT433Connector;
using SYTAREXLib;
using Xunit;

namespace Tests
{
    public class MIBCTerminalServerTests
    {
        [Fact]
        public void TerminalMakesASaleThroughItsOwnQueue()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // A GUID-named folder per run keeps sale files left by earlier runs out of the
            // single-file check on MIBC_* below.
            string salesdir = Path.Combine(Path.GetTempPath(), "sales-" + Guid.NewGuid());
            Directory.CreateDirectory(salesdir);
            // The line keyed 04 carries 123456, which is the value expected in the saved sale once
            // 04 is typed.
            File.WriteAllText(Path.Combine(salesdir, "totals.txt"), "03 500\n04 123456\n");
            Environment.SetEnvironmentVariable("COMPANYTEC_TOTALS", Path.Combine(salesdir, "totals.txt"));
            MIBCTerminalServer server = new MIBCTerminalServer(dir + @"\Dll\pmtg.dll", new COMPANYTECDT433(dir + @"\Dll\companytec.dll", "127.0.0.1"));
            server.savedsalesdir = salesdir;
            server.Start();

            StringBuilder display = new StringBuilder();
            using (TcpClient terminal = new TcpClient("127.0.0.1", 6550))
            {
                NetworkStream stream = terminal.GetStream();
                // Drains every readable byte in 256-byte chunks and polls through Helpers.WaitFor
                // until the accumulated text holds the wanted string. display is never cleared, so
                // each check sees every screen sent so far.
                Func<string, bool> shows = text => Helpers.WaitFor(() =>
                {
                    while (stream.DataAvailable)
                    {
                        byte[] buffer = new byte[256];
                        display.Append(Encoding.UTF8.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)));
                    }
                    return display.ToString().Contains(text);
                });
                Assert.True(shows("2 - Sem Fidelização"));
                // Single over the non-null slots proves that exactly one queue exists for this one
                // connection.
                SYTAREXQueue queue = server.terminaliccqueues.Single(q => q != null);
                Assert.True(queue.isRunning);

                stream.Write(Encoding.ASCII.GetBytes("92"), 0, 2);
                Assert.True(shows("Bico:"));
                stream.Write(Encoding.ASCII.GetBytes("04"), 0, 2);
                Assert.True(shows("Aguarde..."));
                Assert.True(Helpers.WaitFor(() => Directory.GetFiles(salesdir, "MIBC_*").Length == 1));
                Assert.Equal("2;04;123456", File.ReadAllText(Directory.GetFiles(salesdir, "MIBC_*").Single()));
                // The whole display history is searched, so this text must not have been sent at
                // any point during the sale.
                Assert.DoesNotContain("Opção 9", display.ToString());

                terminal.Close();
                // The queue captured earlier must report stopped after the server clears every
                // slot.
                Assert.True(Helpers.WaitFor(() => server.terminaliccqueues.All(q => q == null)));
                Assert.False(queue.isRunning);
            }
            server.Stop();
        }
    }
}

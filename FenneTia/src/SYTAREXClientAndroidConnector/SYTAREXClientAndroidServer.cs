using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SYTAREXLib;
using ETUtil;

namespace SYTAREXClientAndroidConnector {
	/// <summary>
	/// TCP server for the Android client, on its own thread. Each connection sends one document:
	/// its format on the first line, its text after it, and closes its side; the document goes
	/// into SYTAREXQueue.mainQueue, which is restored from its store first when there is none yet.
	/// </summary>
	public class SYTAREXClientAndroidServer {
		public string ip { get; protected set; }
		public int port { get; protected set; }
		public bool isRunning { get; protected set; }
		public Thread thread { get; protected set; }

		public SYTAREXClientAndroidServer(string ip, int port) {
			this.ip = ip;
			this.port = port;
			isRunning = false;
			this.thread = new Thread(new ThreadStart(Run));
			this.thread.IsBackground = true;
		}

		public void Run() {
			if (SYTAREXQueue.mainQueue == null) {
				SYTAREXQueue.createAndLoadFromStore();
			}
			TcpListener listener = new TcpListener(IPAddress.Parse(ip), port);
			listener.Start();
			while (isRunning) {
				using (TcpClient client = listener.AcceptTcpClient()) {
					try {
						StreamReader sr = new StreamReader(client.GetStream(), Encoding.UTF8);
						string format = sr.ReadLine();
						SYTAREXQueue.mainQueue.EnqueueStr(format, null, sr.ReadToEnd(), null);
					} catch (Exception e) {
						EventLogHelper.LogEvent(9001, System.Diagnostics.EventLogEntryType.Error, string.Format("ANDROID DOCUMENT ERROR: {0}\r\n{1}", e.Message, e.StackTrace));
					}
				}
			}
		}

		public void Start() {
			if (this.isRunning)
				return;
			this.isRunning = true;
			thread.Start();
		}

		public void Join() {
			thread.Join();
		}
	}
}

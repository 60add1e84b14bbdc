/*
 * A polling thread owns one lazily opened CSaleDBConnector and the reported set. Run drives
 * ReportClosedOrders once per period and drops the connection after any failure, so the next pass
 * reconnects. Start must come before Join or Stop, and Stop returns only after the current sleep
 * and reading end. The thread is not a background thread, so a running monitor keeps the process
 * alive.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using ETUtil;

namespace SaleDBConnector {
	/// <summary>
	/// Database counterpart of LinkerMonitor: every period ms it reads, with Main7's SQL, the orders
	/// closed on its terminal whose latest item lies within the last two minutes, and reports each
	/// order not reported yet to the event log and as a balloon, per the two switches. Orders up to
	/// lastnumlanc count as reported already.
	/// </summary>
	public class LinkerDBMonitor {
		public const string closedOrdersSql = "SELECT o.numlanc, c.cpf, COUNT(o.orcament_id) nitens,  MAX(CONVERT(CONCAT(o.data, ' ', o.hora), DATETIME)) datahora FROM orcament o LEFT JOIN clientes c ON o.clientes_id = c.clientes_id WHERE o.aberto = 'N' AND terminal = ?terminal GROUP BY o.numlanc, c.cpf, o.terminal HAVING datahora > ?datahora ORDER BY datahora ASC";

		public bool isRunning { get; protected set; }
		public Thread thread { get; protected set; }
		public NotifyIcon notifyIcon { get; protected set; }
		public string server { get; protected set; }
		public string database { get; protected set; }
		public string user { get; protected set; }
		public string password { get; protected set; }
		public int period { get; protected set; }
		public int terminal { get; protected set; }
		public bool notifyOrders { get; protected set; }
		public bool eventLogOrders { get; protected set; }
		public long lastnumlanc { get; protected set; }
		public HashSet<long> reported { get; protected set; }

		/// <summary>
		/// A lastnumlanc of 0 lets every positive order number through, and a null notifyIcon only
		/// turns balloons off.
		/// </summary>
		public LinkerDBMonitor(string server, string database, string user, string password, int period, int terminal, bool notifyOrders, bool eventLogOrders, NotifyIcon notifyIcon, long lastnumlanc) {
			isRunning = false;
			this.thread = new Thread(new ThreadStart(Run));
			this.server = server;
			this.database = database;
			this.user = user;
			this.password = password;
			this.period = period;
			this.terminal = terminal;
			this.notifyOrders = notifyOrders;
			this.eventLogOrders = eventLogOrders;
			this.notifyIcon = notifyIcon;
			this.lastnumlanc = lastnumlanc;
			this.reported = new HashSet<long>();
		}

		private void ReportClosedOrders(CSaleDBConnector sale) {
			// The reader is disposed before the next pass, which CSaleDBConnector needs before
			// another command runs on the same connection.
			using (MySqlDataReader rd = sale.ExecuteReader(closedOrdersSql,
				new MySqlParameter("?datahora", DateTime.Now.AddMinutes(-2.0).ToString("yyyy-MM-dd HH:mm:ss")),
				new MySqlParameter("?terminal", terminal))) {
				while (rd.Read()) {
					long numlanc = Convert.ToInt64(rd[0]);
					// With a period of 5000 ms, an order stays in the two-minute window for about
					// 24 passes; the set reports it only on the first, and also skips a second row
					// for the same order under another cpf.
					if (numlanc <= lastnumlanc || !reported.Add(numlanc)) {
						continue;
					}
					string text = string.Format("Pedido {0} fechado no terminal {1}: cpf {2}, {3} itens, {4}", numlanc, terminal, rd[1], rd[2], rd[3]);
					if (eventLogOrders) {
						// Level 1 meets the default threshold of 1, so orders are logged unless
						// EventLogDebugLevel is raised above it.
						EventLogHelper.DebugLogEvent(1, 301, System.Diagnostics.EventLogEntryType.Information, text);
					}
					if (notifyOrders && notifyIcon != null) {
						notifyIcon.Visible = true;
						notifyIcon.BalloonTipTitle = "Pedido fechado";
						notifyIcon.BalloonTipText = text;
						notifyIcon.ShowBalloonTip(1000);
					}
				}
			}
		}

		/// <summary>
		/// A failed reading is logged and tried again after the next period.
		/// </summary>
		public void Run() {
			CSaleDBConnector sale = null;
			while (isRunning) {
				try {
					if (sale == null) {
						sale = new CSaleDBConnector(server, database, user, password);
					}
					ReportClosedOrders(sale);
				} catch (Exception e) {
					// Dropping the connector makes the next pass open a fresh connection.
					sale = null;
					EventLogHelper.DebugLogEvent(200, 151, System.Diagnostics.EventLogEntryType.Error, e.Message);
				}
				// Sleeping after failures too keeps a down server from being retried more than
				// once per period.
				Thread.Sleep(period);
			}
			if (sale != null) {
				sale.connection.Close();
			}
		}

		public void Start() {
			if (this.isRunning)
				return;
			// The guard is needed because a Thread can be started only once.
			this.isRunning = true;
			thread.Start();
		}

		public void Stop() {
			this.isRunning = false;
			thread.Join();
		}

		public void Join() {
			thread.Join();
		}
	}
}

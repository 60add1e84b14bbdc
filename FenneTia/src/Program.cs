/*
 * Main runs only Main7, which reads recent closed orders for terminal 1 from the MySQL sales
 * database and prints their latest timestamps. The other MainN methods are separate routines, each
 * driving one connector: a database monitor, a sales database reader, an Android client server, a
 * DT433 library and an MT-720 terminal menu loop.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using MySql.Data.MySqlClient;

using System.Text;
using System.Threading;
using SaleDBConnector;
using SYTAREXClientAndroidConnector;
using COMPANYTECDT433Connector;
using GERTECMT720Connector;

namespace FenneTia {
	internal class Program {
		private static void Main(string[] args) {
			Main7(args);
		}

		private static void Main7(string[] args) {
			MySqlConnection conn = null;
			try {
				// The server comes from the salesdb.server app setting, and the format indices put
				// the database name at {1}; with pooling off, Close ends the physical connection.
				string connString = string.Format("server={0};user id={2}; password={3}; database={1}; pooling=false; SslMode=None", System.Configuration.ConfigurationManager.AppSettings["salesdb.server"], "salesdb", "sales_user", "<db-password>");
				conn = new MySqlConnection(connString);
				conn.Open();

				MySqlCommand cm = conn.CreateCommand();
				// Closed rows (aberto = 'N') are grouped per numlanc and cpf, with item counts and
				// the latest date plus hora as datahora; the LEFT JOIN keeps orders without a
				// client, giving a null cpf.
				cm.CommandText = "SELECT o.numlanc, c.cpf, COUNT(o.orcament_id) nitens,  MAX(CONVERT(CONCAT(o.data, ' ', o.hora), DATETIME)) datahora FROM orcament o LEFT JOIN clientes c ON o.clientes_id = c.clientes_id WHERE o.aberto = 'N' AND terminal = ?terminal GROUP BY o.numlanc, c.cpf, o.terminal HAVING datahora > ?datahora ORDER BY datahora ASC";
				// The cutoff is two minutes before now, so 10:05:00 gives 10:03:00, sent as text
				// that MySQL compares against datahora.
				DateTime datahora = DateTime.Now.AddMinutes(-2.0);
				Console.WriteLine(datahora);
				cm.Parameters.AddWithValue("?datahora", datahora.ToString("yyyy-MM-dd HH:mm:ss"));
				cm.Parameters.AddWithValue("?terminal", 1);

				Console.WriteLine(cm.CommandText);
				MySqlDataReader rd = cm.ExecuteReader();
				Console.WriteLine(rd.HasRows);
				while (rd.Read()) {
					// Column 3 is datahora, so rows print oldest first because of the ORDER BY.
					Console.WriteLine(rd.GetDateTime(3));
				}
			} catch (Exception exc) {
				Console.Write(string.Format("ERROR: {0}\r\nSTACK TRACE:\r\n{1}", exc.Message, exc.StackTrace));
			} finally {
				// conn stays null if the constructor throws, so the null-conditional skips Close.
				conn?.Close();
			}
		}

		private static void Main6(string[] args) {
			LinkerDBMonitor monitor = new LinkerDBMonitor("192.168.0.100", "salesdb", "sales_user", "<db-password>", 5000, 1, true, true, null, 0);
			monitor.Start();
			// Join blocks the calling thread until the monitor thread ends.
			monitor.Join();
		}

		private static void Main5(string[] args) {
			CSaleDBConnector sale = new CSaleDBConnector("192.168.0.100", "salesdb", "sales_user", "<db-password>");

			MySqlDataReader rd = sale.ExecuteReader("SELECT COUNT(*) FROM clientes");
			
			while (rd.Read()) {
				Console.WriteLine(rd.GetUInt32(0));
			}
		}

		private static void Main4(string[] args) {
			SYTAREXClientAndroidServer server = new SYTAREXClientAndroidServer("0.0.0.0", 9000);
			
			server.Start();
			// The server listens on all interfaces at port 9000 and Join keeps the process alive.
			server.Join();
		}

		private static void Main3(string[] args) {
			string executingAssemblyPath = Assembly.GetEntryAssembly().Location;
			string executingAssemblyDirectory = System.IO.Path.GetDirectoryName(executingAssemblyPath);
			// The library path is built beside the executable using Windows backslash separators.
			string dllpath = string.Format(@"{0}\{1}", executingAssemblyDirectory, @"Dll\companytec.dll");

			COMPANYTECDT433Raw dt433 = new COMPANYTECDT433Raw(dllpath);
			dt433.C_OpenSocket("127.0.0.1");
			int v = dt433.C_ReadTotalsVolume("04");
			Console.WriteLine(v);
			dt433.C_CloseSocket();
		}

		private static void Main1(string[] args) {
		}

		private static void Main0(string[] args) {
			try {
				string executingAssemblyPath = Assembly.GetEntryAssembly().Location;
				string executingAssemblyDirectory = System.IO.Path.GetDirectoryName(executingAssemblyPath);

				// MT720
				string dllpath = string.Format(@"{0}\{1}", executingAssemblyDirectory, @"Dll\pmtg.dll");
				GERTECMT720RawServer device = new GERTECMT720RawServer(dllpath);

				string message = device.mt_version();
				Console.WriteLine("MT-720 Terminal Dll Version: " + message);
				

				Console.WriteLine("{0}", device.mt_startserver());

				Thread.Sleep(1000);

				int key_pressed = 0;
				// mt_getkey writes into this buffer, and only its first character is read as the
				// key.
				StringBuilder buffer = new StringBuilder(1);
				char key = '0';

				// The loop never exits normally; only an exception ends it, caught below.
				while(true) {
					//tela inicial menu de inicio
					device.mt_dispclrln(1, 1);
					device.mt_dispclrln(1, 2);
					device.mt_gotoxy(1, 1, 1);
					device.mt_dispstr(1, "1 - Com Fidelização");
					device.mt_gotoxy(1, 2, 1);
					device.mt_dispstr(1, "2 - Sem Fidelização");
				// Polls every 100 ms; keys other than 1 or 2 reset key_pressed to 0, so polling
				// continues without redrawing the menu.
				do {
					Thread.Sleep(100);
						key_pressed = device.mt_getkey(1, buffer);
					if(key_pressed > 0) {
							key = buffer.ToString().ElementAt(0);
							switch(key) {
								case '1':
								case '2':
								device.mt_dispclrln(1, 1);
								device.mt_dispclrln(1, 2);
								device.mt_gotoxy(1, 1, 1);
									device.mt_dispstr(1, $"Opção {key}");
								device.mt_gotoxy(1, 2, 1);
									device.mt_dispstr(1, "Aguarde...");
									// After the one second pause the outer loop redraws the menu.
									Thread.Sleep(1000);
									break;

								default:
									key_pressed = 0;
									key = '0';
									break;
							}
						}
					} while(key_pressed <= 0);
				}
			} catch (Exception exc) {
				Console.WriteLine("{0}\n{1}", exc.Message, exc.StackTrace);
			}
		}
	}
}

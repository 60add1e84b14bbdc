using MySql.Data.MySqlClient;

namespace SaleDBConnector {
	/// <summary>
	/// An open connection to the sales database, made with Main7's connection string.
	/// </summary>
	public class CSaleDBConnector {
		public MySqlConnection connection { get; protected set; }

		public CSaleDBConnector(string server, string database, string user, string password) {
			string connString = string.Format("server={0};user id={2}; password={3}; database={1}; pooling=false; SslMode=None", server, database, user, password);
			connection = new MySqlConnection(connString);
			connection.Open();
		}

		/// <summary>
		/// The reader must be closed before the next command on this connection.
		/// </summary>
		public MySqlDataReader ExecuteReader(string sql, params MySqlParameter[] parameters) {
			MySqlCommand cm = connection.CreateCommand();
			cm.CommandText = sql;
			cm.Parameters.AddRange(parameters);
			return cm.ExecuteReader();
		}
	}
}

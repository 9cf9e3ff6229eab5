/*
 * Base class for helpers that work on one shared SQLite connection. Commands are built with
 * positional parameters and statements run through ExectueNonQuery. Writes can be grouped between
 * BeginTransaction and CommitTransaction. The get*Field readers turn absent or empty column values
 * into "", 0 or DateTime.MinValue. escStr doubles single quotes for SQL text, and getStringField
 * turns doubled quotes back into single ones.
 */
using System;
using System.Data.SQLite;
using System.Windows.Forms;
using System.IO.Compression;

namespace WhereAreMyAircraft
{
	public class SQLiteDbHandler
	{
		protected SQLiteConnection m_dbConnection;
		protected DateTime lastUpdate;

		public SQLiteDbHandler(SQLiteConnection dbConnection) {
			m_dbConnection = dbConnection;
		}

		/// <summary>
		/// The command is disposed on return, and the affected row count is discarded.
		/// </summary>
		protected void ExectueNonQuery(string sql, params object[] values) {
			using SQLiteCommand command = Command(sql, values);
			command.ExecuteNonQuery();
		}

		/// <summary>
		/// A command whose values are bound as the parameters @p0, @p1, ... in order.
		/// </summary>
		protected SQLiteCommand Command(string sql, params object[] values) {
			SQLiteCommand command = new SQLiteCommand(sql, m_dbConnection);
			for(int i = 0; i < values.Length; i++)
				command.Parameters.Add(new SQLiteParameter("@p" + i, values[i]));
			return command;
		}

		//For increased performance when updating add and delete functions are wrapped with begin/commit
		public void BeginTransaction() {
			string sqlBegin = "BEGIN TRANSACTION";
			ExectueNonQuery(sqlBegin);
		}
		public void CommitTransaction() {
			string sqlCommit = "COMMIT";
			ExectueNonQuery(sqlCommit);
		}

		/// <summary>
		/// AutoCommit is false between BEGIN and COMMIT, so this reports whether a transaction is
		/// open.
		/// </summary>
		public bool TransactionActive() { return (!m_dbConnection.AutoCommit); }

		/// <summary>
		/// Cuts at the first NUL and doubles single quotes: "O'Hare\0x" becomes "O''Hare". A
		/// leading NUL gives "", and null stays null.
		/// </summary>
		protected string escStr(string source) {
			if(source!=null) {
				int index = source.IndexOf("\0");
				if(index == 0)
					return "";
				else if(index > 0)
					return source.Substring(0,index).Replace("'","''");
				else
					return source.Replace("'","''");
			} else
				return source;
		}

		protected string getStringField(SQLiteDataReader reader, string fieldName) {
			object obj = reader[fieldName];
			// SQL NULL comes back as DBNull, whose text is empty, so it also yields "".
			if(obj!=null)
				return obj.ToString().Replace("''", "'");
			return "";
		}

		protected string getStringField(SQLiteDataReader reader, int index) {
			object obj = reader[index];
			if(obj != null)
				return obj.ToString().Replace("''", "'");
			return "";
		}

		protected int getIntField(SQLiteDataReader reader, string fieldName) {
			object obj = reader[fieldName];
			// Text that is not a whole number, such as "3.5", makes Int32.Parse throw; only empty
			// values give 0.
			if(obj!=null && obj.ToString().Length>0)
				return Int32.Parse(obj.ToString());
			return 0;
		}

		protected double getDoubleField(SQLiteDataReader reader, string fieldName) {
			object obj = reader[fieldName];
			if(obj!=null && obj.ToString().Length>0) {
				// Unlike getIntField, unparsable text also returns 0 here.
				try {
					return Double.Parse(obj.ToString());
				}
				catch { }
			}
			return 0;
		}

		protected DateTime getDateTimeField(SQLiteDataReader reader,string fieldName) {
			try {
				object obj = reader[fieldName];
				if(obj != null && obj.ToString().Length > 0)
					return DateTime.Parse(obj.ToString());
			}
			catch(Exception ex) {
				// Logs the message and then the field name, and falls through to
				// DateTime.MinValue.
				Definitions.Instance.logIt("getDateTimeField: " + ex.Message);
				try {
					Definitions.Instance.logIt("<" + fieldName + ">");
				}
				catch { }
			}
			return DateTime.MinValue;
		}
	}
}

/*
 * Stores chat history in one SQLite file. The constructor creates the ChatMessages table if it is
 * missing, Add inserts one record, and GetMesCountPage reads one page for an account. Each call
 * opens and disposes its own connection, so no connection is held between calls.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Solredex.CC.ChatModel;

namespace Solredex.CC.ChatService
{
	/// <summary>
	/// 聊天记录（SQLite）
	/// </summary>
	public class ChatMessagesDAL
	{
		string connectionString;

		public ChatMessagesDAL(string path)
		{
			connectionString = new SqliteConnectionStringBuilder() { DataSource = path }.ToString();
			using (SqliteConnection connection = Open()) {
				SqliteCommand command = connection.CreateCommand();
				command.CommandText = "CREATE TABLE IF NOT EXISTS ChatMessages (ID INTEGER PRIMARY KEY AUTOINCREMENT, Account TEXT NOT NULL, SendTime INTEGER NOT NULL, Message BLOB NOT NULL)";
				command.ExecuteNonQuery();
			}
		}

		private SqliteConnection Open()
		{
			SqliteConnection connection = new SqliteConnection(connectionString);
			connection.Open();
			return connection;
		}

		public void Add(ChatMessageModel model)
		{
			using (SqliteConnection connection = Open()) {
				SqliteCommand command = connection.CreateCommand();
				command.CommandText = "INSERT INTO ChatMessages (Account, SendTime, Message) VALUES (@account, @sendTime, @message)";
				command.Parameters.AddWithValue("@account", model.Account);
				// SendTime is stored as DateTime ticks in an INTEGER column; GetMesCountPage
				// rebuilds it with new DateTime(ticks), which does not keep the DateTimeKind.
				command.Parameters.AddWithValue("@sendTime", model.SendTime.Ticks);
				command.Parameters.AddWithValue("@message", model.Message);
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// account 的第 page 页记录（第 0 页最新），新的在前；SunCount 为该账号的记录总数
		/// </summary>
		public List<ChatMessageModel> GetMesCountPage(int page, int pageSize, string account)
		{
			List<ChatMessageModel> list = new List<ChatMessageModel>();
			using (SqliteConnection connection = Open()) {
				SqliteCommand command = connection.CreateCommand();
				// The subquery repeats the account's total on every row, so each model on a page
				// gets the same SunCount, and an empty page returns no count. Rows with equal
				// SendTime are ordered by ID, so pages do not overlap.
				command.CommandText = "SELECT Account, SendTime, Message, (SELECT COUNT(*) FROM ChatMessages WHERE Account = @account) FROM ChatMessages"
					+ " WHERE Account = @account ORDER BY SendTime DESC, ID DESC LIMIT @pageSize OFFSET @skip";
				command.Parameters.AddWithValue("@account", account);
				command.Parameters.AddWithValue("@pageSize", pageSize);
				// Example: page 2 with pageSize 20 skips the 40 newest rows and returns rows 41 to
				// 60.
				command.Parameters.AddWithValue("@skip", page * pageSize);
				using (SqliteDataReader reader = command.ExecuteReader()) {
					while (reader.Read()) {
						list.Add(new ChatMessageModel() {
							Account = reader.GetString(0),
							SendTime = new DateTime(reader.GetInt64(1)),
							Message = (byte[])reader.GetValue(2),
							SunCount = reader.GetInt32(3)
						});
					}
				}
			}
			return list;
		}
	}
}

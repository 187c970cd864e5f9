/*
 * Stores and pages chat history in a SQLite file. Each method opens its own connection and
 * disposes it before returning, so no connection is shared between calls. The constructor creates
 * the ChatMessages table if absent, Add inserts one row, and GetMesCountPage reads one page newest
 * first together with the account's total count.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Solredex.CC.ChatModel;

namespace Solredex.CC.ChatService
{
    /// <summary>
    /// 聊天记录（SQLite 文件 msg.db）
    /// </summary>
    public class ChatMessagesDAL
    {
        private readonly string connectionString;

        /// <summary>
        /// 打开数据库文件，没有表时建表
        /// </summary>
        public ChatMessagesDAL(string file)
        {
            // The builder quotes the path, so spaces or semicolons in it do not break the
            // connection string.
            connectionString = new SqliteConnectionStringBuilder { DataSource = file }.ToString();
            using (SqliteConnection connection = Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // SendTime is an INTEGER of DateTime ticks, so ordering by it is chronological. Id
                // is used later to break ties.
                command.CommandText = "CREATE TABLE IF NOT EXISTS ChatMessages (Id INTEGER PRIMARY KEY AUTOINCREMENT, Account TEXT NOT NULL, SendTime INTEGER NOT NULL, Message BLOB NOT NULL)";
                command.ExecuteNonQuery();
            }
        }

        private SqliteConnection Open()
        {
            SqliteConnection connection = new SqliteConnection(connectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// 保存一条消息
        /// </summary>
        public void Add(ChatMessageModel model)
        {
            using (SqliteConnection connection = Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "INSERT INTO ChatMessages (Account, SendTime, Message) VALUES ($account, $sendTime, $message)";
                command.Parameters.AddWithValue("$account", model.Account);
                // Only Ticks are stored, so DateTimeKind is lost and values read back as
                // Unspecified.
                command.Parameters.AddWithValue("$sendTime", model.SendTime.Ticks);
                command.Parameters.AddWithValue("$message", model.Message);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 分页取某账号的消息，最新的在前，第 0 页最新；SunCount 为该账号消息总数
        /// </summary>
        public List<ChatMessageModel> GetMesCountPage(int page, int pageSize, string account)
        {
            List<ChatMessageModel> list = new List<ChatMessageModel>();
            using (SqliteConnection connection = Open())
            using (SqliteCommand command = connection.CreateCommand())
            {
                // The subquery repeats the total on every row, so a page past the end returns no
                // rows and no total. Id DESC keeps equal SendTime values in a stable order.
                command.CommandText = "SELECT Account, SendTime, Message, (SELECT COUNT(*) FROM ChatMessages WHERE Account = $account) FROM ChatMessages WHERE Account = $account ORDER BY SendTime DESC, Id DESC LIMIT $size OFFSET $offset";
                command.Parameters.AddWithValue("$account", account);
                command.Parameters.AddWithValue("$size", pageSize);
                // The offset skips whole pages. Example: pageSize 20 and page 2 skip the 40 newest
                // rows and return rows 41 to 60.
                command.Parameters.AddWithValue("$offset", page * pageSize);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The count column is read as Int32, and the ticks become a DateTime of
                        // Kind Unspecified.
                        list.Add(new ChatMessageModel
                        {
                            Account = reader.GetString(0),
                            SendTime = new DateTime(reader.GetInt64(1)),
                            Message = (byte[])reader[2],
                            SunCount = reader.GetInt32(3)
                        });
                    }
                }
            }
            return list;
        }
    }
}

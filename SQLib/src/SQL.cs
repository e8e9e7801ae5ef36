/*
 * Keeps accounts, post settings, schedules and posts in a SQLite file in the work directory.
 * Every call opens its own connection and catches its own failure: it is logged and the call
 * returns false, null or nothing, because the callers run on bare threads.
 */
using MDLib;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UTLib;

namespace SQLib
{
    public static class SQL
    {
        private static string ConnectionString = "";

        public static bool Initialize(string workDirectory)
        {
            ConnectionString = new SqliteConnectionStringBuilder() { DataSource = Path.Combine(workDirectory, "data.db") }.ToString();
            return Execute(@"
                CREATE TABLE IF NOT EXISTS Accounts (Username TEXT PRIMARY KEY, Password TEXT, UserID TEXT, Token TEXT,
                    FullName TEXT, ProfilePicture TEXT, FollowersCount INTEGER, FollowingCount INTEGER);
                CREATE TABLE IF NOT EXISTS PostConfigs (Username TEXT PRIMARY KEY, TimeType INTEGER, IntervalMin INTEGER,
                    IntervalMax INTEGER, Loop INTEGER, Shuff INTEGER);
                CREATE TABLE IF NOT EXISTS Schedules (Seq INTEGER PRIMARY KEY, Username TEXT, ID TEXT, Time TEXT, UNIQUE (Username, ID));
                CREATE TABLE IF NOT EXISTS Posts (Seq INTEGER PRIMARY KEY, Username TEXT, ID TEXT, Text TEXT, Medias TEXT, UNIQUE (Username, ID));",
                null);
        }

        #region Accounts
        public static bool ReadAccountsTable(out List<AccountModel> accounts)
        {
            var list = new List<AccountModel>();
            accounts = list;
            return Query("SELECT Username, Password, UserID, Token, FullName, ProfilePicture, FollowersCount, FollowingCount FROM Accounts ORDER BY Username",
                null, r => list.Add(new AccountModel()
                {
                    Username = r.GetString(0),
                    Password = r.GetString(1),
                    UserID = r.GetString(2),
                    Token = r.GetString(3),
                    FullName = r.GetString(4),
                    ProfilePicture = r.GetString(5),
                    FollowersCount = r.GetInt32(6),
                    FollowingCount = r.GetInt32(7)
                }));
        }

        public static bool CheckAccountExist(AccountModel account)
        {
            return Exists("SELECT 1 FROM Accounts WHERE Username = $user", account, null);
        }

        public static bool InsertAccount(AccountModel account)
        {
            return Execute(@"INSERT INTO Accounts (Username, Password, UserID, Token, FullName, ProfilePicture, FollowersCount, FollowingCount)
                VALUES ($user, $password, $userId, $token, $fullName, $picture, $followers, $following)", c => BindAccount(c, account));
        }

        public static bool UpdateAccount(AccountModel account)
        {
            return Execute(@"UPDATE Accounts SET Password = $password, UserID = $userId, Token = $token, FullName = $fullName,
                ProfilePicture = $picture, FollowersCount = $followers, FollowingCount = $following WHERE Username = $user", c => BindAccount(c, account));
        }

        public static bool DeleteAccount(AccountModel account)
        {
            return Execute("DELETE FROM Accounts WHERE Username = $user", c => c.Parameters.AddWithValue("$user", account.Username));
        }

        private static void BindAccount(SqliteCommand c, AccountModel account)
        {
            c.Parameters.AddWithValue("$user", account.Username ?? "");
            c.Parameters.AddWithValue("$password", account.Password ?? "");
            c.Parameters.AddWithValue("$userId", account.UserID ?? "");
            c.Parameters.AddWithValue("$token", account.Token ?? "");
            c.Parameters.AddWithValue("$fullName", account.FullName ?? "");
            c.Parameters.AddWithValue("$picture", account.ProfilePicture ?? "");
            c.Parameters.AddWithValue("$followers", account.FollowersCount);
            c.Parameters.AddWithValue("$following", account.FollowingCount);
        }
        #endregion

        #region Post config
        public static PostConfigModel GetPostConfig(AccountModel account)
        {
            PostConfigModel config = null;
            Query("SELECT TimeType, IntervalMin, IntervalMax, Loop, Shuff FROM PostConfigs WHERE Username = $user",
                c => c.Parameters.AddWithValue("$user", account.Username ?? ""),
                r => config = new PostConfigModel()
                {
                    TimeType = (TIME_TYPE)r.GetInt32(0),
                    IntervalMin = r.GetInt32(1),
                    IntervalMax = r.GetInt32(2),
                    Loop = r.GetBoolean(3),
                    Shuff = r.GetBoolean(4)
                });
            return config;
        }

        public static bool CheckPostConfigExist(AccountModel account)
        {
            return Exists("SELECT 1 FROM PostConfigs WHERE Username = $user", account, null);
        }

        public static bool InsertPostConfig(PostConfigModel config, AccountModel account)
        {
            return Execute("INSERT INTO PostConfigs (Username, TimeType, IntervalMin, IntervalMax, Loop, Shuff) VALUES ($user, $type, $min, $max, $loop, $shuff)",
                c => BindPostConfig(c, config, account));
        }

        public static bool UpdatePostConfig(PostConfigModel config, AccountModel account)
        {
            return Execute("UPDATE PostConfigs SET TimeType = $type, IntervalMin = $min, IntervalMax = $max, Loop = $loop, Shuff = $shuff WHERE Username = $user",
                c => BindPostConfig(c, config, account));
        }

        private static void BindPostConfig(SqliteCommand c, PostConfigModel config, AccountModel account)
        {
            c.Parameters.AddWithValue("$user", account.Username ?? "");
            c.Parameters.AddWithValue("$type", (int)config.TimeType);
            c.Parameters.AddWithValue("$min", config.IntervalMin);
            c.Parameters.AddWithValue("$max", config.IntervalMax);
            c.Parameters.AddWithValue("$loop", config.Loop);
            c.Parameters.AddWithValue("$shuff", config.Shuff);
        }
        #endregion

        #region Schedules
        public static bool ReadSchedulesTable(ref List<ScheduleModel> schedules, AccountModel account)
        {
            var list = schedules;
            return Query("SELECT ID, Time FROM Schedules WHERE Username = $user ORDER BY Seq",
                c => c.Parameters.AddWithValue("$user", account.Username ?? ""),
                r => list.Add(new ScheduleModel()
                {
                    ID = r.GetString(0),
                    Time = DateTime.Today.Add(TimeSpan.ParseExact(r.GetString(1), "hh\\:mm", CultureInfo.InvariantCulture))
                }));
        }

        public static bool CheckScheduleExist(ScheduleModel schedule, AccountModel account)
        {
            return Exists("SELECT 1 FROM Schedules WHERE Username = $user AND ID = $id", account, schedule.ID);
        }

        public static bool InsertSchedule(ScheduleModel schedule, AccountModel account)
        {
            return Execute("INSERT INTO Schedules (Username, ID, Time) VALUES ($user, $id, $time)", c => BindSchedule(c, schedule, account));
        }

        public static bool UpdateSchedule(ScheduleModel schedule, AccountModel account)
        {
            return Execute("UPDATE Schedules SET Time = $time WHERE Username = $user AND ID = $id", c => BindSchedule(c, schedule, account));
        }

        public static bool DeleteSchedule(ScheduleModel schedule, AccountModel account)
        {
            return Execute("DELETE FROM Schedules WHERE Username = $user AND ID = $id", c => BindSchedule(c, schedule, account));
        }

        private static void BindSchedule(SqliteCommand c, ScheduleModel schedule, AccountModel account)
        {
            c.Parameters.AddWithValue("$user", account.Username ?? "");
            c.Parameters.AddWithValue("$id", schedule.ID);
            c.Parameters.AddWithValue("$time", schedule.Time.ToString("HH:mm", CultureInfo.InvariantCulture));
        }
        #endregion

        #region Posts
        public static bool ReadPostsTable(ref List<PostModel> posts, AccountModel account)
        {
            var list = posts;
            return Query("SELECT ID, Text, Medias FROM Posts WHERE Username = $user ORDER BY Seq",
                c => c.Parameters.AddWithValue("$user", account.Username ?? ""),
                r => list.Add(new PostModel()
                {
                    ID = r.GetString(0),
                    Text = r.GetString(1),
                    Medias = r.GetString(2)
                }));
        }

        public static bool CheckPostExist(PostModel post, AccountModel account)
        {
            return Exists("SELECT 1 FROM Posts WHERE Username = $user AND ID = $id", account, post.ID);
        }

        public static bool InsertPost(PostModel post, AccountModel account)
        {
            return InsertPosts(new List<PostModel>() { post }, account);
        }

        /// <summary>
        /// Inserts the whole list in its order, in one transaction.
        /// </summary>
        public static bool InsertPosts(List<PostModel> posts, AccountModel account)
        {
            return Run(connection =>
            {
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (var post in posts)
                    {
                        using (var command = connection.CreateCommand())
                        {
                            command.CommandText = "INSERT INTO Posts (Username, ID, Text, Medias) VALUES ($user, $id, $text, $medias)";
                            BindPost(command, post, account);
                            command.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
                return true;
            });
        }

        public static bool UpdatePost(PostModel post, AccountModel account)
        {
            return Execute("UPDATE Posts SET Text = $text, Medias = $medias WHERE Username = $user AND ID = $id", c => BindPost(c, post, account));
        }

        public static bool DeletePost(PostModel post, AccountModel account)
        {
            return Execute("DELETE FROM Posts WHERE Username = $user AND ID = $id", c => BindPost(c, post, account));
        }

        public static bool DeleteAllPosts(AccountModel account)
        {
            return Execute("DELETE FROM Posts WHERE Username = $user", c => c.Parameters.AddWithValue("$user", account.Username ?? ""));
        }

        private static void BindPost(SqliteCommand c, PostModel post, AccountModel account)
        {
            c.Parameters.AddWithValue("$user", account.Username ?? "");
            c.Parameters.AddWithValue("$id", post.ID);
            c.Parameters.AddWithValue("$text", post.Text ?? "");
            c.Parameters.AddWithValue("$medias", post.Medias ?? "");
        }
        #endregion

        #region Utils
        private static bool Run(Func<SqliteConnection, bool> action, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            try
            {
                using (var connection = new SqliteConnection(ConnectionString))
                {
                    connection.Open();
                    return action(connection);
                }
            }
            catch (Exception ex)
            {
                LOG.AppendLog($"SQL.{caller}() - {ex.Message}");
                return false;
            }
        }

        private static bool Execute(string sql, Action<SqliteCommand> bind, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            return Run(connection =>
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    bind?.Invoke(command);
                    command.ExecuteNonQuery();
                    return true;
                }
            }, caller);
        }

        private static bool Query(string sql, Action<SqliteCommand> bind, Action<SqliteDataReader> read, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            return Run(connection =>
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    bind?.Invoke(command);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            read(reader);
                        }
                    }
                    return true;
                }
            }, caller);
        }

        private static bool Exists(string sql, AccountModel account, string id, [System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            bool found = false;
            Query(sql, c =>
            {
                c.Parameters.AddWithValue("$user", account.Username ?? "");
                if (id != null) c.Parameters.AddWithValue("$id", id);
            }, r => found = true, caller);
            return found;
        }
        #endregion
    }
}

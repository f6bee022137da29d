/*
 * Manages the shell's data directory: one SQLite file holds settings, audit entries, API tokens
 * and update history, and there is read access to the separate log database. EnsureReady creates
 * the directory, restricts its ACL, builds the schema, seeds default settings and makes sure an
 * active token exists. The token, audit and update-history entry points call it before they write.
 * Shared writes take one lock, and every operation opens its own short-lived connection. Setting
 * values are checked against the fixed Settings table before they are stored. The maintenance
 * tools (schema, rows, row writes, read-only SQL, backup, restore) act only on databases and
 * tables listed in Databases.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace ShellCore
{
    // 壳数据目录：settings / audit / tokens（shell.db）+ logs（logs.db），全部走装配层内置的
    // SQLite 引擎（SqliteRuntime）；连接用短生命周期 using，避免"文件被占用"。
    internal static class Store
    {
        /// <summary>
        /// One whitelisted setting. SetSetting checks the Type tags "enum", "bool" and "int". For
        /// any other tag it stores the trimmed value without further checks. Default is written
        /// only when the key is missing from the table.
        /// </summary>
        internal sealed class SettingDef
        {
            internal readonly string Key;
            internal readonly string Type;
            internal readonly string Label;
            internal readonly string Default;
            /// <summary>
            /// Allowed is read only for "enum" settings and is null for the others. SetSetting
            /// matches the value against it exactly.
            /// </summary>
            internal readonly string[] Allowed;
            /// <summary>
            /// Min and Max are inclusive bounds, checked only for "int" settings. For example,
            /// 1..90 accepts "1" and "90" and rejects "0" and "91".
            /// </summary>
            internal readonly int Min;
            internal readonly int Max;

            internal SettingDef(string key, string type, string label, string defaultValue,
                string[] allowed, int min, int max)
            {
                Key = key;
                Type = type;
                Label = label;
                Default = defaultValue;
                Allowed = allowed;
                Min = min;
                Max = max;
            }
        }

        /// <summary>
        /// Every field is zero-padded and fixed-width, so within one local clock, comparing two
        /// stamps as strings gives the same order as comparing the times.
        /// </summary>
        internal const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

        // 字段白名单：只允许这些键被读写，杜绝 AI 任意写库。
        internal static readonly SettingDef[] Settings = new SettingDef[]
        {
            new SettingDef("界面主题", "enum", "界面主题", "深色", new string[] { "深色", "浅色", "跟随系统" }, 0, 0),
            new SettingDef("启动栏位置", "enum", "启动栏位置", "底部", new string[] { "底部", "顶部" }, 0, 0),
            new SettingDef("自动检查更新", "bool", "自动检查更新", "true", null, 0, 0),
            new SettingDef("日志保留天数", "int", "日志保留天数", "30", null, 1, 90)
        };

        // 维护工具（/guide#shell-maintenance.配置.数据库工具）可访问的数据库白名单。
        // logs 只读：日志必须由外壳单写器追加，AI 不得改写已落盘的审计轨迹。
        internal sealed class DbDef
        {
            internal readonly string Name;
            internal readonly string Label;
            /// <summary>
            /// File is computed once, when the static Databases array is initialized, from
            /// DatabasePath or Log.DatabasePath. It is not recomputed on later calls.
            /// </summary>
            internal readonly string File;
            /// <summary>
            /// Tables lists what Schema and Rows accept. Writable is what WriteRow lets through.
            /// WriteRow uses Writable only as a gate, because the statements it runs always name
            /// the settings table.
            /// </summary>
            internal readonly string[] Tables;
            internal readonly string[] Writable;
            internal DbDef(string name, string label, string file, string[] tables, string[] writable)
            {
                Name = name;
                Label = label;
                File = file;
                Tables = tables;
                Writable = writable;
            }
        }
        /// <summary>
        /// FindDatabase matches Name case-insensitively. The logs entry has an empty Writable list,
        /// so every WriteRow against it fails the writable check before any SQL runs.
        /// </summary>
        internal static readonly DbDef[] Databases = new DbDef[]
        {
            new DbDef("shell", "壳数据", DatabasePath(),
                new string[] { "settings", "audit", "update_history" }, new string[] { "settings" }),
            new DbDef("logs", "运行日志", Log.DatabasePath(),
                new string[] { "logs" }, new string[] { })
        };

        /// <summary>
        /// Serializes initialization, token changes, audit inserts, settings reads and writes, and
        /// update-history access within this process. The read-only tool queries, QueryLogs,
        /// TokenSummary and Restore do not take it.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Becomes true only after schema, seeding and token creation have all succeeded. A failed
        /// or skipped attempt leaves it false, so the next EnsureReady call tries again.
        /// </summary>
        private static bool ready;
        /// <summary>
        /// Holds the message of the most recent failed initialization. A later success does not
        /// clear it.
        /// </summary>
        private static string initError;

        internal static string DataRoot()
        {
            // This folder holds shell.db, its WAL side files and the token file, and it is the
            // folder TightenAcl restricts.
            return Path.Combine(ShellConfig.AppHome(), "数据");
        }

        internal static string DatabasePath()
        {
            return Path.Combine(DataRoot(), "shell.db");
        }

        internal static string TokenFile()
        {
            // A plaintext copy of the active token. It is rewritten each time EnsureTokenInternal
            // or RotateToken runs.
            return Path.Combine(DataRoot(), "接口令牌.txt");
        }

        internal static bool Ready
        {
            get { return ready; }
        }

        internal static string InitError
        {
            get { return initError; }
        }

        internal static void EnsureReady()
        {
            // The unlocked check skips the lock once setup has succeeded. It also returns early,
            // with ready still false, while the SQLite runtime is not loaded, so a later call can
            // retry. This method never throws; failures end up in initError.
            if (ready || !SqliteRuntime.Ready)
            {
                return;
            }
            lock (SyncRoot)
            {
                // A second check under the lock stops two threads that both passed the first check
                // from running setup twice.
                if (ready)
                {
                    return;
                }
                try
                {
                    string directory = DataRoot();
                    // CreateDirectory does nothing when the folder already exists. The ACL is
                    // reapplied on every initialization attempt.
                    Directory.CreateDirectory(directory);
                    TightenAcl(directory);

                    // WAL：审计/日志写入与读端互不阻塞。
                    using (Microsoft.Data.Sqlite.SqliteConnection connection = Open())
                    using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                    {
                        // Every CREATE uses IF NOT EXISTS, so running the batch against an
                        // existing file keeps its tables and rows. The statements go in one
                        // command, and Microsoft.Data.Sqlite runs them in order. WAL mode is
                        // stored in the database file itself.
                        command.CommandText =
                            "PRAGMA journal_mode=WAL;" +
                            "CREATE TABLE IF NOT EXISTS settings (key TEXT PRIMARY KEY, value TEXT NOT NULL, updated_at TEXT NOT NULL);" +
                            "CREATE TABLE IF NOT EXISTS audit (id INTEGER PRIMARY KEY AUTOINCREMENT, ts TEXT NOT NULL, command TEXT NOT NULL," +
                            "params TEXT NOT NULL, source TEXT NOT NULL, result TEXT NOT NULL, level TEXT NOT NULL);" +
                            "CREATE INDEX IF NOT EXISTS idx_audit_ts ON audit(ts);" +
                            "CREATE TABLE IF NOT EXISTS tokens (id INTEGER PRIMARY KEY AUTOINCREMENT, token TEXT NOT NULL, created_at TEXT NOT NULL," +
                            "revoked_at TEXT, active INTEGER NOT NULL);" +
                            "CREATE TABLE IF NOT EXISTS update_history (id INTEGER PRIMARY KEY AUTOINCREMENT, ts TEXT NOT NULL, receipt TEXT NOT NULL," +
                            "action TEXT NOT NULL, stage TEXT NOT NULL, from_version TEXT NOT NULL," +
                            "to_version TEXT NOT NULL, status TEXT NOT NULL, message TEXT NOT NULL," +
                            "sha256 TEXT NOT NULL, level TEXT NOT NULL);" +
                            "CREATE INDEX IF NOT EXISTS idx_update_ts ON update_history(ts);";
                        command.ExecuteNonQuery();
                    }
                    // Seeding and token creation run inside the lock and before ready is set.
                    // EnsureTokenInternal is called directly because EnsureToken would call
                    // EnsureReady and take the lock again.
                    SeedSettings();
                    EnsureTokenInternal();
                    // ready is set only here. If seeding or token creation throws, control goes to
                    // the catch and ready stays false.
                    ready = true;
                    Program.LogCategory("数据库", "INFO", "壳数据库就绪：" + DatabasePath() + "（ACL：Administrators/SYSTEM）");
                }
                catch (Exception ex)
                {
                    // initError and the log line are the only traces of a failed setup. Callers
                    // check Ready or InitError to learn the outcome.
                    initError = ex.Message;
                    Program.LogCategory("数据库", "ERROR", "壳数据库初始化失败：" + ex.Message);
                    ready = false;
                }
            }
        }

        // 数据目录只允许 Administrators/SYSTEM（令牌与候选目录的安全边界）。
        private static void TightenAcl(string directory)
        {
            try
            {
                // GetAccessControl reads the directory's current security descriptor. The changes
                // below take effect only when SetAccessControl writes it back.
                DirectoryInfo info = new DirectoryInfo(directory);
                DirectorySecurity security = info.GetAccessControl();
                // The first argument stops inheritance from the parent folder. The second discards
                // the entries that were inherited, so parent grants no longer apply here.
                security.SetAccessRuleProtection(true, false);
                // With ContainerInherit and ObjectInherit, files and subfolders created inside
                // (shell.db, its -wal and -shm files, the token file) pick up the two grants
                // below.
                InheritanceFlags inheritance = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow));
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    FileSystemRights.FullControl, inheritance, PropagationFlags.None, AccessControlType.Allow));
                // If this step or any step before it fails, the catch only logs a warning and
                // EnsureReady carries on with the database setup.
                info.SetAccessControl(security);
            }
            catch (Exception ex)
            {
                Program.LogCategory("安全", "WARN", "数据目录 ACL 收紧失败：" + ex.Message);
            }
        }

        private static Microsoft.Data.Sqlite.SqliteConnection Open()
        {
            // DatabasePath is recomputed on every call. Cache=Shared lets connections in this
            // process share one page cache. Each caller disposes the connection it gets, and
            // Microsoft.Data.Sqlite keeps closed connections in a pool, which is why Restore
            // clears the pools.
            Microsoft.Data.Sqlite.SqliteConnection connection =
                new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + DatabasePath() + ";Cache=Shared");
            connection.Open();
            return connection;
        }

        // ----- 接口令牌 -------------------------------------------------------

        internal static string EnsureToken()
        {
            // EnsureReady does not throw. If it failed, the token query below still opens the
            // database, and any exception it raises goes to the caller.
            EnsureReady();
            lock (SyncRoot)
            {
                return EnsureTokenInternal();
            }
        }

        private static string EnsureTokenInternal()
        {
            // Reuses the newest active token when one exists, so repeated calls return the same
            // value. A new row is inserted only when no active row is found.
            string current = ActiveToken();
            if (current == null)
            {
                current = NewToken();
                using (Microsoft.Data.Sqlite.SqliteConnection connection = Open())
                using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "INSERT INTO tokens (token, created_at, revoked_at, active) VALUES (@t, @ts, NULL, 1);";
                    command.Parameters.AddWithValue("@t", current);
                    command.Parameters.AddWithValue("@ts", Now());
                    command.ExecuteNonQuery();
                }
                Program.LogCategory("安全", "INFO", "已生成本地接口令牌（明文仅存 shell.db，目录 ACL 收紧）");
            }
            // The file is rewritten on every call, even when the token is unchanged, so a deleted
            // or edited copy is restored. A write failure is only logged.
            WriteTokenFile(current);
            return current;
        }

        private static string ActiveToken()
        {
            using (Microsoft.Data.Sqlite.SqliteConnection connection = Open())
            using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
            {
                // If several rows are marked active, the one with the highest id wins.
                // ExecuteScalar gives null when there is no row, and the next line turns that into
                // a null result.
                command.CommandText = "SELECT token FROM tokens WHERE active=1 ORDER BY id DESC LIMIT 1;";
                object value = command.ExecuteScalar();
                return value == null || value == DBNull.Value ? null : Convert.ToString(value);
            }
        }

        private static void WriteTokenFile(string token)
        {
            try
            {
                // UTF8Encoding(false) writes no byte-order mark, so the file holds exactly the 64
                // hex characters and a newline.
                File.WriteAllText(TokenFile(), token + Environment.NewLine, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                Program.LogCategory("安全", "WARN", "写入令牌文件失败：" + ex.Message);
            }
        }

        private static string NewToken()
        {
            // 32 random bytes from the system cryptographic generator become 64 lowercase hex
            // characters. For example, byte 0x0A becomes "0a" and 0xFF becomes "ff".
            byte[] bytes = new byte[32];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }
            StringBuilder builder = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
            {
                builder.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        internal static bool ValidateToken(string token)
        {
            // Null or empty input is rejected before the database is touched. EnsureReady is
            // called only for non-empty tokens.
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }
            EnsureReady();
            try
            {
                // The active token is read fresh on every call, with no caching, so a rotation or
                // restore takes effect on the next request. Any exception while reading counts as
                // a failed check.
                string active = ActiveToken();
                // A length mismatch returns immediately. Because the stored token is always 64
                // characters, any other length fails here.
                if (string.IsNullOrEmpty(active) || active.Length != token.Length)
                {
                    return false;
                }
                // 常数时间比较，防定时侧信道。
                int diff = 0;
                for (int i = 0; i < active.Length; i++)
                {
                    // XOR is zero only for identical characters, and OR keeps any nonzero bit. For
                    // example, "ab" against "ac" gives 'b'^'c' = 1, so diff is 1 and the result is
                    // false. The comparison is case-sensitive, so an upper-case copy of the hex
                    // token fails.
                    diff |= active[i] ^ token[i];
                }
                return diff == 0;
            }
            catch
            {
                return false;
            }
        }

        // 旧令牌即时失效：吊销全部 active 记录并生成新令牌。
        internal static string RotateToken(out int revoked)
        {
            // The revoke and the insert share one connection but not a transaction. The whole
            // sequence runs under SyncRoot, so EnsureToken cannot interleave and create a second
            // active token.
            EnsureReady();
            lock (SyncRoot)
            {
                string token = NewToken();
                using (Microsoft.Data.Sqlite.SqliteConnection connection = Open())
                {
                    using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "UPDATE tokens SET active=0, revoked_at=@ts WHERE active=1;";
                        command.Parameters.AddWithValue("@ts", Now());
                        // ExecuteNonQuery returns the number of rows it updated, so revoked is the
                        // count of tokens that were active, normally 1. It is 0 if none were
                        // active.
                        revoked = command.ExecuteNonQuery();
                    }
                    using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "INSERT INTO tokens (token, created_at, revoked_at, active) VALUES (@t, @ts, NULL, 1);";
                        command.Parameters.AddWithValue("@t", token);
                        command.Parameters.AddWithValue("@ts", Now());
                        command.ExecuteNonQuery();
                    }
                }
                WriteTokenFile(token);
                // Audit takes SyncRoot again on the same thread, which a C# lock allows. The audit
                // row gets level WARN, while the log line Audit writes uses INFO.
                Audit("令牌轮换", "吊销=" + revoked, "新令牌已下发", "WARN");
                return token;
            }
        }

        internal static Dictionary<string, object> TokenSummary()
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            // This method calls neither EnsureReady nor the lock. Any failure collapses to active
            // = 0 plus an error message, and keys filled by queries that already ran are kept.
            try
            {
                using (Microsoft.Data.Sqlite.SqliteConnection connection = Open())
                {
                    using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT COUNT(*) FROM tokens WHERE active=1;";
                        result["active"] = Convert.ToInt32(command.ExecuteScalar());
                    }
                    using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT created_at FROM tokens WHERE active=1 ORDER BY id DESC LIMIT 1;";
                        object value = command.ExecuteScalar();
                        // issuedAt is the creation stamp of the newest active token. It is empty
                        // when no token is active.
                        result["issuedAt"] = value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value);
                    }
                    using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT COUNT(*) FROM tokens;";
                        // total counts every row ever inserted, revoked ones included. After two
                        // rotations there are normally 3 rows, 1 of them active.
                        result["total"] = Convert.ToInt32(command.ExecuteScalar());
                    }
                }
            }
            catch (Exception ex)
            {
                result["active"] = 0;
                result["error"] = ex.Message;
            }
            return result;
        }

        // ----- 审计 -----------------------------------------------------------

        internal static void Audit(string command, string parameters, string result, string level)
        {
            // A failed insert is logged and swallowed, so callers continue whether or not the
            // audit row was stored.
            EnsureReady();
            try
            {
                lock (SyncRoot)
                {
                    using (Microsoft.Data.Sqlite.SqliteConnection connection = Open())
                    using (Microsoft.Data.Sqlite.SqliteCommand insert = connection.CreateCommand())
                    {
                        insert.CommandText = "INSERT INTO audit (ts, command, params, source, result, level) VALUES (@ts, @command, @params, @source, @result, @level);";
                        insert.Parameters.AddWithValue("@ts", Now());
                        insert.Parameters.AddWithValue("@command", Safe(command));
                        insert.Parameters.AddWithValue("@params", Safe(parameters));
                        // Every audit row gets the same fixed source text, whichever caller writes
                        // it.
                        insert.Parameters.AddWithValue("@source", "回环接口");
                        insert.Parameters.AddWithValue("@result", Safe(result));
                        insert.Parameters.AddWithValue("@level", Safe(level));
                        insert.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Program.LogCategory("数据库", "ERROR", "写审计失败（忽略）：" + ex.Message);
            }
            // The log line is written whether or not the insert succeeded. Only the level "ERROR"
            // keeps its level in the log; "WARN" and "INFO" both become INFO.
            Program.LogCategory("安全", string.Equals(level, "ERROR", StringComparison.Ordinal) ? "ERROR" : "INFO",
                "审计：" + command + "｜" + parameters + "｜" + result);
        }

        // ----- settings -------------------------------------------------------

        private static void SeedSettings()
        {
            // Runs only from EnsureReady, under the lock. The key column is the primary key, so
            // INSERT OR IGNORE fills in only missing keys and never overwrites a value the user
            // changed. Each setting uses its own connection.
            foreach (SettingDef def in Settings)
            {
                using (Microsoft.Data.Sqlite.SqliteConnection connection = Open())
                using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "INSERT OR IGNORE INTO settings (key, value, updated_at) VALUES (@k, @v, @ts);";
                    command.Parameters.AddWithValue("@k", def.Key);
                    command.Parameters.AddWithValue("@v", def.Default);
                    command.Parameters.AddWithValue("@ts", Now());
                    command.ExecuteNonQuery();
                }
            }
        }

        internal static SettingDef FindSetting(string key)
        {
            // A linear, case-sensitive search of the whitelist. It returns null for any key not
            // defined there.
            foreach (SettingDef def in Settings)
            {
                if (string.Equals(def.Key, key, StringComparison.Ordinal))
                {
                    return def;
                }
            }
            return null;
        }

        internal static List<Dictionary<string, object>> GetSettings(IEnumerable<string> keys)
        {
            List<Dictionary<string, object>> all = new List<Dictionary<string, object>>();
            Dictionary<string, string> values = new Dictionary<string, string>();
            // Reads every row in the settings table, including keys that are no longer in
            // Settings; TypeOf types those as "string". There is no EnsureReady call, so a
            // database that was never set up raises an exception to the caller.
            lock (SyncRoot)
            {
                using (Microsoft.Data.Sqlite.SqliteConnection connection = Open())
                using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT key, value, updated_at FROM settings;";
                    using (Microsoft.Data.Sqlite.SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            values[reader.GetString(0)] = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                            // A NULL value or stamp becomes an empty string, although the schema
                            // declares value and updated_at NOT NULL.
                            all.Add(new Dictionary<string, object>
                            {
                                { "key", reader.GetString(0) },
                                { "type", TypeOf(reader.GetString(0)) },
                                { "value", reader.IsDBNull(1) ? string.Empty : reader.GetString(1) },
                                { "updatedAt", reader.IsDBNull(2) ? string.Empty : reader.GetString(2) }
                            });
                        }
                    }
                }
            }
            // With no key list, rows come back in the order SQLite returned them.
            if (keys == null)
            {
                return all;
            }
            // With a key list, results follow the requested order. Keys with no row are skipped
            // silently, and a key asked for twice appears twice.
            List<string> wanted = new List<string>(keys);
            List<Dictionary<string, object>> filtered = new List<Dictionary<string, object>>();
            foreach (string key in wanted)
            {
                foreach (Dictionary<string, object> item in all)
                {
                    if (string.Equals(Convert.ToString(item["key"]), key, StringComparison.Ordinal))
                    {
                        filtered.Add(item);
                        break;
                    }
                }
            }
            return filtered;
        }

        private static string TypeOf(string key)
        {
            SettingDef def = FindSetting(key);
            // Keys without a definition are reported as "string".
            return def == null ? "string" : def.Type;
        }

        // 返回受影响行数；非法返回 0 且 error 非空。
        internal static int SetSetting(string key, string value, out string error)
        {
            // There is no EnsureReady call. Validation happens before the lock, so bad input never
            // opens a connection. The return value is the upsert's row count, which is 1 on
            // success.
            error = null;
            SettingDef def = FindSetting(key);
            if (def == null)
            {
                error = "未知设置项：" + key;
                return 0;
            }
            // A null value becomes an empty string, and surrounding whitespace is removed before
            // any type check.
            string normalized = value == null ? string.Empty : value.Trim();
            if (string.Equals(def.Type, "bool", StringComparison.Ordinal))
            {
                bool parsed;
                // bool.TryParse ignores case. For example, " True " is trimmed to "True", parses,
                // and is stored as "true".
                if (!bool.TryParse(normalized, out parsed))
                {
                    error = def.Key + " 只能是 true 或 false";
                    return 0;
                }
                // Booleans are always stored in lower case, whatever case the caller sent.
                normalized = parsed ? "true" : "false";
            }
            else if (string.Equals(def.Type, "int", StringComparison.Ordinal))
            {
                int number;
                // NumberStyles.Integer allows surrounding whitespace and a leading sign, with the
                // invariant culture. For example, "+07" parses to 7 and passes 1..90. A value too
                // large for int, such as "99999999999", fails TryParse and gets the same range
                // message.
                if (!int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)
                    || number < def.Min || number > def.Max)
                {
                    error = def.Key + " 必须是 " + def.Min + " 到 " + def.Max + " 之间的整数";
                    return 0;
                }
                // Writes the canonical form, so "+07" is stored as "7".
                normalized = number.ToString(CultureInfo.InvariantCulture);
            }
            else if (string.Equals(def.Type, "enum", StringComparison.Ordinal))
            {
                bool allowed = false;
                foreach (string item in def.Allowed)
                {
                    // The match is ordinal with no case folding, so the value must equal one of
                    // the Allowed entries exactly.
                    if (string.Equals(item, normalized, StringComparison.Ordinal))
                    {
                        allowed = true;
                        break;
                    }
                }
                if (!allowed)
                {
                    error = def.Key + " 只能是：" + string.Join("、", def.Allowed);
                    return 0;
                }
            }
            lock (SyncRoot)
            {
                using (Microsoft.Data.Sqlite.SqliteConnection connection = Open())
                using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                {
                    // The upsert inserts a missing key or updates an existing one. Either way it
                    // reports one affected row and refreshes updated_at.
                    command.CommandText = "INSERT INTO settings (key, value, updated_at) VALUES (@k, @v, @ts) ON CONFLICT(key) DO UPDATE SET value=@v, updated_at=@ts;";
                    command.Parameters.AddWithValue("@k", def.Key);
                    command.Parameters.AddWithValue("@v", normalized);
                    command.Parameters.AddWithValue("@ts", Now());
                    return command.ExecuteNonQuery();
                }
            }
        }

        // ----- 更新回执 -------------------------------------------------------

        internal static long AddUpdateEvent(string receipt, string action, string stage, string fromVersion,
            string toVersion, string status, string message, string sha256, string level)
        {
            // Null arguments become empty strings because every column is NOT NULL. A failure is
            // logged and returns 0. AUTOINCREMENT ids start at 1, so 0 always means nothing was
            // stored.
            EnsureReady();
            try
            {
                lock (SyncRoot)
                {
                    using (Microsoft.Data.Sqlite.SqliteConnection connection = Open())
                    using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "INSERT INTO update_history (ts, receipt, action, stage, from_version, to_version, status, message, sha256, level) " +
                            "VALUES (@ts, @receipt, @action, @stage, @from, @to, @status, @message, @sha, @level);" +
                            "SELECT last_insert_rowid();";
                        command.Parameters.AddWithValue("@ts", Now());
                        command.Parameters.AddWithValue("@receipt", Safe(receipt));
                        command.Parameters.AddWithValue("@action", Safe(action));
                        command.Parameters.AddWithValue("@stage", Safe(stage));
                        command.Parameters.AddWithValue("@from", Safe(fromVersion));
                        command.Parameters.AddWithValue("@to", Safe(toVersion));
                        command.Parameters.AddWithValue("@status", Safe(status));
                        command.Parameters.AddWithValue("@message", Safe(message));
                        command.Parameters.AddWithValue("@sha", Safe(sha256));
                        command.Parameters.AddWithValue("@level", Safe(level));
                        // The INSERT returns no rows, so ExecuteScalar's value comes from the
                        // trailing SELECT: the id of the row just inserted.
                        return Convert.ToInt64(command.ExecuteScalar());
                    }
                }
            }
            catch (Exception ex)
            {
                Program.LogCategory("数据库", "ERROR", "写更新回执失败（忽略）：" + ex.Message);
                return 0;
            }
        }

        // ----- 查询 -----------------------------------------------------------

        internal static List<Dictionary<string, object>> QueryUpdateHistory(int page, int size, out int total)
        {
            // Pages start at 1 and rows come newest first. There is no EnsureReady call, and page
            // and size are used as given.
            total = 0;
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            lock (SyncRoot)
            {
                using (Microsoft.Data.Sqlite.SqliteConnection connection = Open())
                {
                    using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT COUNT(*) FROM update_history;";
                        // total counts every row in the table, not just the page, so callers can
                        // compute the page count.
                        total = Convert.ToInt32(command.ExecuteScalar());
                    }
                    using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT id, ts, receipt, action, stage, from_version, to_version, status, message, sha256, level FROM update_history ORDER BY id DESC LIMIT @size OFFSET @offset;";
                        command.Parameters.AddWithValue("@size", size);
                        // For example, page 3 with size 20 skips 40 rows and returns rows 41 to
                        // 60, counting from the newest.
                        command.Parameters.AddWithValue("@offset", (page - 1) * size);
                        using (Microsoft.Data.Sqlite.SqliteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                list.Add(new Dictionary<string, object>
                                {
                                    { "id", reader.GetInt64(0) },
                                    { "ts", reader.GetString(1) },
                                    { "receipt", reader.GetString(2) },
                                    { "action", reader.GetString(3) },
                                    { "stage", reader.GetString(4) },
                                    { "fromVersion", reader.IsDBNull(5) ? string.Empty : reader.GetString(5) },
                                    { "toVersion", reader.IsDBNull(6) ? string.Empty : reader.GetString(6) },
                                    { "status", reader.GetString(7) },
                                    { "message", reader.IsDBNull(8) ? string.Empty : reader.GetString(8) },
                                    { "sha256", reader.IsDBNull(9) ? string.Empty : reader.GetString(9) },
                                    { "level", reader.GetString(10) }
                                });
                            }
                        }
                    }
                }
            }
            return list;
        }

        internal static List<Dictionary<string, object>> QueryLogs(int page, int size, string level, string category, string keyword, out int total)
        {
            total = 0;
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            string dbFile = Log.DatabasePath();
            // If the log database does not exist yet, the result is an empty list with total 0
            // rather than an error. This method does not take SyncRoot.
            if (!File.Exists(dbFile))
            {
                return list;
            }
            List<string> where = new List<string>();
            if (!string.IsNullOrEmpty(level)) where.Add("level = @level");
            if (!string.IsNullOrEmpty(category)) where.Add("category = @category");
            if (!string.IsNullOrEmpty(keyword)) where.Add("message LIKE @keyword");
            // Only filters with values add a condition. For example, level "ERROR" with keyword
            // "timeout" gives " WHERE level = @level AND message LIKE @keyword" with @keyword =
            // "%timeout%".
            string clause = where.Count == 0 ? string.Empty : " WHERE " + string.Join(" AND ", where.ToArray());
            // logs.db 由外壳单进程写入；查询独立只读连接，不触碰主写入器。
            using (Microsoft.Data.Sqlite.SqliteConnection connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + dbFile + ";Mode=ReadOnly;Cache=Shared"))
            {
                connection.Open();
                using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT COUNT(*) FROM logs" + clause + ";";
                    // Parameters belong to a command, so the count query and the page query each
                    // get the same filters bound separately.
                    AddLogFilters(command, level, category, keyword);
                    total = Convert.ToInt32(command.ExecuteScalar());
                }
                using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT id, ts, level, category, shell, message, pid FROM logs" + clause + " ORDER BY id DESC LIMIT @size OFFSET @offset;";
                    AddLogFilters(command, level, category, keyword);
                    command.Parameters.AddWithValue("@size", size);
                    // The offset works as in QueryUpdateHistory: (page - 1) * size.
                    command.Parameters.AddWithValue("@offset", (page - 1) * size);
                    using (Microsoft.Data.Sqlite.SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(new Dictionary<string, object>
                            {
                                { "id", reader.GetInt64(0) },
                                { "ts", reader.GetString(1) },
                                { "level", reader.GetString(2) },
                                { "category", reader.GetString(3) },
                                { "shell", reader.GetString(4) },
                                { "message", reader.GetString(5) },
                                { "pid", reader.GetInt32(6) }
                            });
                        }
                    }
                }
            }
            return list;
        }

        private static void AddLogFilters(Microsoft.Data.Sqlite.SqliteCommand command, string level, string category, string keyword)
        {
            // The three conditions here must stay in step with the WHERE list built in QueryLogs.
            // A placeholder with no value, or a value with no placeholder, would break the query.
            if (!string.IsNullOrEmpty(level))
            {
                command.Parameters.AddWithValue("@level", level);
            }
            if (!string.IsNullOrEmpty(category))
            {
                command.Parameters.AddWithValue("@category", category);
            }
            if (!string.IsNullOrEmpty(keyword))
            {
                // The keyword is wrapped in % on both sides, so it matches anywhere in the
                // message.
                command.Parameters.AddWithValue("@keyword", "%" + keyword + "%");
            }
        }

        // ----- 数据库工具（维护工具白名单，/guide#shell-maintenance.配置.数据库工具）-----

        internal static DbDef FindDatabase(string name)
        {
            // Database names match case-insensitively, unlike table names, which IsKnownTable
            // compares exactly.
            foreach (DbDef def in Databases)
            {
                if (string.Equals(def.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return def;
                }
            }
            return null;
        }

        // 备份统一落用户可见的 文档/备份（不混进程序数据树）。
        internal static string BackupDir()
        {
            // Backups sit under DocumentsRoot, outside DataRoot, so the ACL TightenAcl applies
            // does not reach them. Restore reads only from this folder.
            return Path.Combine(ShellConfig.DocumentsRoot(), "备份");
        }

        internal static bool IsKnownTable(DbDef def, string table)
        {
            foreach (string item in def.Tables)
            {
                // Table names must match exactly, case included, so "Settings" is rejected even
                // though SQLite itself ignores case in names.
                if (string.Equals(item, table, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool IsWritableTable(DbDef def, string table)
        {
            // The same exact match against the Writable list. For the logs database it always
            // returns false.
            foreach (string item in def.Writable)
            {
                if (string.Equals(item, table, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        // 查询一律走独立 ReadOnly 连接，不触碰主写入器（logs.db 由外壳单写器追加）。
        private static Microsoft.Data.Sqlite.SqliteConnection OpenReadOnly(string file)
        {
            // Mode=ReadOnly makes SQLite refuse writes on this connection, and it will not create
            // a missing file. That is why each caller checks File.Exists first.
            Microsoft.Data.Sqlite.SqliteConnection connection =
                new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + file + ";Mode=ReadOnly;Cache=Shared");
            connection.Open();
            return connection;
        }

        internal static List<Dictionary<string, object>> Schema(DbDef def, string table, out string error)
        {
            error = null;
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            // The existence check comes before the table check here, so a missing file is reported
            // even when the table name is also wrong.
            if (!File.Exists(def.File))
            {
                error = "数据库尚不存在：" + def.Label;
                return result;
            }
            // An empty table name lists every allowed table. A name outside the list is rejected
            // before the file is opened.
            if (!string.IsNullOrEmpty(table) && !IsKnownTable(def, table))
            {
                error = "不支持的表：" + table;
                return result;
            }
            using (Microsoft.Data.Sqlite.SqliteConnection connection = OpenReadOnly(def.File))
            {
                foreach (string name in def.Tables)
                {
                    if (!string.IsNullOrEmpty(table) && !string.Equals(name, table, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // Listed tables that do not yet exist in the file are skipped without an
                    // error.
                    if (!TableExists(connection, name))
                    {
                        continue;
                    }
                    List<Dictionary<string, object>> columns = new List<Dictionary<string, object>>();
                    using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                    {
                        // The name spliced in here comes from def.Tables, not from the caller; the
                        // caller's argument only filters that list. table_info cannot take a bound
                        // identifier.
                        command.CommandText = "PRAGMA table_info(" + name + ");";
                        using (Microsoft.Data.Sqlite.SqliteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // table_info columns are read by position: 1 is the name, 2 the
                                // declared type, 3 the not-null flag and 5 the primary-key
                                // position. A pk value above zero means the column is part of the
                                // key.
                                columns.Add(new Dictionary<string, object>
                                {
                                    { "name", reader.GetString(1) },
                                    { "type", reader.IsDBNull(2) ? string.Empty : reader.GetString(2) },
                                    { "notNull", reader.GetInt32(3) != 0 },
                                    { "primaryKey", reader.GetInt32(5) != 0 }
                                });
                            }
                        }
                    }
                    result.Add(new Dictionary<string, object>
                    {
                        { "name", name },
                        { "writable", IsWritableTable(def, name) },
                        { "columns", columns }
                    });
                }
            }
            return result;
        }

        private static bool TableExists(Microsoft.Data.Sqlite.SqliteConnection connection, string table)
        {
            using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
            {
                // Only real tables count. Views and indexes with the same name are not matched.
                command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@name;";
                command.Parameters.AddWithValue("@name", table);
                return Convert.ToInt32(command.ExecuteScalar()) > 0;
            }
        }

        internal static List<Dictionary<string, object>> Rows(DbDef def, string table, int page, int size, out int total, out string error)
        {
            total = 0;
            error = null;
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            // The table is checked against the whitelist before the file is looked at, so an
            // unknown table is reported even when the database is missing.
            if (!IsKnownTable(def, table))
            {
                error = "不支持的表：" + table;
                return result;
            }
            if (!File.Exists(def.File))
            {
                error = "数据库尚不存在：" + def.Label;
                return result;
            }
            using (Microsoft.Data.Sqlite.SqliteConnection connection = OpenReadOnly(def.File))
            {
                if (!TableExists(connection, table))
                {
                    error = "表不存在：" + table;
                    return result;
                }
                // 表名经白名单校验，拼接安全；分页参数走占位符。
                using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                {
                    // Identifiers cannot be bound as parameters, so the table name is spliced in
                    // only after it has matched def.Tables.
                    command.CommandText = "SELECT COUNT(*) FROM " + table + ";";
                    total = Convert.ToInt32(command.ExecuteScalar());
                }
                using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                {
                    // None of these tables is WITHOUT ROWID, so rowid exists for each one.
                    // Ordering by it puts the most recently assigned rows first.
                    command.CommandText = "SELECT * FROM " + table + " ORDER BY rowid DESC LIMIT @size OFFSET @offset;";
                    command.Parameters.AddWithValue("@size", size);
                    command.Parameters.AddWithValue("@offset", (page - 1) * size);
                    using (Microsoft.Data.Sqlite.SqliteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Dictionary<string, object> row = new Dictionary<string, object>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                // SQL NULL becomes a C# null, and each row is keyed by column
                                // name.
                                object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                                // 二进制列一律 Base64，JSON 只承载可读文本。
                                if (value is byte[])
                                {
                                    // For example, the two bytes 0x00 0x01 become "AAE=".
                                    value = Convert.ToBase64String((byte[])value);
                                }
                                row[reader.GetName(i)] = value;
                            }
                            result.Add(row);
                        }
                    }
                }
            }
            return result;
        }

        // 写入只放行 settings（键值设置）：主键 key、受限类型在壳侧校验，不开放任意 SQL 与任意列。
        internal static int WriteRow(DbDef def, string table, string action, string key, string value,
            out string error, out string newValue)
        {
            // newValue starts as the raw input, and only a successful insert or update replaces it
            // with the stored value.
            error = null;
            newValue = value;
            if (!IsWritableTable(def, table))
            {
                error = "该表只读（审计与回执不可篡改）：" + table;
                return 0;
            }
            // The action name ignores case. A delete runs without SetSetting's checks, so any key
            // can be removed, defined or not; a missing key returns 0. A deleted defined setting
            // is seeded again only when EnsureReady next runs its setup, since ready stays true in
            // this process.
            if (string.Equals(action, "delete", StringComparison.OrdinalIgnoreCase))
            {
                using (Microsoft.Data.Sqlite.SqliteConnection connection =
                    new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + def.File + ";Cache=Shared"))
                {
                    connection.Open();
                    using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                    {
                        // The SQL always names settings, whatever table passed the writable gate.
                        command.CommandText = "DELETE FROM settings WHERE key=@k;";
                        command.Parameters.AddWithValue("@k", Safe(key));
                        return command.ExecuteNonQuery();
                    }
                }
            }
            if (string.Equals(action, "insert", StringComparison.OrdinalIgnoreCase)
                || string.Equals(action, "update", StringComparison.OrdinalIgnoreCase))
            {
                // Insert and update behave the same: SetSetting upserts, so an "insert" on an
                // existing key updates it. Validation errors come back through error, with 0 rows.
                int affected = SetSetting(key, value, out error);
                if (affected > 0)
                {
                    // setting is never null here, because SetSetting returns 0 for keys without a
                    // definition.
                    SettingDef setting = FindSetting(key);
                    newValue = value;
                    if (setting != null)
                    {
                        // 回显归一化后的值（布尔只回 true/false）。
                        newValue = ReadSetting(key);
                    }
                }
                return affected;
            }
            error = "不支持的动作：" + action;
            return 0;
        }

        private static string ReadSetting(string key)
        {
            using (Microsoft.Data.Sqlite.SqliteConnection connection = Open())
            using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT value FROM settings WHERE key=@k;";
                command.Parameters.AddWithValue("@k", key);
                object value = command.ExecuteScalar();
                // A missing key gives an empty string.
                return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value);
            }
        }

        // 只读 SQL 执行：跳过开头的 -- 注释行，仅放行以 SELECT/WITH 开头的单条语句，ReadOnly 连接兜底。
        internal static Dictionary<string, object> Sql(DbDef def, string sql, out string error)
        {
            // Checks run from cheapest to most expensive: empty input, leading comment lines, the
            // first keyword, a second statement, and then file existence. Only after all of them
            // is a read-only connection opened.
            error = null;
            string text = (sql ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                error = "缺少 sql";
                return null;
            }
            // Only whole leading "--" lines are dropped. For example, "-- list\nSELECT * FROM
            // audit;" becomes "SELECT * FROM audit;". Block comments are not skipped, so text that
            // starts with one fails the keyword check.
            while (text.StartsWith("--", StringComparison.Ordinal))
            {
                int cut = text.IndexOf('\n');
                // A comment with no newline after it means nothing executable is left.
                if (cut < 0)
                {
                    error = "缺少可执行的 SQL";
                    return null;
                }
                text = text.Substring(cut + 1).Trim();
            }
            // Lower-casing only affects the prefix test; the original text is what runs.
            string lower = text.ToLowerInvariant();
            if (!(lower.StartsWith("select", StringComparison.Ordinal) || lower.StartsWith("with", StringComparison.Ordinal)))
            {
                error = "只允许只读查询（SELECT）；写库请用 /api/settings/set 或 /api/db/row";
                return null;
            }
            int semicolon = text.IndexOf(';');
            // Anything non-blank after the first semicolon is rejected, even when that semicolon
            // sits inside a string literal. A single trailing semicolon is allowed.
            if (semicolon >= 0 && text.Substring(semicolon + 1).Trim().Length > 0)
            {
                error = "一次只允许一条语句";
                return null;
            }
            if (!File.Exists(def.File))
            {
                error = "数据库尚不存在：" + def.Label;
                return null;
            }
            using (Microsoft.Data.Sqlite.SqliteConnection connection = OpenReadOnly(def.File))
            using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
            {
                // Trailing semicolons are stripped. The text was already trimmed, so they are the
                // last characters.
                command.CommandText = text.TrimEnd(';');
                using (Microsoft.Data.Sqlite.SqliteDataReader reader = command.ExecuteReader())
                {
                    List<string> columns = new List<string>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        columns.Add(reader.GetName(i));
                    }
                    // 只回前 500 行并截断：防止全表扫描把响应顶爆。
                    List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
                    // Read() is evaluated before the count, so a 501st row is fetched and then
                    // discarded. "rows" never exceeds 500, and the result does not say whether
                    // more rows existed.
                    while (reader.Read() && items.Count < 500)
                    {
                        Dictionary<string, object> row = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                            // Blob values become Base64 here, in the same way as in Rows.
                            if (value is byte[])
                            {
                                value = Convert.ToBase64String((byte[])value);
                            }
                            row[columns[i]] = value;
                        }
                        items.Add(row);
                    }
                    return new Dictionary<string, object>
                    {
                        { "columns", columns },
                        { "items", items },
                        { "rows", items.Count }
                    };
                }
            }
        }

        // 备份：VACUUM INTO 生成自洽单文件快照（logs 也可备份）+ sha256。
        internal static bool Backup(string name, out string fileName, out long bytes, out string sha, out string message)
        {
            // The out values are reset first. On failure, message explains why, and fileName may
            // already hold the name that was attempted.
            fileName = null;
            bytes = 0;
            sha = null;
            message = null;
            DbDef def = FindDatabase(name);
            if (def == null)
            {
                message = "未知数据库：" + name;
                return false;
            }
            if (!File.Exists(def.File))
            {
                message = "数据库尚不存在：" + def.Label;
                return false;
            }
            try
            {
                string dir = BackupDir();
                Directory.CreateDirectory(dir);
                // The name is the database name, a dash, local date and time to the second, and
                // ".db". Restore relies on that prefix.
                fileName = def.Name + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".db";
                string target = Path.Combine(dir, fileName);
                // VACUUM INTO refuses an existing non-empty target, so a second backup in the same
                // second deletes the first one before writing.
                if (File.Exists(target))
                {
                    File.Delete(target);
                }
                // The connection is opened on the live file. VACUUM INTO writes a compacted,
                // self-consistent copy to the target without changing the source.
                using (Microsoft.Data.Sqlite.SqliteConnection connection =
                    new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + def.File + ";Cache=Shared"))
                {
                    connection.Open();
                    using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                    {
                        // The path is inserted as a quoted string literal with each single quote
                        // doubled. For example, a'b becomes 'a''b'.
                        command.CommandText = "VACUUM INTO '" + target.Replace("'", "''") + "';";
                        command.ExecuteNonQuery();
                    }
                }
                bytes = new FileInfo(target).Length;
                // Size and SHA-256 are measured on the finished file. Both outcomes are audited:
                // INFO on success and ERROR on failure.
                sha = Hash(target);
                Audit("数据库备份", def.Name + " → " + fileName + "（" + SizeText(bytes) + "）", "成功", "INFO");
                return true;
            }
            catch (Exception ex)
            {
                message = "备份失败：" + ex.Message;
                Audit("数据库备份", def.Name, "失败：" + ex.Message, "ERROR");
                return false;
            }
        }

        // 恢复：只接受备份目录内文件，校验完整性后替换；恢复 logs 前先关闭日志写入器。
        internal static bool Restore(string name, string fileName, out string message)
        {
            message = null;
            DbDef def = FindDatabase(name);
            if (def == null)
            {
                message = "未知数据库：" + name;
                return false;
            }
            // GetFileName keeps only the last path segment. For example, "..\\x\\shell-1.db"
            // becomes "shell-1.db", so only files directly in BackupDir can be used.
            string leaf = Path.GetFileName(fileName == null ? string.Empty : fileName);
            string source = Path.Combine(BackupDir(), leaf);
            if (string.IsNullOrEmpty(leaf) || !File.Exists(source))
            {
                message = "备份文件不存在：" + leaf;
                return false;
            }
            // Backup names start with their database's name, so another database's file, with
            // other tables, never replaces this one.
            if (!leaf.StartsWith(def.Name + "-", StringComparison.OrdinalIgnoreCase))
            {
                message = "备份文件不属于" + def.Label + "：" + leaf;
                return false;
            }
            try
            {
                // The backup is checked before anything is touched, so a damaged file fails
                // without changing the live database.
                VerifyIntegrity(source);
                // The token in force is kept across a shell restore: the backup may predate a
                // rotation, and its tokens must not become valid again.
                string token = string.Equals(def.Name, "shell", StringComparison.Ordinal) ? ActiveToken() : null;
                if (string.Equals(def.Name, "logs", StringComparison.Ordinal))
                {
                    // The log writer holds logs.db open, so it is closed before the file is
                    // overwritten.
                    Log.CloseForMaintenance();
                }
                // 连接池里空闲的连接仍持有库文件，替换前一并关闭。
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                // Old -wal and -shm files are removed before the copy so stale WAL pages are not
                // applied to the new file. The copy overwrites the target. The side files are
                // removed again afterwards, and the result is checked once more.
                RemoveSidecars(def.File);
                File.Copy(source, def.File, true);
                RemoveSidecars(def.File);
                VerifyIntegrity(def.File);
                if (token != null)
                {
                    using (Microsoft.Data.Sqlite.SqliteConnection connection = Open())
                    using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                    {
                        // In the restored file, every active row is revoked and the saved token is
                        // inserted as the only active one. Restore does not take SyncRoot.
                        command.CommandText = "UPDATE tokens SET active=0, revoked_at=@ts WHERE active=1;" +
                            "INSERT INTO tokens (token, created_at, revoked_at, active) VALUES (@t, @ts, NULL, 1);";
                        command.Parameters.AddWithValue("@t", token);
                        command.Parameters.AddWithValue("@ts", Now());
                        command.ExecuteNonQuery();
                    }
                }
                // Success is audited as WARN. A failure, including a failed integrity check, is
                // audited as ERROR and reported through message.
                Audit("数据库恢复", def.Name + " ← " + leaf, "成功", "WARN");
                return true;
            }
            catch (Exception ex)
            {
                message = "恢复失败：" + ex.Message;
                Audit("数据库恢复", def.Name + " ← " + leaf, "失败：" + ex.Message, "ERROR");
                return false;
            }
        }

        private static void VerifyIntegrity(string file)
        {
            // A separate read-only connection without a shared cache. Any integrity problem
            // becomes an exception for the caller to catch.
            using (Microsoft.Data.Sqlite.SqliteConnection connection =
                new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + file + ";Mode=ReadOnly"))
            {
                connection.Open();
                using (Microsoft.Data.Sqlite.SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "PRAGMA integrity_check;";
                    // integrity_check returns a single row "ok" when it finds nothing wrong.
                    // Otherwise the first row describes the first problem, and ExecuteScalar picks
                    // that up for the message.
                    string result = Convert.ToString(command.ExecuteScalar());
                    if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("完整性校验未通过：" + result);
                    }
                }
            }
        }

        private static void RemoveSidecars(string file)
        {
            // Each side file is handled on its own, so failing to delete the -wal file still lets
            // the -shm file be tried.
            foreach (string suffix in new string[] { "-wal", "-shm" })
            {
                try
                {
                    string item = file + suffix;
                    if (File.Exists(item))
                    {
                        File.Delete(item);
                    }
                }
                catch
                {
                    // 旁路文件删除失败时忽略。
                }
            }
        }

        internal static long DbBytes(DbDef def)
        {
            long total = 0;
            // The empty suffix is the main file. The total adds the -wal file but not the -shm
            // file. Missing or unreadable files count as 0.
            foreach (string suffix in new string[] { "", "-wal" })
            {
                try
                {
                    string item = def.File + suffix;
                    if (File.Exists(item))
                    {
                        total += new FileInfo(item).Length;
                    }
                }
                catch
                {
                }
            }
            return total;
        }

        // 数据目录总览：文件数、总字节与各库体积。
        internal static Dictionary<string, object> DataSummary()
        {
            // Counts only files directly in DataRoot, including side files and the token file, not
            // subfolders. If listing fails partway, the counts so far are kept.
            Dictionary<string, object> result = new Dictionary<string, object>();
            int files = 0;
            long bytes = 0;
            try
            {
                foreach (string file in Directory.GetFiles(DataRoot()))
                {
                    files++;
                    bytes += new FileInfo(file).Length;
                }
            }
            catch
            {
            }
            result["files"] = files;
            result["bytes"] = bytes;
            Dictionary<string, object> sizes = new Dictionary<string, object>();
            foreach (DbDef item in Databases)
            {
                // Each database entry comes from DbBytes, keyed by its Name from Databases.
                sizes[item.Name] = DbBytes(item);
            }
            result["databases"] = sizes;
            return result;
        }

        // ----- 公共小函数 -----------------------------------------------------

        internal static string Now()
        {
            // This is local time, not UTC. It is the stamp used for every ts, created_at and
            // updated_at column written here.
            return DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture);
        }

        internal static string Safe(string value)
        {
            // Turns null into an empty string for the NOT NULL columns.
            return value ?? string.Empty;
        }

        internal static string SizeText(long bytes)
        {
            // Uses binary units with one decimal place. For example, 1023 gives "1023 B", 1536
            // gives "1.5 KB" and 5242880 gives "5.0 MB". Rounding can show 1048575 bytes as
            // "1024.0 KB".
            if (bytes < 1024)
            {
                return bytes + " B";
            }
            if (bytes < 1024 * 1024)
            {
                return (bytes / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KB";
            }
            if (bytes < 1024L * 1024 * 1024)
            {
                return (bytes / 1024.0 / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            }
            return (bytes / 1024.0 / 1024.0 / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        }

        internal static string Hash(string file)
        {
            // The file is read as a stream, so large backups are hashed without being loaded whole
            // into memory.
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(file))
            {
                byte[] hash = sha.ComputeHash(stream);
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                {
                    // The 32-byte digest becomes 64 lowercase hex characters, the same form
                    // NewToken produces.
                    builder.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                }
                return builder.ToString();
            }
        }
    }
}

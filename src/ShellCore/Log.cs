/*
 * Records the shell's log entries as rows of a SQLite table, with one lock serializing every
 * database access. Each level helper goes through Write, which normalizes the category and level,
 * masks credentials in the message, and opens the database lazily through EnsureInitialized. It
 * reuses a single prepared insert command. Old rows are pruned by age and then by count, once when
 * the database opens and again after every 1000th successful insert. A failed insert or a call to
 * CloseForMaintenance drops the connection, and the next write reopens it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace ShellCore
{
    /// <summary>
    /// 桌面壳的全局日志。
    ///
    /// 落库 logs.db（shared-cache 模式），位于主目录下的 FennoVel/日志/。
    /// </summary>
    internal static class Log
    {
        /// <summary>分类：控制面路由 / @api。</summary>
        internal const string Access = "访问";
        /// <summary>分类：认证（登录、登出）。</summary>
        internal const string Auth = "认证";
        /// <summary>分类：发布包上传、校验、切换。</summary>
        internal const string Release = "发布包";
        /// <summary>分类：日志库与审计库的写入异常。</summary>
        internal const string Database = "数据库";
        /// <summary>分类：WebView、子窗口、界面导航。</summary>
        internal const string Ui = "界面";
        /// <summary>分类：托盘、关窗、进程生命周期。</summary>
        internal const string System = "系统";
        /// <summary>分类：路径穿越等拦截事件。</summary>
        internal const string Security = "安全";
        /// <summary>分类：webapp 进程与网关异常。</summary>
        internal const string Gateway = "网关";
        /// <summary>分类：后端服务。</summary>
        internal const string Service = "服务";

        /// <summary>
        /// Only these four strings are stored; NormalizeLevel turns any other level into INFO.
        /// </summary>
        internal const string LevelInfo = "INFO";
        internal const string LevelWarn = "WARN";
        internal const string LevelError = "ERROR";
        internal const string LevelFatal = "FATAL";

        private const string ShellName = "桌面壳";
        private const string DatabaseFile = "logs.db";
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
        /// <summary>
        /// Limits enforced by ApplyRetention: rows older than this many days go first, then the
        /// oldest rows beyond MaxRows.
        /// </summary>
        private const int RetentionDays = 30;
        private const long MaxRows = 200000;

        /// <summary>
        /// Guards connection, insertCommand, initialized and written, which Write,
        /// EnsureInitialized, ApplyRetention and CloseForMaintenance all touch.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static readonly int ProcessId = Process.GetCurrentProcess().Id;

        // 分类全集。
        private static readonly string[] Categories = { Access, Auth, Release, Database, Ui, System, Security, Gateway, Service };

        /// <summary>
        /// Case-insensitive match of a key name, then "=" or ":" and a value running up to
        /// whitespace, a comma or a semicolon. For example, "Password: abc123, ok" becomes
        /// "Password=***, ok".
        /// </summary>
        private static readonly Regex SecretPattern = new Regex(
            @"(?i)(password|passwd|pwd|token|secret|api[_-]?key|access[_-]?key|共享密钥|密钥|密码|令牌)\s*[=:]\s*[^\s,;]+",
            RegexOptions.Compiled);
        private static readonly Regex UrlUserInfoPattern = new Regex(
            @"://[^/@\s]+@", RegexOptions.Compiled);

        private static SqliteConnection connection;
        private static SqliteCommand insertCommand;
        private static bool initialized;
        /// <summary>
        /// Counts successful inserts for the whole process and is not reset when the connection is
        /// reopened; it drives the periodic retention check.
        /// </summary>
        private static long written;

        internal static void Info(string category, string message) { Write(category, LevelInfo, message); }
        internal static void Warn(string category, string message) { Write(category, LevelWarn, message); }
        internal static void Error(string category, string message) { Write(category, LevelError, message); }
        internal static void Fatal(string category, string message) { Write(category, LevelFatal, message); }

        internal static void Write(string category, string level, string message)
        {
            // Logging is a silent no-op while SqliteRuntime.Ready is false.
            if (!SqliteRuntime.Ready) { return; }
            try
            {
                // Normalization and masking run before the lock is taken and touch no shared
                // state.
                string normalizedCategory = NormalizeCategory(category);
                string normalizedLevel = NormalizeLevel(level);
                string normalizedMessage = Sanitize(message);

                lock (SyncRoot)
                {
                    if (!EnsureInitialized()) { return; }
                    try
                    {
                        // Local time in a fixed-width, most-significant-first format, so text
                        // comparison of ts (and idx_logs_ts) follows chronological order.
                        insertCommand.Parameters["@ts"].Value = DateTime.Now.ToString(TimeFormat);
                        insertCommand.Parameters["@level"].Value = normalizedLevel;
                        insertCommand.Parameters["@category"].Value = normalizedCategory;
                        insertCommand.Parameters["@message"].Value = normalizedMessage;
                        insertCommand.Parameters["@pid"].Value = ProcessId;
                        insertCommand.Parameters["@thread"].Value = Thread.CurrentThread.ManagedThreadId;
                        insertCommand.ExecuteNonQuery();

                        // Retention runs on the 1000th, 2000th and later inserts, counted across
                        // reconnects.
                        if (++written % 1000 == 0) { ApplyRetention(); }
                    }
                    catch
                    {
                        // A failed insert drops the connection and clears initialized, so the
                        // next write reopens it through the normal path.
                        ReleaseConnection();
                        // Clearing the flag makes EnsureInitialized try a full reopen on the next
                        // write.
                        initialized = false;
                    }
                }
            }
            catch
            {
                // 写日志失败绝不影响任何调用方。
            }
        }

        /// <summary>
        /// Falls back to the temp directory when HomeRoot is null or empty, then appends
        /// FennoVel/日志.
        /// </summary>
        internal static string Root()
        {
            string config = ShellConfig.HomeRoot();
            if (string.IsNullOrEmpty(config)) { config = Path.GetTempPath(); }
            return Path.Combine(config, "FennoVel", "日志");
        }

        internal static string DatabasePath()
        {
            return Path.Combine(Root(), DatabaseFile);
        }

        private static bool EnsureInitialized()
        {
            // Once the flag is set, this only reports whether an insert command exists. After a
            // failed open the flag stays true with a null command, so writes return early until
            // Write's insert-failure path or CloseForMaintenance clears it.
            if (initialized) { return insertCommand != null; }
            // Set before the attempt so a failing open is not retried on every write.
            initialized = true;
            try
            {
                string root = Root();
                Directory.CreateDirectory(root);

                // The file lives under Root(); Cache=Shared puts the connection in SQLite
                // shared-cache mode.
                connection = new SqliteConnection("Data Source=" + Path.Combine(root, DatabaseFile) + ";Cache=Shared");
                connection.Open();
                using (SqliteCommand pragma = connection.CreateCommand())
                {
                    pragma.CommandText = "PRAGMA journal_mode=WAL;";
                    pragma.ExecuteNonQuery();
                    pragma.CommandText = "PRAGMA synchronous=NORMAL;";
                    pragma.ExecuteNonQuery();
                }
                using (SqliteCommand schema = connection.CreateCommand())
                {
                    // The schema is idempotent, so it runs safely against an existing logs.db.
                    schema.CommandText =
                        "CREATE TABLE IF NOT EXISTS logs (" +
                        "id INTEGER PRIMARY KEY AUTOINCREMENT," +
                        "ts TEXT NOT NULL," +
                        "level TEXT NOT NULL," +
                        "category TEXT NOT NULL," +
                        "shell TEXT NOT NULL," +
                        "message TEXT NOT NULL," +
                        "pid INTEGER NOT NULL," +
                        "thread INTEGER NOT NULL);" +
                        "CREATE INDEX IF NOT EXISTS idx_logs_ts ON logs(ts);" +
                        "CREATE INDEX IF NOT EXISTS idx_logs_category ON logs(category);";
                    schema.ExecuteNonQuery();
                }

                insertCommand = connection.CreateCommand();
                insertCommand.CommandText =
                    "INSERT INTO logs (ts, level, category, shell, message, pid, thread) " +
                    "VALUES (@ts, @level, @category, @shell, @message, @pid, @thread);";
                insertCommand.Parameters.Add("@ts", SqliteType.Text);
                insertCommand.Parameters.Add("@level", SqliteType.Text);
                insertCommand.Parameters.Add("@category", SqliteType.Text);
                // The shell name is fixed for this process, so its value is bound once here; Write
                // fills only the other parameters.
                insertCommand.Parameters.Add("@shell", SqliteType.Text).Value = ShellName;
                insertCommand.Parameters.Add("@message", SqliteType.Text);
                insertCommand.Parameters.Add("@pid", SqliteType.Integer);
                insertCommand.Parameters.Add("@thread", SqliteType.Integer);
                // Prepared once and reused for every insert until ReleaseConnection disposes it.
                insertCommand.Prepare();

                // Prunes old rows as soon as the database opens. If this throws, the catch below
                // releases the connection and the open counts as failed.
                ApplyRetention();
                return true;
            }
            catch
            {
                ReleaseConnection();
                return false;
            }
        }

        private static void ApplyRetention()
        {
            // The cutoff is compared as text, which is valid only because ts always uses
            // TimeFormat.
            string cutoff = DateTime.Now.AddDays(-RetentionDays).ToString(TimeFormat);
            using (SqliteCommand byAge = connection.CreateCommand())
            {
                byAge.CommandText = "DELETE FROM logs WHERE ts < @cutoff;";
                byAge.Parameters.AddWithValue("@cutoff", cutoff);
                byAge.ExecuteNonQuery();
            }

            long rows;
            using (SqliteCommand count = connection.CreateCommand())
            {
                count.CommandText = "SELECT COUNT(*) FROM logs;";
                rows = Convert.ToInt64(count.ExecuteScalar());
            }
            // With 200150 rows, rows - MaxRows = 150, so the 150 lowest ids (the earliest
            // inserted) are deleted.
            if (rows <= MaxRows) { return; }

            using (SqliteCommand trim = connection.CreateCommand())
            {
                trim.CommandText = "DELETE FROM logs WHERE id IN (SELECT id FROM logs ORDER BY id LIMIT @rows);";
                trim.Parameters.AddWithValue("@rows", rows - MaxRows);
                trim.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 释放同进程连接，避免 Windows 文件句柄让日志文件的删除/复制失败。
        /// 下一次写入会按正常路径重新初始化。
        /// </summary>
        internal static void CloseForMaintenance()
        {
            lock (SyncRoot)
            {
                ReleaseConnection();
                initialized = false;
            }
        }

        /// <summary>
        /// Each dispose is guarded separately, so a failing command dispose still lets the
        /// connection close; both fields end null either way.
        /// </summary>
        private static void ReleaseConnection()
        {
            try { if (insertCommand != null) { insertCommand.Dispose(); } } catch { }
            try { if (connection != null) { connection.Dispose(); } } catch { }
            insertCommand = null;
            connection = null;
        }

        /// <summary>
        /// Exact ordinal match after trimming, so " 认证 " maps to Auth. Null, empty or unknown names
        /// become System.
        /// </summary>
        private static string NormalizeCategory(string category)
        {
            if (!string.IsNullOrEmpty(category))
            {
                for (int index = 0; index < Categories.Length; index++)
                {
                    if (string.Equals(Categories[index], category.Trim(), StringComparison.Ordinal))
                    {
                        return Categories[index];
                    }
                }
            }
            return System;
        }

        private static string NormalizeLevel(string level)
        {
            // Case-insensitive, so "warn" becomes "WARN"; null and unknown values become INFO.
            string value = (level ?? string.Empty).Trim().ToUpperInvariant();
            if (value == LevelInfo || value == LevelWarn || value == LevelError || value == LevelFatal)
            {
                return value;
            }
            return LevelInfo;
        }

        private static string Sanitize(string message)
        {
            string value = message ?? string.Empty;
            value = SecretPattern.Replace(value, "$1=***");
            value = UrlUserInfoPattern.Replace(value, "://***@");
            // Line breaks become a literal backslash-n so each message stays on one line. "\r\n"
            // is replaced first so it yields one marker, not two.
            return value.Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");
        }
    }
}

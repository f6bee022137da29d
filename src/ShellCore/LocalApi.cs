using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ShellCore
{
    // 本机 REST 接口：仅回环监听，令牌鉴权
    internal static class LocalApi
    {
        /// <summary>
        /// First port Start tries. With PortAttempts at 20 the probe covers 38471 up to 38490, one
        /// port at a time, stopping at the first that binds.
        /// </summary>
        internal const int DefaultPort = 38471;
        /// <summary>
        /// Number of consecutive ports Start will try before giving up and returning false.
        /// </summary>
        private const int PortAttempts = 20;
        /// <summary>
        /// Checked first by TokenValid; an Authorization Bearer value is used only when this header
        /// is absent or empty. SystemCapabilities reports this name as the auth scheme.
        /// </summary>
        private const string TokenHeader = "X-Shell-Token";

        private static HttpListener listener;
        private static Thread acceptThread;
        /// <summary>
        /// Volatile because AcceptLoop and the fast path of Start read it without taking Sync,
        /// while Start and Stop write it under the lock.
        /// </summary>
        private static volatile bool running;
        /// <summary>
        /// Assigned only when a listener actually starts. It keeps its last value after Stop, but
        /// BaseUrl returns an empty string once running is false.
        /// </summary>
        private static int port;
        /// <summary>
        /// Serialises Start and Stop against each other and guards CurrentToken when a rotation
        /// replaces it.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Set when the listener starts; SystemInfo derives startedAt and uptimeSeconds from it.
        /// </summary>
        private static DateTime startedAt;

        /// <summary>
        /// The one exception type Handle turns into a structured reply with its own status, code
        /// and hint. Any other exception thrown by a handler escapes to HandleSafe and is answered
        /// as a 500 INTERNAL.
        /// </summary>
        private sealed class ApiError : Exception
        {
            internal readonly int Status;
            internal readonly string Code;
            internal readonly string Hint;
            internal ApiError(int status, string code, string message, string hint) : base(message)
            {
                Status = status; Code = code; Hint = hint;
            }
        }

        /// <summary>
        /// Shorthand for the common 400 BAD_REQUEST case; callers throw the result.
        /// </summary>
        private static ApiError Bad(string message, string hint)
        {
            return new ApiError(400, "BAD_REQUEST", message, hint);
        }

        /// <summary>
        /// Per-request view of the parameters: Body holds the parsed JSON object, Query the URL
        /// query string. Handlers read through Text, Int and Flag so either source works.
        /// </summary>
        private sealed class ApiRequest
        {
            internal string Path;
            internal string Method;
            internal Dictionary<string, object> Body = new Dictionary<string, object>();
            internal Dictionary<string, string> Query = new Dictionary<string, string>();

            /// <summary>
            /// Body wins over query: with body {"page":3} and query ?page=5 the result is "3". Body
            /// values of any JSON type are converted with Convert.ToString, and a null body value
            /// falls through to the query string before the fallback is used.
            /// </summary>
            internal string Text(string key, string fallback)
            {
                object value;
                if (Body.TryGetValue(key, out value) && value != null) return Convert.ToString(value);
                string q;
                if (Query.TryGetValue(key, out q) && q != null) return q;
                return fallback;
            }

            /// <summary>
            /// Parses with the invariant culture. Missing text, non-integers such as "2.5" and
            /// values beyond int range all give the fallback instead of an error.
            /// </summary>
            internal int Int(string key, int fallback)
            {
                string text = Text(key, null);
                int result;
                if (text != null && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out result)) return result;
                return fallback;
            }

            /// <summary>
            /// bool.TryParse accepts "true" or "false" in any letter case, so a JSON true that Text
            /// turned into "True" parses; "1" or "yes" give the fallback.
            /// </summary>
            internal bool Flag(string key, bool fallback)
            {
                string text = Text(key, null);
                bool result;
                if (text != null && bool.TryParse(text, out result)) return result;
                return fallback;
            }
        }

        /// <summary>
        /// One row of the capabilities listing. Routing does not read this table: a command is
        /// callable only when Handlers has its path, and listed only when it appears in Commands,
        /// so a new endpoint needs an entry in both places.
        /// </summary>
        private sealed class CommandDef
        {
            internal readonly string Path;
            internal readonly string Method;
            internal readonly bool RequiresAdmin;
            internal readonly bool ReadOnly;
            internal readonly string Description;
            internal readonly string Parameters;
            internal readonly string Cli;
            internal CommandDef(string path, string method, bool requiresAdmin, bool readOnly, string description, string parameters, string cli)
            {
                Path = path; Method = method; RequiresAdmin = requiresAdmin; ReadOnly = readOnly;
                Description = description; Parameters = parameters; Cli = cli;
            }
        }

        /// <summary>
        /// Order here is the order returned by /api/system/capabilities. /api/health is not listed
        /// because Handle answers it before the token check and outside Handlers.
        /// </summary>
        private static readonly CommandDef[] Commands = new CommandDef[]
        {
            // 系统
            new CommandDef("/api/system/info", "GET", false, true, "版本、启动时间、模式、数据根摘要", "无", ""),
            new CommandDef("/api/system/capabilities", "GET", false, true, "命令与参数、是否需要权限、是否只读", "无", ""),
            new CommandDef("/api/system/token/rotate", "POST", true, false, "轮换本地接口令牌（旧令牌立即失效）", "无", ""),
            // 服务
            new CommandDef("/api/service/status", "GET", false, true, "内容同步服务状态", "无", ""),
            new CommandDef("/api/service/start", "POST", true, false, "启动内容同步服务", "无", ""),
            new CommandDef("/api/service/stop", "POST", true, false, "停止内容同步服务", "无", ""),
            new CommandDef("/api/service/restart", "POST", true, false, "重启内容同步服务", "无", ""),
            new CommandDef("/api/service/logs", "POST", false, true, "按级别与类别分页查询运行日志", "page,size,level,category,keyword", ""),
            // 设置
            new CommandDef("/api/settings/get", "POST", false, true, "读取设置（可指定 keys）", "keys", ""),
            new CommandDef("/api/settings/set", "POST", true, false, "写入设置（未知键拒绝并给出可选键）", "key,value", ""),
            // 更新
            new CommandDef("/api/update/info", "GET", false, true, "当前版本、可用版本与上次检查结果", "无", "--update"),
            new CommandDef("/api/update/manifest", "POST", false, true, "拉取并验签更新清单（不下载）", "无", ""),
            new CommandDef("/api/update/download", "POST", true, false, "下载并校验发布包（大小与哈希）", "无", ""),
            new CommandDef("/api/update/apply", "POST", true, false, "应用更新：检查→下载→校验→切换", "无", "--update"),
            new CommandDef("/api/update/rollback", "POST", true, false, "真回退到上一可用版本", "无", ""),
            new CommandDef("/api/update/status", "GET", false, true, "更新阶段与进度", "无", ""),
            new CommandDef("/api/update/history", "POST", false, true, "更新与回退回执（分页）", "page,size", ""),
            // 数据库（固定契约：/api/db/{databases,schema,rows,row,sql} 外加备份恢复）
            new CommandDef("/api/db/databases", "GET", false, true, "数据库清单与大小", "无", ""),
            new CommandDef("/api/db/schema", "POST", false, true, "表结构", "name,table", ""),
            new CommandDef("/api/db/rows", "POST", false, true, "分页读取行", "name,table,page,size", ""),
            new CommandDef("/api/db/row", "POST", true, false, "写入行（仅设置表）", "name,table,action,key,value", ""),
            new CommandDef("/api/db/sql", "POST", false, true, "只读 SQL（单条 SELECT，最多 500 行）", "name,sql", ""),
            new CommandDef("/api/db/backup", "POST", true, false, "备份数据库到我的文档", "name", ""),
            new CommandDef("/api/db/restore", "POST", true, false, "从备份恢复数据库", "name,file", "")
        };

        /// <summary>
        /// One serializer instance serves both ReadBody and Respond.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// Keys are compared ignoring case, so /API/System/Info reaches the same handler. The
        /// lookup uses the path alone; the request method travels in ApiRequest.Method but is not
        /// compared with CommandDef.Method here.
        /// </summary>
        private static readonly Dictionary<string, Func<ApiRequest, object>> Handlers =
            new Dictionary<string, Func<ApiRequest, object>>(StringComparer.OrdinalIgnoreCase);

        static LocalApi()
        {
            // Raises the serializer's default length limit so large bodies and large replies, such
            // as up to 500 database rows, still serialise.
            Json.MaxJsonLength = int.MaxValue;
            Json.RecursionLimit = 100;
            Handlers["/api/system/info"] = SystemInfo;
            Handlers["/api/system/capabilities"] = SystemCapabilities;
            Handlers["/api/system/token/rotate"] = SystemTokenRotate;
            Handlers["/api/service/status"] = ServiceStatus;
            Handlers["/api/service/start"] = ServiceStart;
            Handlers["/api/service/stop"] = ServiceStop;
            Handlers["/api/service/restart"] = ServiceRestart;
            Handlers["/api/service/logs"] = ServiceLogs;
            Handlers["/api/settings/get"] = SettingsGet;
            Handlers["/api/settings/set"] = SettingsSet;
            Handlers["/api/update/info"] = UpdateInfo;
            Handlers["/api/update/manifest"] = UpdateManifest;
            Handlers["/api/update/download"] = UpdateDownload;
            Handlers["/api/update/apply"] = UpdateApply;
            Handlers["/api/update/rollback"] = UpdateRollback;
            Handlers["/api/update/status"] = UpdateStatus;
            Handlers["/api/update/history"] = UpdateHistory;
            Handlers["/api/db/databases"] = DbDatabases;
            Handlers["/api/db/schema"] = DbSchema;
            Handlers["/api/db/rows"] = DbRows;
            Handlers["/api/db/row"] = DbRow;
            Handlers["/api/db/sql"] = DbSql;
            Handlers["/api/db/backup"] = DbBackup;
            Handlers["/api/db/restore"] = DbRestore;
        }

        // ------------------------------------------------------------------ 生命周期

        internal static string CurrentToken { get; private set; }
        /// <summary>
        /// Built from the bound port, so it reflects any port the probe moved on to; empty while
        /// the API is stopped.
        /// </summary>
        internal static string BaseUrl { get { return running ? "http://127.0.0.1:" + port + "/api" : string.Empty; } }
        internal static bool Running { get { return running; } }
        internal static int Port { get { return port; } }

        /// <summary>
        /// Returns true when the API is already running or starts now, false when the store is
        /// unavailable or no port in the range binds. The running flag is checked once without the
        /// lock for the common case, then again inside it so two concurrent callers cannot both
        /// start a listener.
        /// </summary>
        internal static bool Start()
        {
            if (running) return true;
            lock (Sync)
            {
                if (running) return true;
                // The token, the audit trail and most handlers depend on Store, so the API refuses
                // to start rather than serve requests it cannot answer.
                Store.EnsureReady();
                if (!Store.Ready)
                {
                    Program.LogCategory("服务", "ERROR", "本地接口未启动：壳数据库不可用（" + Store.InitError + "）");
                    return false;
                }
                // Loaded or created before any port is bound, so the very first request can
                // already be authenticated.
                CurrentToken = Store.EnsureToken();
                HttpListener candidate = null;
                for (int offset = 0; offset < PortAttempts; offset++)
                {
                    int candidatePort = DefaultPort + offset;
                    HttpListener attempt = new HttpListener();
                    attempt.Prefixes.Add("http://127.0.0.1:" + candidatePort + "/");
                    // The first listener that starts wins; port is assigned only here, so a failed
                    // probe never leaves a port value that nothing is listening on.
                    try { attempt.Start(); candidate = attempt; port = candidatePort; break; }
                    catch (Exception ex)
                    {
                        // The failed listener is closed before the next port is tried. Only the
                        // first failure is logged, so a fully occupied range writes one warning
                        // plus the final error.
                        try { attempt.Close(); } catch { }
                        if (offset == 0) Program.LogCategory("服务", "WARN", "回环端口 " + candidatePort + " 不可用（" + ex.Message + "），尝试顺延端口");
                    }
                }
                if (candidate == null)
                {
                    Program.LogCategory("服务", "ERROR", "本地接口未启动：回环端口全部被占用");
                    return false;
                }
                // The listener is stored and running set before the accept thread starts, so
                // AcceptLoop always sees a non-null listener on its first pass.
                listener = candidate;
                startedAt = DateTime.Now;
                running = true;
                // Background thread, so it does not keep the process alive on exit.
                acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "本地接口" };
                acceptThread.Start();
                Program.LogCategory("服务", "INFO", "本地接口已启动：仅回环监听，令牌鉴权，端口 " + port);
                Store.Audit("本地接口启动", "监听=回环，端口=" + port, "成功", "INFO");
                return true;
            }
        }

        /// <summary>
        /// Clears running before stopping the listener. That order makes the pending GetContext in
        /// AcceptLoop throw while running is already false, so the loop exits without logging a
        /// warning. Calling it when nothing was started only sets the flags.
        /// </summary>
        internal static void Stop()
        {
            lock (Sync)
            {
                running = false;
                try
                {
                    if (listener != null) { listener.Stop(); listener.Close(); }
                }
                catch { }
                listener = null;
            }
        }

        /// <summary>
        /// Blocks on GetContext and queues each connection to the thread pool, so a slow handler
        /// never delays the next accept. Any exception from GetContext ends the loop; it is logged
        /// only when running is still true, meaning the listener failed rather than Stop closing
        /// it.
        /// </summary>
        private static void AcceptLoop()
        {
            while (running)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch
                {
                    if (running) Program.LogCategory("服务", "WARN", "本地接口接受连接失败，监听结束");
                    break;
                }
                ThreadPool.QueueUserWorkItem(delegate(object state) { HandleSafe((HttpListenerContext)state); }, context);
            }
        }

        /// <summary>
        /// Last line of defence for a worker: unexpected exceptions are logged and answered with a
        /// 500 envelope. That reply is itself wrapped in a try because headers or body may already
        /// have been sent. The finally always closes the response, which is also what sends the
        /// empty 204 for preflight requests.
        /// </summary>
        private static void HandleSafe(HttpListenerContext context)
        {
            try { Handle(context); }
            catch (Exception ex)
            {
                Program.LogCategory("服务", "ERROR", "本地接口处理异常：" + ex.Message);
                try { Respond(context, 500, Failure("INTERNAL", "接口内部错误", "请稍后重试")); } catch { }
            }
            finally { try { context.Response.Close(); } catch { } }
        }

        /// <summary>
        /// Order matters: CORS headers, preflight, path check, health, token, route, body parse,
        /// handler. Because preflight and /api/health come before the token check, both answer
        /// without a token; every other /api/ path needs a valid token before even a 404 for an
        /// unknown path is given.
        /// </summary>
        private static void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            context.Response.Headers["Access-Control-Allow-Origin"] = "*";
            context.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
            context.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type, X-Shell-Token, Authorization";
            context.Response.Headers["Access-Control-Max-Age"] = "600";
            // Browser preflights carry no token, so they are answered with 204 before
            // authentication.
            if (string.Equals(request.HttpMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase)) { context.Response.StatusCode = 204; return; }
            string path = NormalizePath(request.Url.AbsolutePath);
            if (!path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)) { Respond(context, 404, Failure("NOT_FOUND", "接口不存在", "仅提供 /api/ 下的本地接口")); return; }
            if (string.Equals(path, "/api/health", StringComparison.OrdinalIgnoreCase)) { Respond(context, 200, Success(new Dictionary<string, object> { { "status", "ok" }, { "time", Store.Now() } })); return; }
            // Every rejected call is audited with the path it tried, then answered 401.
            if (!TokenValid(request)) { Store.Audit("接口鉴权", path, "拒绝：令牌无效或缺失", "WARN"); Respond(context, 401, Failure("UNAUTHORIZED", "令牌无效或已失效", "请使用客户端下发的本地接口令牌；轮换后旧令牌立即失效")); return; }
            Func<ApiRequest, object> handler;
            if (!Handlers.TryGetValue(path, out handler)) { Respond(context, 404, Failure("NOT_FOUND", "接口不存在：" + path, "可调用 /api/system/capabilities 查看全部命令")); return; }
            try
            {
                // ReadBody is called inside this try, so malformed JSON becomes its 400 ApiError
                // through the catch below and not a 500.
                ApiRequest call = new ApiRequest { Path = path, Method = request.HttpMethod, Body = ReadBody(request) };
                // A query item with no name, such as "?verbose", has a null key and is skipped.
                // For a repeated name NameValueCollection returns the values joined with commas,
                // so ?k=a&k=b reads as "a,b".
                foreach (string key in request.QueryString.AllKeys) if (key != null) call.Query[key] = request.QueryString[key];
                object data = handler(call);
                Respond(context, 200, Success(data));
            }
            catch (ApiError error) { Respond(context, error.Status, Failure(error.Code, error.Message, error.Hint)); }
        }

        /// <summary>
        /// Strips trailing slashes but never empties the path: "/api/system/info//" becomes
        /// "/api/system/info", "/" stays "/", and a null path is treated as "/".
        /// </summary>
        private static string NormalizePath(string path)
        {
            string result = path ?? "/";
            while (result.Length > 1 && result.EndsWith("/", StringComparison.Ordinal)) result = result.Substring(0, result.Length - 1);
            return result;
        }

        /// <summary>
        /// Takes the token from X-Shell-Token, or else from "Authorization: Bearer ..."; for
        /// "Bearer  abc " the text after the first seven characters is trimmed to "abc". A missing
        /// token is passed on as null or empty and Store.ValidateToken decides the result.
        /// </summary>
        private static bool TokenValid(HttpListenerRequest request)
        {
            string token = request.Headers[TokenHeader];
            if (string.IsNullOrEmpty(token))
            {
                string auth = request.Headers["Authorization"];
                if (!string.IsNullOrEmpty(auth) && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) token = auth.Substring(7).Trim();
            }
            return Store.ValidateToken(token);
        }

        /// <summary>
        /// No body, an empty or whitespace-only body, and the JSON literal null all yield an empty
        /// dictionary, so handlers never see a null Body. Text that does not deserialize into an
        /// object raises a 400 through Bad.
        /// </summary>
        private static Dictionary<string, object> ReadBody(HttpListenerRequest request)
        {
            if (!request.HasEntityBody) return new Dictionary<string, object>();
            using (Stream stream = request.InputStream)
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                string raw = reader.ReadToEnd();
                if (string.IsNullOrWhiteSpace(raw)) return new Dictionary<string, object>();
                try { return Json.Deserialize<Dictionary<string, object>>(raw) ?? new Dictionary<string, object>(); }
                catch { throw Bad("请求体不是合法的 JSON 对象", "Content-Type 用 application/json，请求体为 {  } 形式的对象"); }
            }
        }

        /// <summary>
        /// Success envelope; a handler that returns null still yields data as an empty object.
        /// </summary>
        private static Dictionary<string, object> Success(object data)
        {
            return new Dictionary<string, object> { { "ok", true }, { "data", data ?? new Dictionary<string, object>() } };
        }

        /// <summary>
        /// Failure envelope; null message or hint becomes an empty string so clients can rely on
        /// every field being present.
        /// </summary>
        private static Dictionary<string, object> Failure(string code, string message, string hint)
        {
            return new Dictionary<string, object> { { "ok", false }, { "code", code }, { "message", message ?? string.Empty }, { "hint", hint ?? string.Empty } };
        }

        /// <summary>
        /// Serialises before touching the response, so a serialisation error leaves status and
        /// headers unset and HandleSafe can still send its 500. The byte length is set explicitly
        /// from the UTF-8 bytes, not from the string length, because Chinese text takes several
        /// bytes per character.
        /// </summary>
        private static void Respond(HttpListenerContext context, int status, object payload)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(payload));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentEncoding = Encoding.UTF8;
            context.Response.Headers["Cache-Control"] = "no-store";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        // ------------------------------------------------------------------ 处理

        private static object SystemInfo(ApiRequest request)
        {
            // uptimeSeconds is clamped at zero in case the local clock moves backwards after
            // start.
            return new Dictionary<string, object>
            {
                { "product", "示例企业" },
                { "appId", "com.elvonor" },
                { "version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() },
                { "mode", Program.CurrentMode },
                { "startedAt", startedAt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) },
                { "uptimeSeconds", (int)Math.Max(0, (DateTime.Now - startedAt).TotalSeconds) },
                { "elevated", 共用安装.安装核心.是否管理员() },
                { "listen", "loopback" },
                { "dataRoot", Store.DataSummary() },
                { "token", Store.TokenSummary() },
                { "service", ContentService.Instance.State },
                { "activeVersion", SiteUpdater.ActiveVersion() ?? string.Empty }
            };
        }

        private static object SystemCapabilities(ApiRequest request)
        {
            // Built from Commands on every call, so the listing always matches that table.
            List<Dictionary<string, object>> commands = new List<Dictionary<string, object>>();
            foreach (CommandDef command in Commands)
            {
                commands.Add(new Dictionary<string, object>
                {
                    { "path", command.Path }, { "method", command.Method }, { "requiresAdmin", command.RequiresAdmin },
                    { "readOnly", command.ReadOnly }, { "description", command.Description }, { "params", command.Parameters }, { "cli", command.Cli }
                });
            }
            return new Dictionary<string, object> { { "version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() }, { "auth", TokenHeader }, { "loopbackOnly", true }, { "commands", commands } };
        }

        /// <summary>
        /// Store replaces the token and reports how many old ones it revoked. CurrentToken is
        /// updated under Sync to match. affected counts the revoked tokens plus the new one, so
        /// revoked 2 gives affected 3. The new token is deliberately left out of the reply.
        /// </summary>
        private static object SystemTokenRotate(ApiRequest request)
        {
            int revoked;
            string token = Store.RotateToken(out revoked);
            lock (Sync) CurrentToken = token;
            return new Dictionary<string, object>
            {
                { "rotated", true },
                { "revoked", revoked },
                { "affected", revoked + 1 },
                { "tokenFile", "接口令牌.txt" },
                { "hint", "新令牌已写入受 ACL 保护的文件，接口不回显令牌本身" }
            };
        }

        /// <summary>
        /// Passes the service's own status object through unchanged.
        /// </summary>
        private static object ServiceStatus(ApiRequest request)
        {
            return ContentService.Instance.Status();
        }

        private static object ServiceStart(ApiRequest request)
        {
            // Start returns false when the service was already running; that becomes affected 0
            // and an "already running" audit entry rather than an error.
            bool changed = ContentService.Instance.Start();
            Store.Audit("服务启动", "内容同步服务", changed ? "成功" : "已在运行", "INFO");
            return Mutation(changed ? 1 : 0, ContentService.Instance.Status());
        }

        private static object ServiceStop(ApiRequest request)
        {
            // Same pattern as start: false means it was already stopped, giving affected 0.
            bool changed = ContentService.Instance.Stop();
            Store.Audit("服务停止", "内容同步服务", changed ? "成功" : "已停止", "INFO");
            return Mutation(changed ? 1 : 0, ContentService.Instance.Status());
        }

        private static object ServiceRestart(ApiRequest request)
        {
            // Unlike start and stop, a false result here is audited as a startup failure at ERROR
            // level, yet the call still returns 200 with affected 0.
            bool changed = ContentService.Instance.Restart();
            Store.Audit("服务重启", "内容同步服务", changed ? "成功" : "启动失败", changed ? "INFO" : "ERROR");
            return Mutation(changed ? 1 : 0, ContentService.Instance.Status());
        }

        /// <summary>
        /// Shared reply shape for service changes: affected is 1 when state changed, 0 when not,
        /// plus the fresh status.
        /// </summary>
        private static Dictionary<string, object> Mutation(int affected, Dictionary<string, object> detail)
        {
            return new Dictionary<string, object> { { "affected", affected }, { "status", detail } };
        }

        private static object ServiceLogs(ApiRequest request)
        {
            // Page is at least 1; size is clamped into 1..200, so size=0 becomes 1 and size=1000
            // becomes 200. The clamped values, not the requested ones, are echoed back with the
            // total.
            int page = Math.Max(1, request.Int("page", 1));
            int size = Math.Max(1, Math.Min(200, request.Int("size", 20)));
            int total;
            List<Dictionary<string, object>> items = Store.QueryLogs(page, size, request.Text("level", null), request.Text("category", null), request.Text("keyword", null), out total);
            return new Dictionary<string, object> { { "page", page }, { "size", size }, { "total", total }, { "items", items } };
        }

        /// <summary>
        /// keys is read from the JSON body only, never the query string. A JSON array gives one key
        /// per element, a single scalar gives one key, and an absent or null value leaves keys
        /// null, whose meaning Store.GetSettings decides. availableKeys always lists every defined
        /// setting.
        /// </summary>
        private static object SettingsGet(ApiRequest request)
        {
            List<string> keys = null;
            object named;
            if (request.Body.TryGetValue("keys", out named) && named != null)
            {
                keys = new List<string>();
                System.Collections.IList items = named as System.Collections.IList;
                if (items != null) foreach (object item in items) keys.Add(Convert.ToString(item));
                else keys.Add(Convert.ToString(named));
            }
            List<string> available = new List<string>();
            foreach (Store.SettingDef definition in Store.Settings) available.Add(definition.Key);
            return new Dictionary<string, object> { { "items", Store.GetSettings(keys) }, { "availableKeys", available } };
        }

        /// <summary>
        /// A zero affected count from Store.SetSetting means rejection; FindSetting then tells an
        /// unknown key (UNKNOWN_KEY) from a known key with a bad value (INVALID_VALUE, using
        /// Store's reason). A missing value is written as an empty string. Each outcome is audited
        /// before the reply or exception.
        /// </summary>
        private static object SettingsSet(ApiRequest request)
        {
            string key = request.Text("key", null);
            if (string.IsNullOrEmpty(key)) throw Bad("缺少 key", "可用键：" + string.Join("、", AvailableKeys()));
            string reason;
            int affected = Store.SetSetting(key, request.Text("value", string.Empty), out reason);
            if (affected == 0)
            {
                if (Store.FindSetting(key) == null)
                {
                    Store.Audit("设置写入", key, "拒绝：未知键", "WARN");
                    throw new ApiError(400, "UNKNOWN_KEY", "未知设置项：" + key, "可用键：" + string.Join("、", AvailableKeys()));
                }
                Store.Audit("设置写入", key + "=" + request.Text("value", string.Empty), "拒绝：" + reason, "WARN");
                throw new ApiError(400, "INVALID_VALUE", reason, "按设置项的取值类型重新提交");
            }
            Store.Audit("设置写入", key + "=" + request.Text("value", string.Empty), "成功", "INFO");
            return new Dictionary<string, object> { { "affected", affected }, { "key", key }, { "value", request.Text("value", string.Empty) }, { "updatedAt", Store.Now() } };
        }

        /// <summary>
        /// Produces "key（type）" strings for hints, one per defined setting in Store order.
        /// </summary>
        private static string[] AvailableKeys()
        {
            string[] keys = new string[Store.Settings.Length];
            for (int index = 0; index < Store.Settings.Length; index++) keys[index] = Store.Settings[index].Key + "（" + Store.Settings[index].Type + "）";
            return keys;
        }

        /// <summary>
        /// A fresh updater per request. Its text log goes to the 发布包 category with an [接口更新]
        /// prefix, and its numeric progress callback is ignored; progress is tracked through Record
        /// instead.
        /// </summary>
        private static SiteUpdater NewUpdater()
        {
            return new SiteUpdater(
                SiteUpdater.ResolveServer(null),
                delegate(string text) { Program.LogCategory("发布包", "INFO", "[接口更新] " + text); },
                delegate(int value) { });
        }

        private static Dictionary<string, object> UpdateInfo(ApiRequest request)
        {
            // The progress fields are read under UpdateSync, as in UpdateStatus.
            lock (UpdateSync)
            {
                // The SiteUpdater calls run while UpdateSync is held, so a concurrent Record waits
                // until this snapshot is built.
                return new Dictionary<string, object>
                {
                    { "activeVersion", SiteUpdater.ActiveVersion() ?? string.Empty },
                    { "currentVersion", SiteUpdater.CurrentVersion() },
                    { "versions", SiteUpdater.CachedVersions() },
                    { "cacheBytes", SiteUpdater.CacheBytes() },
                    { "lastCheckAt", lastCheckAt.HasValue ? lastCheckAt.Value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) : string.Empty },
                    { "state", updateState },
                    { "lastReceipt", lastReceipt }
                };
            }
        }

        /// <summary>
        /// Fetches and checks the manifest without downloading. Any failure becomes 502
        /// UPDATE_CHECK_FAILED and leaves the shared progress untouched; only success sets state
        /// "checked" at 20 percent and stamps lastCheckAt.
        /// </summary>
        private static object UpdateManifest(ApiRequest request)
        {
            SiteUpdater.ManifestInfo manifest;
            try { manifest = NewUpdater().CheckManifest(); }
            catch (Exception ex) { throw new ApiError(502, "UPDATE_CHECK_FAILED", ex.Message, "检查网络后重试；也可用 /api/service/logs 查看发布包类别日志"); }
            lock (UpdateSync) { lastCheckAt = DateTime.Now; updateState = "checked"; updateStage = "检查"; updatePercent = 20; }
            return ManifestPayload(manifest);
        }

        private static Dictionary<string, object> ManifestPayload(SiteUpdater.ManifestInfo manifest)
        {
            // Null text fields from the manifest become empty strings; size is also given in
            // readable form via Store.SizeText.
            return new Dictionary<string, object>
            {
                { "available", manifest.available },
                { "version", manifest.version ?? string.Empty },
                { "file", manifest.file ?? string.Empty },
                { "size", manifest.size },
                { "sizeText", Store.SizeText(manifest.size) },
                { "sha256", manifest.sha256 ?? string.Empty },
                { "publishedAt", manifest.publishedAt ?? string.Empty },
                { "minVersion", manifest.minVersion ?? string.Empty },
                { "sigAlg", manifest.sigAlg ?? string.Empty },
                { "verified", true }
            };
        }

        /// <summary>
        /// Check then download, each step persisted and reported through Record under one receipt.
        /// An ApiError such as the 409 for no release is rethrown unchanged so it is not rewrapped
        /// as 502; any other exception is recorded as a failed stage, audited and answered 502.
        /// </summary>
        private static object UpdateDownload(ApiRequest request)
        {
            string receipt = NewReceipt();
            List<Dictionary<string, object>> stages = new List<Dictionary<string, object>>();
            SiteUpdater updater = NewUpdater();
            try
            {
                SiteUpdater.ManifestInfo manifest = updater.CheckManifest();
                Record(stages, receipt, "download", "检查", -1, "", manifest.version, "成功", "清单验签通过", manifest.sha256, "INFO", 20);
                if (!manifest.available)
                {
                    Record(stages, receipt, "download", "完成", -1, "", "", "失败", "服务器暂无可用版本", "", "WARN", 100);
                    throw new ApiError(409, "UPDATE_NO_RELEASE", "服务器当前没有可用的发布包", "稍后再试");
                }
                SiteUpdater.PackageInfo package = updater.DownloadPackage(manifest);
                Record(stages, receipt, "download", "校验", -1, "", package.Version, "成功", (package.Reused ? "命中本地缓存" : "下载完成") + "，大小与 SHA-256 一致", package.Sha256, "INFO", 100);
                Store.Audit("更新下载", "v" + package.Version, "成功", "INFO");
                return Receipt(receipt, "download", "完成", "", package.Version, package.Sha256, stages);
            }
            catch (ApiError) { throw; }
            catch (Exception ex)
            {
                Record(stages, receipt, "download", "失败", -1, "", "", "失败", ex.Message, "", "ERROR", 100);
                Store.Audit("更新下载", "", "失败：" + ex.Message, "ERROR");
                throw new ApiError(502, "UPDATE_DOWNLOAD_FAILED", ex.Message, "网络中断可重试，已下载的部分会断点续传");
            }
        }

        /// <summary>
        /// Runs check, download, verify and switch under one receipt, reporting 5, 15, 55, 75, 95
        /// and 100 percent. previous is captured before anything changes so every stage and the
        /// failure record can show the starting version. A 409 for no release passes through
        /// unchanged; other exceptions are recorded with from and to both set to previous, then
        /// answered 502.
        /// </summary>
        private static object UpdateApply(ApiRequest request)
        {
            string receipt = NewReceipt();
            List<Dictionary<string, object>> stages = new List<Dictionary<string, object>>();
            SiteUpdater updater = NewUpdater();
            string previous = SiteUpdater.ActiveVersion() ?? string.Empty;
            lock (UpdateSync) { updateState = "applying"; updateStage = "检查"; updatePercent = 5; lastReceipt = receipt; }
            try
            {
                SiteUpdater.ManifestInfo manifest = updater.CheckManifest();
                lock (UpdateSync) { lastCheckAt = DateTime.Now; }
                Record(stages, receipt, "apply", "检查", -1, previous, manifest.version, "成功", "清单验签通过", manifest.sha256, "INFO", 15);
                if (!manifest.available)
                {
                    Record(stages, receipt, "apply", "完成", -1, previous, previous, "失败", "服务器暂无可用版本", "", "WARN", 100);
                    throw new ApiError(409, "UPDATE_NO_RELEASE", "服务器当前没有可用的发布包", "稍后再试");
                }
                SiteUpdater.PackageInfo package = updater.DownloadPackage(manifest);
                Record(stages, receipt, "apply", "下载", -1, previous, package.Version, "成功", "更新包已就绪（" + Store.SizeText(package.Size) + "）", package.Sha256, "INFO", 55);
                Record(stages, receipt, "apply", "校验", -1, previous, package.Version, "成功", "大小与 SHA-256 一致", package.Sha256, "INFO", 75);
                // ApplyPackage returns the version it switched to; that value, not
                // manifest.version, is used for the remaining stages and the reply.
                string target = updater.ApplyPackage(manifest, package);
                Record(stages, receipt, "apply", "切换", -1, previous, target, "成功", "版本指针已切换，旧版本保留用于回退", package.Sha256, "INFO", 95);
                Record(stages, receipt, "apply", "完成", -1, previous, target, "成功", "已应用到 v" + target, package.Sha256, "INFO", 100);
                Store.Audit("更新落地", previous + " → " + target + "，SHA-256=" + package.Sha256, "成功", "INFO");
                return Receipt(receipt, "apply", "完成", previous, target, package.Sha256, stages);
            }
            catch (ApiError) { throw; }
            catch (Exception ex)
            {
                Record(stages, receipt, "apply", "失败", -1, previous, previous, "失败", ex.Message, "", "ERROR", 100);
                Store.Audit("更新落地", previous, "失败：" + ex.Message, "ERROR");
                throw new ApiError(502, "UPDATE_APPLY_FAILED", ex.Message, "当前版本未被替换，可重试；需要回到旧版时调用 /api/update/rollback");
            }
        }

        /// <summary>
        /// Needs no updater instance: TryRollback works on local versions only. Failure is
        /// recorded, audited and answered 409 with Store-independent text from TryRollback. Success
        /// stages are logged at WARN level, marking rollback as noteworthy even when it works.
        /// </summary>
        private static object UpdateRollback(ApiRequest request)
        {
            string receipt = NewReceipt();
            List<Dictionary<string, object>> stages = new List<Dictionary<string, object>>();
            Record(stages, receipt, "rollback", "检查", -1, "", "", "成功", "读取本地版本指针", "", "INFO", 15);
            string current, target, message;
            if (!SiteUpdater.TryRollback(out current, out target, out message))
            {
                Record(stages, receipt, "rollback", "失败", -1, current, "", "失败", message, "", "ERROR", 100);
                Store.Audit("更新回退", current, "失败：" + message, "ERROR");
                throw new ApiError(409, "ROLLBACK_UNAVAILABLE", message, "至少需要保留一个低于当前版本的历史版本才能回退");
            }
            Record(stages, receipt, "rollback", "切换", -1, current, target, "成功", "版本指针已切换到 v" + target, "", "WARN", 80);
            Record(stages, receipt, "rollback", "完成", -1, current, target, "成功", message, "", "WARN", 100);
            Store.Audit("更新回退", current + " → " + target, "成功", "WARN");
            return Receipt(receipt, "rollback", "完成", current, target, "", stages);
        }

        /// <summary>
        /// The progress fields are copied together under the lock so state, stage and percent
        /// belong to the same moment; activeVersion is read afterwards, outside it.
        /// </summary>
        private static object UpdateStatus(ApiRequest request)
        {
            Dictionary<string, object> status = new Dictionary<string, object>();
            lock (UpdateSync)
            {
                status["state"] = updateState;
                status["stage"] = updateStage;
                status["percent"] = updatePercent;
                status["lastReceipt"] = lastReceipt;
                status["lastCheckAt"] = lastCheckAt.HasValue ? lastCheckAt.Value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) : string.Empty;
            }
            status["activeVersion"] = SiteUpdater.ActiveVersion() ?? string.Empty;
            return status;
        }

        private static object UpdateHistory(ApiRequest request)
        {
            // Same paging rules as ServiceLogs: page at least 1, size clamped into 1..200.
            int page = Math.Max(1, request.Int("page", 1));
            int size = Math.Max(1, Math.Min(200, request.Int("size", 20)));
            int total;
            List<Dictionary<string, object>> items = Store.QueryUpdateHistory(page, size, out total);
            return new Dictionary<string, object> { { "page", page }, { "size", size }, { "total", total }, { "items", items } };
        }

        /// <summary>
        /// Receipt ids take the form UP-yyyyMMddHHmmss-xxxx, local time to the second plus four hex
        /// digits from two random bytes. Two receipts created in the same second therefore differ
        /// only by those 16 random bits, 65536 possible values.
        /// </summary>
        private static string NewReceipt()
        {
            byte[] entropy = new byte[2];
            using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider()) random.GetBytes(entropy);
            return "UP-" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "-" + entropy[0].ToString("x2", CultureInfo.InvariantCulture) + entropy[1].ToString("x2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Persists one event, appends it to the stage list returned to the caller, updates the
        /// shared progress and logs it. State becomes "failed" when status is 失败, "idle" once
        /// percent reaches 100, otherwise "applying": a download's check at 20 gives "applying",
        /// its final 100 gives "idle".
        /// </summary>
        private static void Record(List<Dictionary<string, object>> stages, string receipt, string action, string stage, int unused, string from, string to, string status, string message, string sha256, string level, int percent)
        {
            long id = Store.AddUpdateEvent(receipt, action, stage, from, to, status, message, sha256, level);
            stages.Add(new Dictionary<string, object> { { "id", id }, { "stage", stage }, { "status", status }, { "message", message }, { "at", Store.Now() } });
            lock (UpdateSync)
            {
                updateStage = stage;
                updatePercent = percent;
                updateState = string.Equals(status, "失败", StringComparison.Ordinal) ? "failed" : (percent >= 100 ? "idle" : "applying");
                lastReceipt = receipt;
            }
            Program.LogCategory("发布包", level, "[更新回执 " + receipt + "] " + stage + "：" + status + "，" + message);
        }

        private static Dictionary<string, object> Receipt(string receipt, string action, string stage, string from, string to, string sha256, List<Dictionary<string, object>> stages)
        {
            // affected is always 1 here, and activeVersion is read after the action so it shows
            // the version now in effect.
            return new Dictionary<string, object> { { "receipt", receipt }, { "action", action }, { "stage", stage }, { "fromVersion", from }, { "toVersion", to }, { "sha256", sha256 ?? string.Empty }, { "affected", 1 }, { "stages", stages }, { "activeVersion", SiteUpdater.ActiveVersion() ?? string.Empty } };
        }

        // -------------------- 数据库（固定契约路由）

        private static Store.DbDef RequireDb(ApiRequest request)
        {
            // Shared by every /api/db handler: a missing name is a 400, a name Store does not know
            // is a 404.
            string name = request.Text("name", null);
            if (string.IsNullOrEmpty(name)) throw Bad("缺少 name", "可用库：shell、logs");
            Store.DbDef def = Store.FindDatabase(name);
            if (def == null) throw new ApiError(404, "DB_NOT_FOUND", "未知数据库：" + name, "可用库：shell、logs");
            return def;
        }

        private static object DbDatabases(ApiRequest request)
        {
            // Tables and Writable are copied into lists for the reply; size is read per database
            // on every call.
            List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
            foreach (Store.DbDef def in Store.Databases)
            {
                long bytes = Store.DbBytes(def);
                List<string> tables = new List<string>(def.Tables);
                List<string> writable = new List<string>(def.Writable);
                items.Add(new Dictionary<string, object> { { "name", def.Name }, { "label", def.Label }, { "bytes", bytes }, { "sizeText", Store.SizeText(bytes) }, { "tables", tables }, { "writable", writable } });
            }
            return new Dictionary<string, object> { { "items", items }, { "note", "令牌表不通过接口暴露；审计、回执与日志表只读" } };
        }

        private static object DbSchema(ApiRequest request)
        {
            Store.DbDef def = RequireDb(request);
            string error;
            // table may be null, leaving Store.Schema to decide which tables to describe; any
            // error text from Store becomes a 400 listing the allowed tables.
            List<Dictionary<string, object>> tables = Store.Schema(def, request.Text("table", null), out error);
            if (error != null) throw new ApiError(400, "DB_SCHEMA_FAILED", error, "表名限定为：" + string.Join("、", def.Tables));
            return new Dictionary<string, object> { { "name", def.Name }, { "tables", tables } };
        }

        private static object DbRows(ApiRequest request)
        {
            Store.DbDef def = RequireDb(request);
            string table = request.Text("table", null);
            // Unlike schema, rows requires an explicit table.
            if (string.IsNullOrEmpty(table)) throw Bad("缺少 table", "可用表：" + string.Join("、", def.Tables));
            int page = Math.Max(1, request.Int("page", 1));
            // Row pages allow up to 500, higher than the 200 cap on log and history pages; page is
            // at least 1.
            int size = Math.Max(1, Math.Min(500, request.Int("size", 20)));
            int total;
            string error;
            List<Dictionary<string, object>> rows = Store.Rows(def, table, page, size, out total, out error);
            if (error != null) throw new ApiError(400, "DB_ROWS_FAILED", error, "可用表：" + string.Join("、", def.Tables));
            return new Dictionary<string, object> { { "name", def.Name }, { "table", table }, { "page", page }, { "size", size }, { "total", total }, { "items", rows } };
        }

        private static object DbRow(ApiRequest request)
        {
            Store.DbDef def = RequireDb(request);
            // Defaults to the settings table with action update; key is required and a missing
            // value is passed as an empty string.
            string table = request.Text("table", "settings");
            string action = request.Text("action", "update");
            string key = request.Text("key", null);
            if (string.IsNullOrEmpty(key)) throw Bad("缺少 key", "设置表以 key 定位行，可用键：" + string.Join("、", AvailableKeys()));
            string error, value;
            // Store reports the value it stored through value, which is what the audit and the
            // reply show, not the raw input.
            int affected = Store.WriteRow(def, table, action, key, request.Text("value", ""), out error, out value);
            if (affected == 0)
            {
                Store.Audit("数据库写入", def.Name + "." + table + " " + action + " " + key, "拒绝：" + error, "WARN");
                throw new ApiError(400, "DB_WRITE_FAILED", error, "只有设置表可写；审计、回执与日志不可篡改");
            }
            Store.Audit("数据库写入", def.Name + "." + table + " " + action + " " + key + "=" + value, "影响 " + affected + " 行", "INFO");
            return new Dictionary<string, object> { { "affected", affected }, { "key", key }, { "value", value } };
        }

        private static object DbSql(ApiRequest request)
        {
            Store.DbDef def = RequireDb(request);
            string sql = request.Text("sql", null);
            string error;
            // Success is signalled by a non-null result, failure by null with error text; a null
            // sql is passed through for Store to reject.
            Dictionary<string, object> result = Store.Sql(def, sql, out error);
            if (result == null) throw new ApiError(400, "DB_SQL_FAILED", error, "只读接口；写库请用 /api/db/row 或 /api/settings/set");
            // Reads result["rows"], so Store.Sql's result must contain that key, or the indexer
            // throws and HandleSafe answers 500. The SQL text is cut to 120 characters for the
            // audit entry.
            Store.Audit("数据库查询", def.Name + "：" + Shorten(sql, 120), "返回 " + result["rows"] + " 行", "INFO");
            return result;
        }

        private static object DbBackup(ApiRequest request)
        {
            Store.DbDef def = RequireDb(request);
            string file, sha;
            long bytes;
            string error;
            // Store supplies the file name, size and SHA-256 of the backup; a false return becomes
            // 500 with Store's error.
            if (!Store.Backup(def.Name, out file, out bytes, out sha, out error)) throw new ApiError(500, "DB_BACKUP_FAILED", error, "确认我的文档可写后重试");
            return new Dictionary<string, object> { { "affected", 1 }, { "name", def.Name }, { "file", file }, { "bytes", bytes }, { "sizeText", Store.SizeText(bytes) }, { "sha256", sha }, { "folder", "我的文档\\示例企业\\备份" } };
        }

        private static object DbRestore(ApiRequest request)
        {
            Store.DbDef def = RequireDb(request);
            string file = request.Text("file", null);
            if (string.IsNullOrEmpty(file)) throw Bad("缺少 file", "file 为备份文件名，可在 我的文档\\示例企业\\备份 下找到");
            string error;
            if (!Store.Restore(def.Name, file, out error)) throw new ApiError(500, "DB_RESTORE_FAILED", error, "确认备份文件完整且未被占用");
            // Only the file name part is echoed, so a value given with a directory is reported by
            // name alone.
            return new Dictionary<string, object> { { "affected", 1 }, { "name", def.Name }, { "file", Path.GetFileName(file) }, { "integrity", "ok" } };
        }

        private static string Shorten(string text, int max)
        {
            // Null gives an empty string; text over max is cut and gets an ellipsis, so 130
            // characters with max 120 become 121.
            if (string.IsNullOrEmpty(text) || text.Length <= max) return text ?? string.Empty;
            return text.Substring(0, max) + "…";
        }

        /// <summary>
        /// Guards the shared update progress below, which concurrent update requests and the info
        /// and status endpoints all touch.
        /// </summary>
        private static readonly object UpdateSync = new object();
        /// <summary>
        /// One of "idle", "checked", "applying" or "failed", as set by UpdateManifest, UpdateApply
        /// and Record.
        /// </summary>
        private static string updateState = "idle";
        private static string updateStage = string.Empty;
        private static int updatePercent;
        private static string lastReceipt = string.Empty;
        /// <summary>
        /// Null until a manifest check succeeds; readers then report it as an empty string.
        /// </summary>
        private static DateTime? lastCheckAt;
    }
}

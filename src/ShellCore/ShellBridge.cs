/*
 * Connects a WebView2 page to its host WinForms window in both directions. The injected transport
 * script posts each page call as a JSON message. Handle parses the message and hands it to the ui
 * delegate. Dispatch checks the configured allowlist and routes the call to one handler per
 * method. Each handler answers exactly once through ReplyOk or ReplyError, which run
 * __shellResolve in the page, while Emit pushes unsolicited events the same way. Attach must set
 * core first, because Run silently drops every script while core is null.
 */
using System.IO;
using System.Reflection;
using System.Text;

namespace ShellCore
{
    /// <summary>桥接注入脚本（不落盘）。</summary>
    internal sealed class ShellBridge
    {
        // 附件上限 64 MB
        private const int MaxPayloadBytes = 64 * 1024 * 1024;
        // 只建传输层：把页面调用打包成 JSON 经 chrome.webview.postMessage 发给宿主。
        private const string TransportScript =
            "(function(){" +
            "if(window.ShellTransport){return;}" +
            "window.ShellTransport={call:function(id,method,params){" +
            "if(!(window.chrome&&window.chrome.webview)){return;}" +
            "window.chrome.webview.postMessage(JSON.stringify({type:'call',id:String(id),method:String(method),params:params||'{}'}));" +
            "}};" +
            "})();";
        private readonly System.Windows.Forms.Form owner;
        /// <summary>
        /// Handle routes every dispatch through this delegate, so the dialogs, the toast and the
        /// owner.Text change all run wherever the delegate executes them.
        /// </summary>
        private readonly System.Action<System.Action> ui;
        /// <summary>
        /// Stays null until Attach is called; Run reads it on every reply and event.
        /// </summary>
        private Microsoft.Web.WebView2.Core.CoreWebView2 core;
        /// <summary>
        /// Shared by Emit, Handle and the two reply methods. The constructor raises its length
        /// limit because base64 payloads can far exceed the serializer's default maximum.
        /// </summary>
        private readonly System.Web.Script.Serialization.JavaScriptSerializer json =
            new System.Web.Script.Serialization.JavaScriptSerializer();
        internal ShellBridge(System.Windows.Forms.Form owner, System.Action<System.Action> ui)
        {
            this.owner = owner;
            this.ui = ui;
            json.MaxJsonLength = int.MaxValue;
        }
        /// <summary>
        /// Any reply or event produced before this call is discarded by Run, not queued.
        /// </summary>
        internal void Attach(Microsoft.Web.WebView2.Core.CoreWebView2 value)
        {
            core = value;
        }
        internal static string PlatformScript()
        {
            // Returns the transport script unchanged; the same script works on every injection
            // because of its own guard.
            return TransportScript;
        }
        /// <summary>向页面公布本机 HTTP API 是否可用；可用时带上地址、token 与请求头名。</summary>
        internal static string LocalApiScript()
        {
            if (!LocalApi.Running)
            {
                return "(function(){window.ElvonorLocalApi={available:false};})();";
            }
            // Serializing BaseUrl and CurrentToken turns them into quoted, escaped JavaScript
            // string literals. The header name is a fixed literal.
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
            return "(function(){window.ElvonorLocalApi={available:true,base:" +
                ser.Serialize(LocalApi.BaseUrl) + ",token:" +
                ser.Serialize(LocalApi.CurrentToken) + ",header:'X-Shell-Token'};})();";
        }
        /// <summary>读取内嵌的 shell-shim.js 脚本。</summary>
        internal static string ShimScript()
        {
            // The resource is looked up by this exact name. A missing resource yields null, so the
            // method returns an empty string and nothing is injected.
            using (Stream res = typeof(ShellBridge).Assembly.GetManifestResourceStream("shell-shim.js"))
            {
                if (res == null) { return string.Empty; }
                using (StreamReader reader = new StreamReader(res, Encoding.UTF8)) { return reader.ReadToEnd(); }
            }
        }
        /// <summary>向当前页面派发原生事件。</summary>
        internal void Emit(string name, object data)
        {
            // Null data is sent as {}. The window.NativeShell&& guard makes the script do nothing
            // on a page where NativeShell is not defined.
            string payload = json.Serialize(data ?? new System.Collections.Generic.Dictionary<string, object>());
            Run("window.NativeShell&&window.NativeShell.__shellEmit(" +
                json.Serialize(name) + "," + payload + ");");
        }
        /// <summary>
        /// Returns without any reply on empty text, malformed JSON, a null result, a type other
        /// than call, or a missing id. For example,
        /// {"type":"call","id":7,"method":"toast","params":"{\"text\":\"hi\"}"} becomes id "7" and
        /// args {text: "hi"}.
        /// </summary>
        internal void Handle(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            System.Collections.Generic.Dictionary<string, object> message;
            try
            {
                // JSON that cannot be deserialized into a dictionary throws here, and the message
                // is dropped silently.
                message = json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(text);
            }
            catch
            {
                return;
            }
            if (message == null)
            {
                return;
            }
            object type;
            message.TryGetValue("type", out type);
            // The comparison is ordinal and case-sensitive, so "Call" is ignored.
            if (!string.Equals(System.Convert.ToString(type, System.Globalization.CultureInfo.InvariantCulture),
                "call", System.StringComparison.Ordinal))
            {
                return;
            }
            string id = ToText(message, "id");
            string method = ToText(message, "method");
            // params is JSON text nested as a string inside the message, so it is deserialized a
            // second time here.
            System.Collections.Generic.Dictionary<string, object> args = ParseArgs(ToText(message, "params"));
            if (id == null)
            {
                return;
            }
            // 所有桥接调用都在 UI 线程执行
            ui.Invoke(delegate
            {
                try
                {
                    // An exception from any handler, such as an IO error while reading or writing
                    // a file, is logged. It is then turned into a FAILED reply carrying the
                    // exception message.
                    Dispatch(id, method, args);
                }
                catch (System.Exception ex)
                {
                    Program.LogCategory("服务", "ERROR", "桥接异常 " + method + "：" + ex.Message);
                    ReplyError(id, "FAILED", "调用失败：" + ex.Message);
                }
            });
        }
        /// <summary>
        /// Never returns null. Empty, malformed or literal-null input gives an empty dictionary, so
        /// handlers see a missing key as null through ToText. The method builds its own parser with
        /// a raised limit because it is static and cannot use the json field.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, object> ParseArgs(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return new System.Collections.Generic.Dictionary<string, object>();
            }
            try
            {
                System.Web.Script.Serialization.JavaScriptSerializer parser = new System.Web.Script.Serialization.JavaScriptSerializer();
                parser.MaxJsonLength = int.MaxValue;
                return parser.Deserialize<System.Collections.Generic.Dictionary<string, object>>(raw) ??
                    new System.Collections.Generic.Dictionary<string, object>();
            }
            catch
            {
                return new System.Collections.Generic.Dictionary<string, object>();
            }
        }
        private void Dispatch(string id, string method, System.Collections.Generic.Dictionary<string, object> args)
        {
            Program.LogCategory("界面", "INFO", "桥接调用：" + method);
            // The allowlist check runs before the switch. A method the configuration rejects gets
            // UNSUPPORTED with a different message from an unknown method.
            if (!ShellConfig.IsBridgeMethodAllowed(method))
            {
                ReplyError(id, "UNSUPPORTED", "当前项目未开放该方法：" + method);
                return;
            }
            switch (method)
            {
                case "pickFile":
                    PickFile(id, args);
                    break;
                case "saveFile":
                    SaveFile(id, args);
                    break;
                case "toast":
                    ShowToast(id, args);
                    break;
                case "openExternal":
                    OpenExternal(id, args);
                    break;
                case "getInfo":
                    // Answered inline. platform and appId are fixed values, and the version comes
                    // from the assembly.
                    ReplyOk(id, new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "platform", "windows" },
                        { "appVersion", AppVersion() },
                        { "appId", "com.elvonor" }
                    });
                    break;
                case "setTitle":
                    SetTitle(id, args);
                    break;
                default:
                    // Reached for method names that the configuration allows but that no case
                    // handles.
                    ReplyError(id, "UNSUPPORTED", "不支持的方法：" + method);
                    break;
            }
        }
        private void PickFile(string id, System.Collections.Generic.Dictionary<string, object> args)
        {
            string accept = ToText(args, "accept");
            // True only when the value reads as a boolean true; see ToBool.
            bool multiple = ToBool(args, "multiple");
            using (System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Title = "选择文件";
                dialog.Multiselect = multiple;
                dialog.CheckFileExists = true;
                dialog.Filter = BuildFilter(accept);
                // Any result other than OK, including closing the dialog, is reported as
                // CANCELLED.
                if (dialog.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK)
                {
                    ReplyError(id, "CANCELLED", "已取消选择");
                    return;
                }
                System.Collections.Generic.List<object> files = new System.Collections.Generic.List<object>();
                long total = 0;
                foreach (string path in dialog.FileNames)
                {
                    System.IO.FileInfo info = new System.IO.FileInfo(path);
                    // The running total is checked before each file is read, so the file that
                    // crosses the limit is never read. Files read before it are discarded. For
                    // example, 40 MB then 30 MB gives 70 MB, which exceeds 64 MB, so the call
                    // fails after only the first file was read.
                    total += info.Length;
                    if (total > MaxPayloadBytes)
                    {
                        ReplyError(id, "FAILED", "所选文件过大（上限 64 MB）");
                        return;
                    }
                    byte[] data = System.IO.File.ReadAllBytes(path);
                    string mime = GuessMime(path);
                    files.Add(new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "name", info.Name },
                        { "size", info.Length },
                        { "mime", mime },
                        { "dataUrl", "data:" + mime + ";base64," + System.Convert.ToBase64String(data) }
                    });
                }
                ReplyOk(id, new System.Collections.Generic.Dictionary<string, object> { { "files", files } });
            }
        }
        private void SaveFile(string id, System.Collections.Generic.Dictionary<string, object> args)
        {
            string name = ToText(args, "name");
            string dataUrl = ToText(args, "dataUrl");
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(dataUrl))
            {
                ReplyError(id, "FAILED", "缺少 name 或 dataUrl");
                return;
            }
            // Removes any directory part, so "a/b/c.txt" becomes "c.txt". It is used only as the
            // suggested name; the user picks the final path.
            string fileName = System.IO.Path.GetFileName(name);
            // Everything after the first comma is decoded as base64. The header before it is not
            // checked, so "data:x;base64,aGk=" decodes to the bytes of "hi".
            int comma = dataUrl.IndexOf(',');
            if (string.IsNullOrEmpty(fileName) || comma < 0)
            {
                ReplyError(id, "FAILED", "参数格式不正确");
                return;
            }
            byte[] data;
            try
            {
                data = System.Convert.FromBase64String(dataUrl.Substring(comma + 1));
            }
            catch
            {
                ReplyError(id, "FAILED", "dataUrl 不是合法的 Base64");
                return;
            }
            // The limit is checked on the decoded bytes, after decoding succeeds.
            if (data.Length > MaxPayloadBytes)
            {
                ReplyError(id, "FAILED", "文件过大（上限 64 MB）");
                return;
            }
            using (System.Windows.Forms.SaveFileDialog dialog = new System.Windows.Forms.SaveFileDialog())
            {
                dialog.Title = "保存文件";
                dialog.FileName = fileName;
                dialog.OverwritePrompt = true;
                // The first filter uses the suggested name's extension. A name with no extension
                // produces the pattern "*".
                dialog.Filter = "文件|*" + System.IO.Path.GetExtension(fileName) + "|所有文件|*.*";
                // 保存对话框的初始目录定位到约定的下载目录
                string downloadDir = ShellConfig.DocumentsDownloadDir();
                // If the download directory cannot be created, the error is only logged and the
                // dialog opens in its default location.
                try
                {
                    System.IO.Directory.CreateDirectory(downloadDir);
                    dialog.InitialDirectory = downloadDir;
                }
                catch (System.Exception ex)
                {
                    Program.LogCategory("界面", "WARN", "准备导出目录失败（沿用系统默认）：" + ex.Message);
                }
                if (dialog.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK)
                {
                    ReplyError(id, "CANCELLED", "已取消保存");
                    return;
                }
                // Overwrites an existing file once the dialog's overwrite prompt has been
                // accepted.
                System.IO.File.WriteAllBytes(dialog.FileName, data);
                ReplyOk(id, new System.Collections.Generic.Dictionary<string, object> { { "saved", true } });
            }
        }
        private void ShowToast(string id, System.Collections.Generic.Dictionary<string, object> args)
        {
            string text = ToText(args, "text");
            if (string.IsNullOrEmpty(text))
            {
                ReplyError(id, "FAILED", "缺少 text");
                return;
            }
            // The toast is shown with the host window as owner. Success is replied right after
            // Show returns.
            ToastForm.Show(owner, text);
            ReplyOk(id, new System.Collections.Generic.Dictionary<string, object> { { "ok", true } });
        }
        private void OpenExternal(string id, System.Collections.Generic.Dictionary<string, object> args)
        {
            string url = ToText(args, "url");
            System.Uri uri;
            // Only absolute http and https URLs pass. For example, "mailto:a" and relative paths
            // are DENIED before the host check.
            if (!System.Uri.TryCreate(url, System.UriKind.Absolute, out uri) ||
                (uri.Scheme != System.Uri.UriSchemeHttp && uri.Scheme != System.Uri.UriSchemeHttps))
            {
                ReplyError(id, "DENIED", "只允许打开 http/https 链接");
                return;
            }
            if (!ShellConfig.IsExternalHostAllowed(uri.Host))
            {
                ReplyError(id, "DENIED", "该域名不在外链白名单内：" + uri.Host);
                return;
            }
            // Hands the normalized absolute URL to the shell, which opens it with the system's
            // default handler.
            System.Diagnostics.Process.Start(uri.AbsoluteUri);
            ReplyOk(id, new System.Collections.Generic.Dictionary<string, object> { { "ok", true } });
        }
        private void SetTitle(string id, System.Collections.Generic.Dictionary<string, object> args)
        {
            string title = ToText(args, "title");
            // Only a missing title is rejected. An empty string is accepted and clears the window
            // caption.
            if (title == null)
            {
                ReplyError(id, "FAILED", "缺少 title");
                return;
            }
            // Longer titles are cut to their first 120 characters.
            if (title.Length > 120)
            {
                title = title.Substring(0, 120);
            }
            owner.Text = title;
            ReplyOk(id, new System.Collections.Generic.Dictionary<string, object> { { "ok", true } });
        }
        // ---- 调用结果回传（resolve / reject）----
        private void ReplyOk(string id, object data)
        {
            // The second argument, true here and false in ReplyError, tells __shellResolve whether
            // the call succeeded. Null data is sent as {}.
            string payload = json.Serialize(data ?? new System.Collections.Generic.Dictionary<string, object>());
            Run("window.NativeShell&&window.NativeShell.__shellResolve(" +
                json.Serialize(id) + ",true," + payload + ");");
        }
        private void ReplyError(string id, string code, string message)
        {
            // The page receives failures as an object with code values CANCELLED, FAILED, DENIED
            // or UNSUPPORTED plus a readable message.
            System.Collections.Generic.Dictionary<string, object> error =
                new System.Collections.Generic.Dictionary<string, object> { { "code", code }, { "message", message } };
            Run("window.NativeShell&&window.NativeShell.__shellResolve(" +
                json.Serialize(id) + ",false," + json.Serialize(error) + ");");
        }
        private void Run(string script)
        {
            // Reads the field once, so the null check and the call use the same instance.
            Microsoft.Web.WebView2.Core.CoreWebView2 target = core;
            if (target == null)
            {
                return;
            }
            try
            {
                // 不等待脚本执行结果
                target.ExecuteScriptAsync(script);
            }
            catch (System.Exception ex)
            {
                // Only exceptions thrown synchronously by ExecuteScriptAsync are caught and logged
                // here. The returned task is not observed.
                Program.LogCategory("服务", "ERROR", "桥接回传失败：" + ex.Message);
            }
        }
        private static string AppVersion()
        {
            try
            {
                return typeof(ShellBridge).Assembly.GetName().Version.ToString();
            }
            catch
            {
                return "0.0.0.0";
            }
        }
        /// <summary>把 accept（MIME 前缀或扩展名）译成 Windows 选择框的 Filter。</summary>
        private static string BuildFilter(string accept)
        {
            if (string.IsNullOrWhiteSpace(accept) || accept.IndexOf("*/*", System.StringComparison.Ordinal) >= 0)
            {
                return "所有文件|*.*";
            }
            System.Collections.Generic.List<string> patterns = new System.Collections.Generic.List<string>();
            foreach (string raw in accept.Split(','))
            {
                string item = raw.Trim().ToLowerInvariant();
                if (item.Length == 0)
                {
                    continue;
                }
                switch (item)
                {
                    case "image/*":
                        patterns.AddRange(new[] { "*.png", "*.jpg", "*.jpeg", "*.gif", "*.webp", "*.bmp", "*.svg" });
                        break;
                    case "text/*":
                        patterns.AddRange(new[] { "*.txt", "*.md", "*.csv", "*.json", "*.log" });
                        break;
                    case "audio/*":
                        patterns.AddRange(new[] { "*.mp3", "*.wav", "*.m4a", "*.ogg" });
                        break;
                    case "video/*":
                        patterns.AddRange(new[] { "*.mp4", "*.webm", "*.mov", "*.mkv" });
                        break;
                    default:
                        // Bare extensions get a "*" prefix, and "*.x" patterns are kept as they
                        // are. Other MIME types, such as "application/pdf", are ignored.
                        if (item.StartsWith(".", System.StringComparison.Ordinal))
                        {
                            patterns.Add("*" + item);
                        }
                        else if (item.StartsWith("*.", System.StringComparison.Ordinal))
                        {
                            patterns.Add(item);
                        }
                        break;
                }
            }
            // When nothing usable was recognized, the dialog falls back to all files rather than a
            // filter that matches nothing.
            if (patterns.Count == 0)
            {
                return "所有文件|*.*";
            }
            string joined = string.Join(";", patterns.ToArray());
            return "允许的文件|" + joined + "|所有文件|*.*";
        }
        private static string GuessMime(string path)
        {
            // Decides by lowercased extension only; the file content is not inspected. Unlisted
            // extensions map to application/octet-stream.
            switch (System.IO.Path.GetExtension(path).ToLowerInvariant())
            {
                case ".png": return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".webp": return "image/webp";
                case ".bmp": return "image/bmp";
                case ".svg": return "image/svg+xml";
                case ".pdf": return "application/pdf";
                case ".json": return "application/json";
                case ".txt":
                case ".log":
                case ".md": return "text/plain";
                case ".csv": return "text/csv";
                case ".zip": return "application/zip";
                default: return "application/octet-stream";
            }
        }
        private static bool ToBool(System.Collections.Generic.Dictionary<string, object> source, string key)
        {
            object value;
            bool parsed;
            // Convert.ToString turns a JSON true into "True", which bool.TryParse accepts. Values
            // such as "1", "yes" or a missing key give false.
            return source != null && source.TryGetValue(key, out value) && value != null &&
                bool.TryParse(System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), out parsed) && parsed;
        }
        private static string ToText(System.Collections.Generic.Dictionary<string, object> source, string key)
        {
            object value;
            // Returns null for a null source, a missing key or a null value. Numbers are converted
            // with the invariant culture, so an id of 7 becomes "7".
            return source != null && source.TryGetValue(key, out value) && value != null
                ? System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)
                : null;
        }
    }
}

/*
 * Decides which local directory holds the web site to show, and keeps a versioned cache of site
 * packages under the app home. Prepare picks the embedded package or the remote path by source
 * mode, and PreferDiskResource may then swap in a disk resource package with an equal or higher
 * number. The remote path fetches a JSON manifest and checks its required fields, its RS256
 * signature, the minimum client version and a published time that must not go backwards. It then
 * downloads with resume, checks size and SHA-256, extracts into a .staging- directory and moves
 * that into a version directory. The current.txt pointer and the published_at.txt state file are
 * the state these steps share, and CheckManifest, DownloadPackage and ApplyPackage expose the same
 * flow as steps that can be called one at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ShellCore
{
    /// <summary>
    /// 站点加载与版本获取。
    ///
    /// 站点可来自内置资源包、本地缓存或磁盘资源包；联网时按服务器地址拉取更新清单，
    /// 验签后下载、校验并解压，激活之后本地文件对应的就是服务器指定版本的站点。
    ///
    /// 服务端 /api/releases/latest 返回：
    /// { "可用":true, "版本":"1.1.0", "文件":"site-1.1.0.zip", "大小":123,
    ///   "校验":"…", "发布时间":"…", "最低版本":"1.0.0",
    ///   "签名算法":"RS256", "签名":"&lt;base64 RSA 签名&gt;" }
    /// </summary>
    internal sealed class SiteUpdater
    {
        /// <summary>
        /// Name of the file under the cache root whose text is the directory name of the active
        /// site; WritePointer writes it, and FindLastGood and ActiveVersion read it.
        /// </summary>
        private const string PointerName = "current.txt";
        /// <summary>
        /// A directory counts as a usable site only if this file exists directly inside it; see
        /// IsUsable.
        /// </summary>
        private const string IndexFile = "index.html";
        /// <summary>
        /// Kept directly under the app root, not the cache root; its first line is the last
        /// accepted published time, used to refuse manifests whose time goes backwards.
        /// </summary>
        private const string StateFile = "published_at.txt";

        /// <summary>
        /// Base URI that relative API paths such as api/releases/latest are resolved against with
        /// new Uri(base, relative).
        /// </summary>
        private readonly string serverBase;
        /// <summary>
        /// Receives short status texts for display; the constructor swaps null for a no-op.
        /// </summary>
        private readonly Action<string> onStatus;
        /// <summary>
        /// Receives -1 while the amount of work is unknown, and 0 to 100 as a percentage otherwise.
        /// </summary>
        private readonly Action<int> onProgress;
        /// <summary>
        /// Last embedded site directory that was logged, so repeated PrepareEmbedded calls on one
        /// instance log the same directory only once.
        /// </summary>
        private string lastEmbeddedLogDir;

        // 客户端侧异常家族：表达失败种类，便于分发派发恢复策略
        private enum FailureKind { Download, Hash, Signature, Incompatible, Other }

        /// <summary>
        /// Carries a FailureKind so Describe can prefix the message and Recover can pick the
        /// suffix; in PrepareRemote only the Download kind keeps a partial package file for resume.
        /// </summary>
        private sealed class ReleaseException : Exception
        {
            internal readonly FailureKind Kind;
            internal ReleaseException(FailureKind kind, string message, Exception inner) : base(message, inner) { Kind = kind; }
            internal ReleaseException(FailureKind kind, string message) : this(kind, message, null) { }
        }

        /// <summary>
        /// Null callbacks are replaced with empty delegates, so the rest of the class calls
        /// onStatus and onProgress without null checks.
        /// </summary>
        internal SiteUpdater(string serverBase, Action<string> onStatus, Action<int> onProgress)
        {
            this.serverBase = serverBase;
            this.onStatus = onStatus ?? delegate(string text) { };
            this.onProgress = onProgress ?? delegate(int value) { };
        }

        internal static string AppRoot() { return ShellConfig.AppHome(); }
        /// <summary>
        /// The WebView2 user data folder and the site cache both live under the app home returned
        /// by ShellConfig.AppHome.
        /// </summary>
        internal static string UserDataDir() { return Path.Combine(AppRoot(), "webview2"); }
        internal static string CacheRoot() { return Path.Combine(AppRoot(), "site"); }

        /// <summary>
        /// Lookup order is user launcher.json, then the machine config, then a built-in default; in
        /// each file the key 服务器 is tried before server.
        /// </summary>
        internal static string ResolveServer(string[] args)
        {
            string file = UserConfigFile();
            string configured = ReadConfigValue(file, "服务器", "server");
            if (string.IsNullOrEmpty(configured)) configured = ReadConfigValue(MachineConfigFile(), "服务器", "server");
            if (string.IsNullOrEmpty(configured)) configured = "https://elvonor.example/";
            // The trailing slash matters because new Uri(base, "api/...") replaces the last path
            // segment of a base without one: a base ending in /app resolves api/health to
            // /api/health, while /app/ resolves it to /app/api/health.
            if (!configured.EndsWith("/", StringComparison.Ordinal)) configured += "/";
            return configured;
        }

        internal static string UserConfigFile() { return Path.Combine(AppRoot(), "launcher.json"); }

        /// <summary>
        /// Returns null when the common application data folder is unknown; ReadConfigValue treats
        /// a null file as absent.
        /// </summary>
        internal static string MachineConfigFile()
        {
            var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return string.IsNullOrEmpty(common) ? null : Path.Combine(common, "样例公司", "客户端配置.json");
        }

        /// <summary>
        /// 解析 WebView2 运行时目录:用户目录 launcher.json > 机器配置 > 程序目录上一级的 WebView2运行时。
        /// </summary>
        internal static string ResolveWebView2Folder()
        {
            string folder = ReadConfigValue(UserConfigFile(), "WebView2运行时");
            if (string.IsNullOrEmpty(folder)) folder = ReadConfigValue(MachineConfigFile(), "WebView2运行时");
            if (string.IsNullOrEmpty(folder))
            {
                // Last fallback: a folder named WebView2运行时 in the parent of the program
                // directory, made into a full path and used only if it exists.
                var local = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "WebView2运行时"));
                if (Directory.Exists(local)) folder = local;
            }
            if (string.IsNullOrEmpty(folder)) return null;
            // Whichever source supplied the folder, it is accepted only if msedgewebview2.exe sits
            // directly inside it; a configured path without that file also yields null.
            return File.Exists(Path.Combine(folder, "msedgewebview2.exe")) ? folder : null;
        }

        /// <summary>
        /// Keys are tried in order, and the first one with a non-null value whose trimmed text is
        /// not empty wins; for example {"服务器":" ","server":"x"} yields "x". A missing file or JSON
        /// that is not an object gives null, and a parse error is logged as a warning and also
        /// gives null.
        /// </summary>
        private static string ReadConfigValue(string file, params string[] keys)
        {
            if (file == null || !File.Exists(file)) return null;
            try
            {
                var json = new JavaScriptSerializer();
                var map = json.DeserializeObject(File.ReadAllText(file, Encoding.UTF8)) as Dictionary<string, object>;
                if (map == null) return null;
                foreach (var key in keys)
                {
                    object raw;
                    if (map.TryGetValue(key, out raw) && raw != null)
                    {
                        var value = raw.ToString().Trim();
                        if (value.Length > 0) return value;
                    }
                }
            }
            catch (Exception ex)
            {
                Program.LogCategory("界面", "WARN", "读取配置失败（忽略）：" + file + " -> " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Unlike ReadConfigValue, any failure is swallowed silently and a new empty dictionary
        /// comes back, so the result can always be changed and handed to WriteConfigMap.
        /// </summary>
        private static Dictionary<string, object> ReadConfigMap(string file)
        {
            try
            {
                if (file != null && File.Exists(file))
                {
                    var json = new JavaScriptSerializer();
                    var map = json.DeserializeObject(File.ReadAllText(file, Encoding.UTF8)) as Dictionary<string, object>;
                    if (map != null) return map;
                }
            }
            catch { }
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Creates the parent directory first and writes UTF-8 without a byte order mark, followed
        /// by a newline; serializer and IO exceptions propagate to the caller.
        /// </summary>
        private static void WriteConfigMap(string file, Dictionary<string, object> map)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var json = new JavaScriptSerializer();
            File.WriteAllText(file, json.Serialize(map) + Environment.NewLine, new UTF8Encoding(false));
        }

        // --- 磁盘资源包 ---------------------------------

        /// <summary>
        /// 磁盘资源包的根目录。优先取环境变量 ELVONOR_RESOURCE_DIR；
        /// 已安装时读取公共程序数据目录下的 FennoVel/客户端/界面资源/官网；
        /// 否则读取程序目录上一级的 运行时态/界面资源/官网。
        /// </summary>
        internal static string DiskRoot()
        {
            string dir = Environment.GetEnvironmentVariable("ELVONOR_RESOURCE_DIR");
            // The environment variable overrides both other choices; a relative value is resolved
            // against the current directory.
            if (!string.IsNullOrEmpty(dir)) return Path.GetFullPath(dir);
            if (共用安装.安装核心.已安装(安装配置.当前))
            {
                string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // Fixed fallback used when the common application data folder lookup returns
                // nothing.
                if (string.IsNullOrEmpty(common)) common = "C:\\ProgramData";
                return Path.GetFullPath(Path.Combine(common, "FennoVel", "客户端",
                    "界面资源", "官网"));
            }
            var devBase = AppDomain.CurrentDomain.BaseDirectory;
            var runtimeResource = Path.Combine(devBase, "..", "运行时态", "界面资源", "官网");
            return Path.GetFullPath(runtimeResource);
        }

        /// <summary>
        /// 磁盘资源包里版本号最大的那份，目录需满足 SiteUpdater.IsUsable。
        /// 未配置或无可用包返回 null；调用不会抛出，扫描失败论未命中。
        /// </summary>
        internal static string LatestDiskVersion()
        {
            try
            {
                string root = DiskRoot();
                if (!Directory.Exists(root)) return null;
                string best = null;
                foreach (string dir in Directory.GetDirectories(root))
                {
                    string name = Path.GetFileName(dir);
                    // Dot-prefixed names are skipped, the same rule that keeps .staging- and
                    // .download- entries out of the cache scans.
                    if (name.StartsWith(".", StringComparison.Ordinal)) continue;
                    if (!IsNumericVersion(name)) continue;
                    if (!IsUsable(dir)) continue;
                    // Comparison is numeric per segment, so 1.10 beats 1.9, and 1.0 equals 1.0.0;
                    // on equal values the directory found first stays the best.
                    if (best == null || CompareVersions(name, best) > 0) best = name;
                }
                return best;
            }
            catch (Exception ex)
            {
                Program.LogCategory("发布包", "ERROR", "扫描磁盘资源目录失败（忽略）：" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Does not check that the directory exists or is usable; PreferDiskResource passes a
        /// version already returned by LatestDiskVersion.
        /// </summary>
        internal static string DiskVersionDir(string version)
        {
            return Path.Combine(DiskRoot(), version);
        }

        // --------------------------------

        // --- 版本比较 ---------------------------------------------
        // SiteUpdater.IsNewerVersion(候选, 当前) 用数字版段比较；候选须为合法数字版段。

        internal static bool IsNewerVersion(string candidate, string current)
        {
            // A missing or non-numeric candidate is never newer, while an empty or non-numeric
            // current makes any valid candidate newer; for example IsNewerVersion("2.0", "内置站点")
            // is true.
            if (string.IsNullOrEmpty(candidate) || !IsNumericVersion(candidate)) return false;
            if (string.IsNullOrEmpty(current) || !IsNumericVersion(current)) return true;
            return CompareVersions(candidate, current) > 0;
        }

        /// <summary>
        /// 本盘当前登记的版本。
        /// 优先取磁盘资源包的最大版本；未配置磁盘资源包时回退到本地缓存最近一份，否则返回空串。
        /// </summary>
        internal static string CurrentVersion()
        {
            string diskVer = LatestDiskVersion();
            if (diskVer != null) return diskVer;
            string cached = FindLastGood();
            if (cached == null) return string.Empty;
            string name = Path.GetFileName(cached);
            // Embedded directories are named embedded- plus a hash prefix, so they report a fixed
            // label instead of a number; any other directory name is returned as it is.
            if (name.StartsWith("embedded-", StringComparison.OrdinalIgnoreCase)) return "内置站点";
            return name;
        }

        /// <summary>
        /// Reports status and indeterminate progress first; the disk package check runs after
        /// either branch, so a disk package with an equal or higher number can replace the chosen
        /// site.
        /// </summary>
        internal Result Prepare()
        {
            onStatus("检查更新…");
            onProgress(-1);
            // ShellConfig.SourceMode picks the branch: Embedded does not contact the network here,
            // and any other mode goes through the signed manifest path.
            var baseResult = ShellConfig.SourceMode == SiteMode.Embedded ? PrepareEmbedded() : PrepareRemote();
            return PreferDiskResource(baseResult);
        }

        /// <summary>
        /// 只用本地站点资源,不联网。
        /// </summary>
        internal Result PrepareLocal()
        {
            onStatus("正在加载内置站点…");
            onProgress(-1);
            Result result = PrepareEmbedded();
            string cached = FindLastGood();
            // When the embedded package is missing or fails to extract, the cached site from the
            // pointer or the newest usable cache directory is used instead; Ok builds a fresh
            // result, so Failed is false then.
            if (result.UseFallbackPage && cached != null)
                result = Ok(cached, Path.GetFileName(cached), "已加载本地缓存站点");
            return PreferDiskResource(result);
        }

        // --- 连通性预检 ------------------------------------------------
        // 只回答“能不能连上服务器、服务器是否正常”，不读云端版本。

        /// <summary>
        /// 探测服务器网关。超时、连接失败、解析失败、缺少状态或网关自报 "down" 时返回 false。
        /// 只发一次 GET，不读版本，不读 site/current.txt，也不做本地资源定位。
        /// </summary>
        internal bool ProbeGateway()
        {
            string url;
            try
            {
                // A malformed server base makes the Uri constructor throw, and that counts as
                // unreachable.
                url = new Uri(new Uri(serverBase), "api/health").ToString();
            }
            catch { return false; }

            try
            {
                var request = CreateRequest(url);
                // Shorter than the 15 second default from CreateRequest, so a dead server is
                // noticed quickly.
                request.Timeout = 4000;
                HttpWebResponse http = null;
                try { http = (HttpWebResponse)request.GetResponse(); }
                catch (WebException ex) { http = ex.Response as HttpWebResponse; if (http == null) return false; }
                string text;
                using (http)
                using (var stream = http.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                { text = reader.ReadToEnd(); }
                var map = DeserializeObject(text);
                if (map == null) return false;
                var status = ReadText(map, "状态");
                var gateway = ReadText(map, "网关");
                if (string.IsNullOrEmpty(status)) return false;
                // Status must be present and not down, while the gateway field may be missing and
                // fails only when it says down, in any case. Example: {"状态":"ok"} gives true,
                // {"状态":"ok","网关":"DOWN"} gives false.
                return !string.Equals(status, "down", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(gateway, "down", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // --- 更新清单检查 / 下载到缓存 / 应用到当前版本 ---------------

        /// <summary>
        /// 检查更新：拉取并校验清单，返回云端最新资源包的摘要（会验 RS256 签名与清单合法性）。
        /// 只查询，不下载、不写磁盘；网络或清单非法抛 InvalidOperationException。
        /// </summary>
        internal ManifestInfo CheckManifest()
        {
            // This check is outside the try, so it throws its own InvalidOperationException and
            // never reaches the logging catch blocks below.
            if (!UpdateSigning.IsTrusted)
                throw new InvalidOperationException("内置公钥自检未通过，已拒绝联网更新");
            var url = new Uri(new Uri(serverBase), "api/releases/latest").ToString();
            Program.LogCategory("发布包", "INFO", "接口检查更新清单：" + url);
            try
            {
                // Checks run in a fixed order: required fields, signature present, algorithm name,
                // signature over the manifest values, then the minimum client version; a missing
                // field is reported as Incompatible before any signature work.
                var release = FetchRelease(url);

                // 升级闸门相关字段（版本较旧的清单不带这些字段，按升级需求拒绝更新）
                if (IsMissingManifestField(release))
                    throw new ReleaseException(FailureKind.Incompatible, "服务端版本过旧，无法校验更新（清单缺少 published_at / min_version）");

                // ---- RS256 验签：验不过拒绝更新 ----
                if (string.IsNullOrWhiteSpace(release.sig))
                    throw new ReleaseException(FailureKind.Signature, "更新清单缺少签名 sig，已拒绝该更新包");
                if (!string.Equals(release.sig_alg, "RS256", StringComparison.OrdinalIgnoreCase))
                    throw new ReleaseException(FailureKind.Signature, "不支持的签名算法 sig_alg=" + release.sig_alg + "，已拒绝该更新包");
                // The signature covers available, version, file, size, sha256, published_at and
                // min_version as parsed, so a change to any of them after signing fails here.
                if (!UpdateSigning.Verify(release.available, release.version, release.file, release.size, release.sha256, release.published_at, release.min_version, release.sig))
                    throw new ReleaseException(FailureKind.Signature, "更新清单签名验证未通过，可能被篡改或由未知密钥签发");

                // Compares against the client version written into RequiresUpgrade; a min_version
                // that is not numeric does not block.
                if (RequiresUpgrade(release.min_version))
                    throw new ReleaseException(FailureKind.Incompatible, "当前客户端版本 v1.0.4.3 低于最低要求 v" + release.min_version + "，请升级客户端后重试");

                var manifest = new ManifestInfo();
                manifest.available = release.available;
                manifest.version = release.version;
                manifest.file = release.file;
                manifest.size = release.size;
                manifest.sha256 = release.sha256;
                manifest.publishedAt = release.published_at;
                manifest.minVersion = release.min_version;
                manifest.sigAlg = release.sig_alg;
                // File name, size, hash format and min_version are checked only when a package is
                // offered; a manifest with available false is returned after the signature checks
                // alone.
                if (release.available) ValidateRelease(release, SanitizeVersion(release.version));
                Program.LogCategory("发布包", "INFO", "接口清单验签通过：可用=" + (release.available ? "1" : "0") + "，版本=" + release.version);
                return manifest;
            }
            catch (ReleaseException failure)
            {
                Program.LogCategory("发布包", "ERROR", "接口检查更新失败：" + Describe(failure));
                // Every ReleaseException is rethrown as InvalidOperationException carrying the
                // described text, with the original as inner exception.
                throw new InvalidOperationException(Describe(failure), failure);
            }
            catch (Exception ex) when (!(ex is InvalidOperationException))
            {
                // The filter lets InvalidOperationException through unwrapped; other errors, such
                // as InvalidDataException from SanitizeVersion, get a generic prefix and are
                // wrapped.
                Program.LogCategory("发布包", "ERROR", "接口检查更新失败：" + ex.Message);
                throw new InvalidOperationException("检查更新失败：" + ex.Message, ex);
            }
        }

        /// <summary>
        /// 下载发布包到本地缓存并校验，返回缓存路径、版本与校验信息。
        /// 只产生 .download- 缓存文件，绝不写入当前版本目录、绝不切换当前版本。
        /// </summary>
        internal PackageInfo DownloadPackage(ManifestInfo manifest)
        {
            if (manifest == null || !manifest.available)
                throw new InvalidOperationException("服务器当前没有可用的发布包");
            // SanitizeVersion throws InvalidDataException for empty, overlong or '..' values and
            // for any character outside letters, digits, dot, underscore and hyphen, so the result
            // can be used inside a file name.
            var version = SanitizeVersion(manifest.version);
            Directory.CreateDirectory(CacheRoot());

            // 暂存名携带新版本号与散列前缀：换版本或换内容都不会误用旧缓存。
            var tag = string.IsNullOrEmpty(manifest.sha256) || manifest.sha256.Length < 8 ? "0" : manifest.sha256.Substring(0, 8);
            // Example: version 1.1.0 with a hash starting ab12cd34 gives
            // .download-1.1.0-ab12cd34.zip, and a hash shorter than 8 characters uses tag 0; the
            // dot prefix keeps the file out of version scans.
            var downloaded = Path.Combine(CacheRoot(), ".download-" + version + "-" + tag + ".zip");

            // A leftover file is reused only if its size and hash both match; anything else is
            // deleted, so the download below starts from zero instead of resuming.
            if (File.Exists(downloaded))
            {
                var size = new FileInfo(downloaded).Length;
                if (size == manifest.size && string.Equals(Sha256(downloaded), manifest.sha256, StringComparison.OrdinalIgnoreCase))
                {
                    Program.LogCategory("发布包", "INFO", "发布包命中本地缓存：" + downloaded);
                    return new PackageInfo { Path = downloaded, Version = version, Sha256 = manifest.sha256, Size = size, Reused = true };
                }
                TryDeleteFile(downloaded);
            }

            var url = new Uri(new Uri(serverBase), "api/releases/download").ToString();
            onStatus("下载中…");
            // Download may resume or return early; whatever it leaves is checked by size and then
            // by hash below, and a mismatch deletes the file before throwing.
            Download(url, downloaded, manifest.size);

            onStatus("校验中…");
            var actualSize = new FileInfo(downloaded).Length;
            if (actualSize != manifest.size)
            {
                TryDeleteFile(downloaded);
                throw new InvalidOperationException("更新包大小与清单不一致（清单 " + manifest.size + "，实际 " + actualSize + "）");
            }
            var actualHash = Sha256(downloaded);
            if (!string.Equals(actualHash, manifest.sha256, StringComparison.OrdinalIgnoreCase))
            {
                TryDeleteFile(downloaded);
                throw new InvalidOperationException("更新包 SHA-256 与清单不一致（清单 " + manifest.sha256 + "，实际 " + actualHash + "）");
            }
            Program.LogCategory("发布包", "INFO", "发布包下载并校验通过：v" + version + "，大小=" + actualSize + "，SHA-256=" + actualHash);
            // Reused is false for a fresh download; the file stays in the cache root for
            // ApplyPackage and is not removed here on success.
            return new PackageInfo { Path = downloaded, Version = version, Sha256 = actualHash, Size = actualSize, Reused = false };
        }

        /// <summary>
        /// 将已校验的发布包应用为当前版本：解压到暂存目录、原子激活版本目录并切换指针、
        /// 写入已校验的发布时间，并清理旧版本。返回已应用的版本号。
        /// </summary>
        internal string ApplyPackage(ManifestInfo manifest, PackageInfo package)
        {
            if (manifest == null || package == null) throw new InvalidOperationException("缺少发布包");
            // Mirrors the check in PrepareRemote: a manifest time that cannot be parsed, or that
            // is earlier than the stored one, is refused before anything is extracted; an equal
            // time is allowed.
            var state = LoadState();
            var publishedAt = ParsePublishedAt(manifest.publishedAt);
            if (!publishedAt.HasValue) throw new InvalidOperationException("服务器版本异常（发布时间格式无法识别：" + manifest.publishedAt + "）");
            if (state.PublishedAt.HasValue && publishedAt.Value < state.PublishedAt.Value)
                throw new InvalidOperationException("服务器版本时间早于已安装版本，已拒绝更新");

            var version = package.Version;
            // The package's version, as produced by DownloadPackage, names the target directory
            // under the cache root.
            var versionDir = Path.Combine(CacheRoot(), version);
            var staging = Path.Combine(CacheRoot(), ".staging-" + Guid.NewGuid().ToString("N"));
            // The previous site is captured before Activate rewrites the pointer, so
            // CleanupOldVersions can keep it.
            var previous = FindLastGood();
            var previousVersion = previous == null ? null : Path.GetFileName(previous);
            try
            {
                onStatus("正在解压…");
                ExtractSafely(package.Path, staging);
                // Activate moves staging into place and then rewrites current.txt; if the version
                // directory is already usable, it is kept and the new extraction is discarded.
                Activate(staging, versionDir);

                // The state is written only after activation succeeded, so a failed extraction
                // leaves the old published time in place.
                SaveState(manifest.publishedAt);

                CleanupOldVersions(version, previousVersion);
                onStatus("正在启动…");
                Program.LogCategory("发布包", "INFO", "接口已启用新版本：" + versionDir);
                return version;
            }
            finally
            {
                // Runs on success and on failure; after a successful move the staging path no
                // longer exists, so this only removes leftovers. The package file itself is left
                // in the cache.
                TryDeleteDirectory(staging);
            }
        }

        /// <summary>
        /// 本地已缓存并可用的版本列表（最新在前）。扫描 site/ 下形如版本号的目录，
        /// 每个都需满足 SiteUpdater.IsUsable（index.html 存在）。无版本目录时返回空数组。
        /// </summary>
        internal static string[] CachedVersions()
        {
            var list = new List<string>();
            try
            {
                var root = CacheRoot();
                if (!Directory.Exists(root)) return list.ToArray();
                foreach (var dir in Directory.GetDirectories(root))
                {
                    var name = Path.GetFileName(dir);
                    if (name.StartsWith(".", StringComparison.Ordinal)) continue;
                    if (!IsNumericVersion(name)) continue;
                    if (!IsUsable(dir)) continue;
                    list.Add(name);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, and the versions found up to that point are still sorted and
                // returned.
                Program.LogCategory("发布包", "WARN", "读取本地版本失败：" + ex.Message);
            }
            // Sorts highest first by swapping the arguments to CompareVersions; for example 1.2,
            // 1.10 and 1.9 become 1.10, 1.9, 1.2.
            list.Sort(delegate(string left, string right) { return CompareVersions(right, left); });
            return list.ToArray();
        }

        /// <summary>
        /// 本地资源包占用的总字节数，基于缓存目录下所有文件的实际大小。
        /// 计算失败或无访问权限时跳过相应文件并尽量返回已累计值。
        /// </summary>
        internal static long CacheBytes()
        {
            long total = 0;
            try
            {
                var root = CacheRoot();
                if (!Directory.Exists(root)) return 0;
                // The recursive scan counts every file under the cache root, including .download-
                // packages, .staging- leftovers, embedded- sites and current.txt.
                foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                {
                    try { total += new FileInfo(file).Length; } catch { }
                }
            }
            catch { }
            return total;
        }

        /// <summary>
        /// 当前已激活版本，优先读取指针文件；指针指向的目录若不可用则退回到
        /// 最近一份可用版本。无缓存时返回 null。
        /// </summary>
        internal static string ActiveVersion()
        {
            try
            {
                var pointer = Path.Combine(CacheRoot(), PointerName);
                if (File.Exists(pointer))
                {
                    var version = File.ReadAllText(pointer, Encoding.UTF8).Trim();
                    // Only a numeric pointer value is accepted, so a pointer to an embedded-
                    // directory falls through to the highest cached numeric version.
                    if (IsNumericVersion(version) && IsUsable(Path.Combine(CacheRoot(), version))) return version;
                }
            }
            catch { }
            // cached[0] is the highest version number, not necessarily the one activated last.
            var cached = CachedVersions();
            if (cached.Length > 0) return cached[0];
            return null;
        }

        /// <summary>
        /// 回退到缓存里最近一份低于当前激活版本的版本：切换指针，不删除旧版本也不重新下载。
        /// 无版本可回退时返回 false 并写入原因。
        /// </summary>
        internal static bool TryRollback(out string fromVersion, out string toVersion, out string message)
        {
            fromVersion = ActiveVersion();
            toVersion = null;
            message = null;
            // An empty cache is reported before a missing active version, so with no cache at all
            // the message is about the cache.
            var cached = CachedVersions();
            if (cached.Length == 0)
            {
                message = "本地没有可回退的版本";
                return false;
            }
            if (string.IsNullOrEmpty(fromVersion))
            {
                message = "当前没有已激活的版本，无需回退";
                return false;
            }
            string target = null;
            foreach (var candidate in cached)
            {
                // cached is sorted highest first, so the first lower entry is the nearest older
                // version; with 1.3, 1.2 and 1.1 cached and 1.3 active, the target is 1.2.
                if (CompareVersions(candidate, fromVersion) < 0) { target = candidate; break; }
            }
            if (target == null)
            {
                message = "没有低于 v" + fromVersion + " 的历史版本，无法回退";
                return false;
            }
            try
            {
                // The pointer is switched before the usability check; if the target is not usable
                // at that moment, the pointer is written back to the starting version.
                WritePointer(target);
                if (!IsUsable(Path.Combine(CacheRoot(), target)))
                {
                    WritePointer(fromVersion);
                    message = "回退目标不可用，已恢复到 v" + fromVersion;
                    return false;
                }
                toVersion = target;
                message = "已回退到 v" + target;
                Program.LogCategory("发布包", "WARN", "接口回退：" + fromVersion + " → " + target + "（指针已切换，旧版本保留）");
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from WritePointer are reported through message and a false result
                // instead of being thrown.
                message = "回退失败：" + ex.Message;
                Program.LogCategory("发布包", "ERROR", message);
                return false;
            }
        }

        // --- 发布清单 ---

        private sealed class ReleaseInfo
        {
            /// <summary>
            /// Named after the signed payload fields; ParseRelease fills them from the Chinese JSON
            /// keys listed in the class summary.
            /// </summary>
            public bool available;
            public string version, file, sha256, published_at, min_version, sig_alg, sig;
            /// <summary>
            /// Zero when the key is missing or cannot be converted, which ValidateRelease rejects
            /// for releases that are available.
            /// </summary>
            public long size;
        }

        // 连续失败汇总：失败期间只登记，恢复成功时记一条汇总日志
        private int failureStreak;
        /// <summary>
        /// failureLast keeps only the newest message; failureStartedAt is set on the first failure
        /// of a streak and is overwritten when the next streak starts.
        /// </summary>
        private string failureLast;
        private DateTime failureStartedAt;

        /// <summary>登记一次更新失败。首次失败时记录开始时间。</summary>
        internal void NoteReleaseFailure(string message)
        {
            if (failureStreak == 0) failureStartedAt = DateTime.Now;
            failureStreak++;
            failureLast = message;
        }

        /// <summary>连续失败后回到成功时调用：记录失败次数、历时与最终错误，并清零。</summary>
        private void FlushFailureStreak()
        {
            // Does nothing when there was no failure, so every success path can call it without
            // checking.
            if (failureStreak <= 0) return;
            Program.LogCategory("发布包", "WARN", "连续失败 " + failureStreak + " 次（历时 " + ElapsedText(failureStartedAt) + "），最终错误：" + Shorten(failureLast));
            failureStreak = 0;
            failureLast = null;
        }

        /// <summary>
        /// Whole seconds below one minute and whole minutes after that, both truncated: 59.9 s
        /// gives 59 秒, 150 s gives 2 分钟. Uses local time, like NoteReleaseFailure.
        /// </summary>
        private static string ElapsedText(DateTime startedAt)
        {
            var elapsed = DateTime.Now - startedAt;
            if (elapsed.TotalSeconds < 60) return (int)elapsed.TotalSeconds + " 秒";
            return (int)elapsed.TotalMinutes + " 分钟";
        }

        /// <summary>主目录下本地已应用的发布时间戳，用于识别"读到更早版本"。</summary>
        private sealed class ManifestState
        {
            // 本地已应用的发布时间戳
            internal DateTime? PublishedAt;
        }

        // --- 站点准备 ------------------------------------------------

        private Result PrepareRemote()
        {
            // Without a trusted key the network is not contacted: the last good cache is shown
            // with Failed set, or, with no cache, a fallback-page result is returned.
            if (!UpdateSigning.IsTrusted)
            {
                Program.LogCategory("安全", "ERROR", "内置公钥自检未通过，拒绝联网更新");
                var cached = FindLastGood();
                if (cached != null)
                {
                    var cachedVersion = Path.GetFileName(cached);
                    onProgress(100);
                    var refused = Ok(cached, cachedVersion, "内置公钥自检失败，已拒绝联网更新，继续使用本地缓存 v" + cachedVersion);
                    refused.Failed = true;
                    return refused;
                }
                return Fail("内置公钥自检失败（指纹与预期不一致），无法验证更新包，已拒绝更新。");
            }
            var url = new Uri(new Uri(serverBase), "api/releases/latest").ToString();
            Program.LogCategory("发布包", "INFO", "检查更新：" + url);
            // downloaded and staging are cleaned in finally; keepDownload decides whether a
            // partial .download- file survives for a later resume.
            string downloaded = null;
            string staging = null;
            bool keepDownload = false;
            // Loaded before any network call, so the rollback check compares against the time
            // recorded before this run.
            var state = LoadState();
            try
            {
                // Created up front so the download and staging paths below can be written under
                // it.
                Directory.CreateDirectory(CacheRoot());
                var release = FetchRelease(url);
                if (IsMissingManifestField(release))
                    throw new ReleaseException(FailureKind.Incompatible, "服务端版本过旧，无法校验更新（清单缺少 published_at / min_version）");
                if (string.IsNullOrWhiteSpace(release.sig))
                    throw new ReleaseException(FailureKind.Signature, "更新清单缺少签名 sig，已拒绝该更新包");
                if (!string.Equals(release.sig_alg, "RS256", StringComparison.OrdinalIgnoreCase))
                    throw new ReleaseException(FailureKind.Signature, "不支持的签名算法 sig_alg=" + release.sig_alg + "，已拒绝该更新包");
                if (!UpdateSigning.Verify(release.available, release.version, release.file, release.size, release.sha256, release.published_at, release.min_version, release.sig))
                    throw new ReleaseException(FailureKind.Signature, "更新清单签名验证未通过，可能被篡改或由未知密钥签发");
                Program.LogCategory("发布包", "INFO", "清单验签通过：可用=" + (release.available ? "1" : "0") + "，版本=" + release.version + "，发布时间=" + release.published_at);

                // The gate's result sets UpgradeRequired, which makes PreferDiskResource return it
                // unchanged so a disk package cannot hide the upgrade message.
                if (RequiresUpgrade(release.min_version))
                {
                    Program.LogCategory("发布包", "ERROR", "升级闸门拦截：客户端 v1.0.4.3 低于最低要求 v" + release.min_version);
                    var blocked = Fail("当前客户端版本 v1.0.4.3 低于最低要求 v" + release.min_version + "，请升级客户端后重试。");
                    blocked.UpgradeRequired = true;
                    return blocked;
                }

                // A signed available=0 is not a failure: the last good cache or the embedded site
                // is used, and any failure streak is flushed.
                if (!release.available)
                {
                    Program.LogCategory("发布包", "INFO", "清单 available=0（已验签，暂无发布包）");
                    var cached = FindLastGood();
                    if (cached != null)
                    {
                        var cachedVersion = Path.GetFileName(cached);
                        onProgress(100);
                        FlushFailureStreak();
                        return Ok(cached, cachedVersion, "暂无新版本，已加载本地缓存 v" + cachedVersion);
                    }
                    FlushFailureStreak();
                    return EmbeddedFallback("服务器当前没有可用的站点版本，且本地缓存为空");
                }

                // Package fields are validated only once the manifest offers a package;
                // ValidateRelease also throws Incompatible when the release itself is below
                // min_version.
                var version = SanitizeVersion(release.version);
                ValidateRelease(release, version);
                var publishedAt = ParsePublishedAt(release.published_at);
                if (!publishedAt.HasValue)
                    throw new ReleaseException(FailureKind.Other, "服务器版本异常（发布时间格式无法识别：" + release.published_at + "）");
                // Only a strictly earlier time is refused: with stored time T, a manifest at T
                // minus one second is refused and one at T passes.
                if (state.PublishedAt.HasValue && publishedAt.Value < state.PublishedAt.Value)
                {
                    Program.LogCategory("发布包", "ERROR", "检测到回滚：清单发布时间 " + release.published_at + " 早于已记录 " + state.PublishedAt.Value.ToString("u"));
                    var cached = FindLastGood();
                    if (cached != null)
                    {
                        var cachedVersion = Path.GetFileName(cached);
                        onProgress(100);
                        var refused = Ok(cached, cachedVersion, "服务器版本异常（时间早于已安装），已拒绝更新，继续使用本地缓存 v" + cachedVersion);
                        refused.Failed = true;
                        return refused;
                    }
                    return EmbeddedFallback("服务器版本异常（时间早于已安装），已拒绝更新");
                }

                var versionDir = Path.Combine(CacheRoot(), version);
                // An already extracted version directory is reused without a download; the
                // published time is recorded, and the pointer file is left as it is.
                if (IsUsable(versionDir))
                {
                    SaveState(release.published_at);
                    onProgress(100);
                    Program.LogCategory("发布包", "INFO", "命中本地缓存：" + versionDir);
                    FlushFailureStreak();
                    return Ok(versionDir, version, "已加载本地缓存 v" + version);
                }

                var previous = FindLastGood();
                var previousVersion = previous == null ? null : Path.GetFileName(previous);
                // The last good site is compared only when its name is numeric; an embedded-
                // directory or an empty cache goes straight to the download.
                if (previous != null && IsNumericVersion(previousVersion))
                {
                    int compare = CompareVersions(version, previousVersion);
                    // A server version equal to or lower than the local one keeps the local site,
                    // and the published time is saved only when they are equal; for example server
                    // 1.1.0 with local 1.2.0 keeps 1.2.0.
                    if (compare <= 0)
                    {
                        if (compare == 0) SaveState(release.published_at);
                        onProgress(100);
                        var message = compare == 0
                            ? "已是最新版本 v" + previousVersion
                            : "服务器版本 v" + version + " 低于本地 v" + previousVersion + "，已保留本地版本";
                        FlushFailureStreak();
                        return Ok(previous, previousVersion, message);
                    }
                }

                var downloadUrl = new Uri(new Uri(serverBase), "api/releases/download").ToString();
                var tag = release.sha256 != null && release.sha256.Length >= 8 ? release.sha256.Substring(0, 8) : "0";
                downloaded = Path.Combine(CacheRoot(), ".download-" + version + "-" + tag + ".zip");
                // Set before Download, so a Download failure keeps the partial file for resume;
                // the catch clears the flag for every other kind of failure.
                keepDownload = true;
                onStatus("下载中…");
                Download(downloadUrl, downloaded, release.size);
                onStatus("校验中…");
                // Back to indeterminate progress while the hash is computed.
                onProgress(-1);
                var actualSize = new FileInfo(downloaded).Length;
                // A size mismatch is a Hash failure, so finally deletes the file rather than
                // keeping it for resume.
                if (actualSize != release.size)
                    throw new ReleaseException(FailureKind.Hash, "更新包大小与清单不一致（清单 " + release.size + "，实际 " + actualSize + "）");
                var actualHash = Sha256(downloaded);
                Program.LogCategory("发布包", "INFO", "下载完成，实际大小=" + actualSize + "，SHA-256=" + actualHash);
                if (!string.Equals(actualHash, release.sha256, StringComparison.OrdinalIgnoreCase))
                    throw new ReleaseException(FailureKind.Hash, "更新包 SHA-256 与清单不一致（清单 " + release.sha256 + "，实际 " + actualHash + "）");
                Program.LogCategory("发布包", "INFO", "哈希校验通过");

                staging = Path.Combine(CacheRoot(), ".staging-" + Guid.NewGuid().ToString("N"));
                onStatus("正在解压…");
                // Extraction goes into a fresh .staging- directory, so a failed extraction does
                // not touch the version directory.
                ExtractSafely(downloaded, staging);
                Activate(staging, versionDir);
                SaveState(release.published_at);
                onStatus("正在启动…");
                onProgress(100);
                Program.LogCategory("发布包", "INFO", "已启用新版本：" + versionDir);
                // Cleanup runs after the pointer switch and keeps this version and the previous
                // one.
                CleanupOldVersions(version, previousVersion);
                FlushFailureStreak();
                return Ok(versionDir, version, "已更新到 v" + version);
            }
            catch (ReleaseException failure)
            {
                // Only a Download failure keeps the partial package; hash, signature and other
                // failures delete it, so a bad file is not resumed.
                keepDownload = keepDownload && failure.Kind == FailureKind.Download;
                NoteReleaseFailure(Describe(failure));
                return Recover(failure);
            }
            catch (Exception ex)
            {
                keepDownload = false;
                NoteReleaseFailure(ex.Message);
                // Any other exception, such as InvalidDataException from SanitizeVersion or
                // extraction, is treated as kind Other, so the cached site is kept and the update
                // is reported as refused.
                return Recover(new ReleaseException(FailureKind.Other, ex.Message, ex));
            }
            finally
            {
                if (downloaded != null && !keepDownload) TryDeleteFile(downloaded);
                if (staging != null) TryDeleteDirectory(staging);
            }
        }

        /// <summary>
        /// A disk package replaces a fallback-page result outright, but replaces a real site only
        /// when both versions are numeric and the disk version is equal or higher; Failed is
        /// carried over in both cases. Example: base 1.2.0 with disk 1.3 or 1.2.0 uses the disk
        /// package, while disk 1.1 keeps the base.
        /// </summary>
        private static Result PreferDiskResource(Result baseResult)
        {
            if (baseResult.UpgradeRequired) return baseResult;
            string diskVer = LatestDiskVersion();
            if (diskVer == null) return baseResult;
            string diskDir = DiskVersionDir(diskVer);
            if (baseResult.UseFallbackPage)
            {
                var fallback = Ok(diskDir, diskVer, (string.IsNullOrEmpty(baseResult.Message) ? string.Empty : baseResult.Message + "；") + "已加载磁盘资源包 v" + diskVer);
                fallback.Failed = baseResult.Failed;
                Program.LogCategory("发布包", "WARN", "基础站点不可用，改用磁盘资源包 v" + diskVer + "：" + diskDir);
                return fallback;
            }
            // A cached embedded- directory name is not numeric, so such a base is kept even when a
            // disk package exists.
            if (!IsNumericVersion(diskVer) || !IsNumericVersion(baseResult.Version)) return baseResult;
            int compare = CompareVersions(diskVer, baseResult.Version);
            if (compare < 0) return baseResult;
            var result = Ok(diskDir, diskVer, compare == 0
                ? "已加载磁盘资源包 v" + diskVer
                : "磁盘资源包 v" + diskVer + " 高于本地 v" + baseResult.Version + "，已优先加载 v" + diskVer);
            result.Failed = baseResult.Failed;
            Program.LogCategory("发布包", "INFO", "站点版本选择：基础=" + baseResult.Version + "，磁盘=" + diskVer + "，采用磁盘 v" + diskVer);
            return result;
        }

        /// <summary>
        /// Extracts the highest versioned embedded zip into a directory named embedded- plus the
        /// first 12 hex characters of its SHA-256, so the same bytes reuse one directory and
        /// different bytes get a new one.
        /// </summary>
        private Result PrepareEmbedded()
        {
            string resourceName, version;
            if (!FindEmbeddedPackage(out resourceName, out version))
                return Fail("安装包缺少内置站点资源，请重新获取程序。");
            Program.LogCategory("发布包", "INFO", "内嵌站点选用资源：" + resourceName + "（v" + version + "）");

            byte[] bytes;
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null) return Fail("安装包缺少内置站点资源，请重新获取程序。");
                bytes = new byte[stream.Length];
                int offset = 0;
                // Stream.Read may return fewer bytes than asked for, so reading loops until the
                // buffer is full or the stream ends.
                while (offset < bytes.Length)
                {
                    int read = stream.Read(bytes, offset, bytes.Length - offset);
                    if (read <= 0) break;
                    offset += read;
                }
            }

            string zipPath = null;
            string staging = null;
            try
            {
                onStatus("正在解压内置站点…");
                Directory.CreateDirectory(CacheRoot());
                zipPath = Path.Combine(CacheRoot(), ".embedded.zip");
                // The bytes are written to .embedded.zip so they can be hashed and opened with
                // ZipFile; finally deletes this file again.
                File.WriteAllBytes(zipPath, bytes);
                var hash = Sha256(zipPath);
                var siteDir = Path.Combine(CacheRoot(), "embedded-" + hash.Substring(0, 12));
                if (!IsUsable(siteDir))
                {
                    staging = Path.Combine(CacheRoot(), ".staging-" + Guid.NewGuid().ToString("N"));
                    ExtractSafely(zipPath, staging);
                    // Activate also rewrites current.txt to name this embedded directory; when the
                    // directory is already usable, the pointer is left unchanged.
                    Activate(staging, siteDir);
                }
                onProgress(100);
                if (!string.Equals(lastEmbeddedLogDir, siteDir, StringComparison.OrdinalIgnoreCase))
                {
                    lastEmbeddedLogDir = siteDir;
                    Program.LogCategory("发布包", "INFO", "已加载内置站点：" + siteDir + "（v" + version + "）");
                }
                return Ok(siteDir, version, "已加载内置站点 v" + version);
            }
            catch (Exception ex)
            {
                Program.LogCategory("发布包", "ERROR", "内置站点解压失败：" + ex.Message);
                // Extraction or IO errors give a fallback-page result instead of an exception.
                return Fail("内置站点解压失败：" + ex.Message);
            }
            finally
            {
                if (zipPath != null) TryDeleteFile(zipPath);
                if (staging != null) TryDeleteDirectory(staging);
            }
        }

        private static bool FindEmbeddedPackage(out string resourceName, out string version)
        {
            resourceName = null;
            version = null;
            foreach (var name in Assembly.GetExecutingAssembly().GetManifestResourceNames())
            {
                string candidate;
                if (string.Equals(name, "site.zip", StringComparison.OrdinalIgnoreCase))
                {
                    candidate = "1.0.4.3";
                }
                else
                {
                    if (!name.StartsWith("site-", StringComparison.OrdinalIgnoreCase) || !name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) continue;
                    candidate = name.Substring("site-".Length, name.Length - "site-".Length - ".zip".Length);
                }
                if (!IsNumericVersion(candidate))
                {
                    Program.LogCategory("发布包", "WARN", "忽略无法识别版本的内嵌站点资源：" + name);
                }
                else if (version == null || CompareVersions(candidate, version) > 0)
                {
                    version = candidate;
                    resourceName = name;
                }
            }
            return resourceName != null;
        }

        /// <summary>
        /// Leaves Failed, UseFallbackPage and UpgradeRequired false; callers set Failed afterwards
        /// when a cached site is shown after a problem.
        /// </summary>
        private static Result Ok(string dir, string version, string message)
        {
            return new Result { SiteDir = dir, Version = version, Message = message };
        }

        /// <summary>
        /// Carries no SiteDir or Version; UseFallbackPage tells PreferDiskResource and PrepareLocal
        /// that no site was found.
        /// </summary>
        private static Result Fail(string message)
        {
            return new Result { Message = message, UseFallbackPage = true, Failed = true };
        }

        /// <summary>
        /// On success the embedded result is kept with the reason prefixed and Failed stays false;
        /// if the embedded site is also missing, a fallback-page result carrying the reason is
        /// returned.
        /// </summary>
        private Result EmbeddedFallback(string reason)
        {
            var result = PrepareEmbedded();
            if (!result.UseFallbackPage)
            {
                result.Message = reason + "；已使用内置站点 v" + result.Version;
                return result;
            }
            return Fail(reason + "。请稍后重试。");
        }

        /// <summary>
        /// Prefers the last good cache and marks it Failed; a Download failure says the cache stays
        /// in use, and other kinds say the package was refused. Without a cache it tries the
        /// embedded site.
        /// </summary>
        private Result Recover(ReleaseException failure)
        {
            var reason = Describe(failure);
            var cached = FindLastGood();
            if (cached == null) return EmbeddedFallback(reason);
            var cachedVersion = Path.GetFileName(cached);
            onProgress(100);
            var suffix = failure.Kind == FailureKind.Download
                ? "；继续使用本地缓存 v" + cachedVersion
                : "；已拒绝该更新包，继续使用 v" + cachedVersion;
            var result = Ok(cached, cachedVersion, reason + suffix);
            result.Failed = true;
            return result;
        }

        private static string Describe(ReleaseException failure)
        {
            switch (failure.Kind)
            {
                case FailureKind.Download: return "下载失败：" + failure.Message;
                case FailureKind.Hash: return "哈希不符：" + failure.Message;
                case FailureKind.Signature: return "签名无效：" + failure.Message;
                // Incompatible messages already hold their full text, so they get no prefix.
                case FailureKind.Incompatible: return failure.Message;
                default: return "更新失败：" + failure.Message;
            }
        }

        // --- 完整性与安全 ------------------------------------------------
        private static string StatePath()
        {
            return Path.Combine(AppRoot(), StateFile);
        }

        /// <summary>
        /// Only the first line is read; a missing file, an unparsable line or a read error leaves
        /// PublishedAt null, which turns the rollback check off.
        /// </summary>
        private static ManifestState LoadState()
        {
            var state = new ManifestState();
            try
            {
                var path = StatePath();
                if (!File.Exists(path)) return state;
                var lines = File.ReadAllLines(path, Encoding.UTF8);
                if (lines.Length > 0) state.PublishedAt = ParsePublishedAt(lines[0].Trim());
            }
            catch (Exception ex)
            {
                Program.LogCategory("发布包", "ERROR", "读取更新状态失败（忽略）：" + ex.Message);
            }
            return state;
        }

        /// <summary>
        /// Stores the manifest's original text, not the parsed value, followed by CRLF; null
        /// becomes an empty line, which LoadState reads as no time. Write errors are logged, not
        /// thrown.
        /// </summary>
        private static void SaveState(string publishedAt)
        {
            try
            {
                Directory.CreateDirectory(AppRoot());
                File.WriteAllText(StatePath(), (publishedAt ?? string.Empty) + "\r\n", new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                Program.LogCategory("发布包", "ERROR", "写入更新状态失败（不影响启动）：" + ex.Message);
            }
        }

        /// <summary>
        /// A time without an offset is taken as UTC, and every result is converted to UTC, so
        /// offset and Z forms compare correctly; for example 10:00+08:00 becomes 02:00 UTC. Null or
        /// empty text gives null.
        /// </summary>
        private static DateTime? ParsePublishedAt(string value)
        {
            DateTimeOffset parsed;
            if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out parsed))
                return parsed.UtcDateTime;
            return null;
        }

        private static bool RequiresUpgrade(string minVersion)
        {
            if (string.IsNullOrWhiteSpace(minVersion)) return false;
            try { return CompareVersions("1.0.4.3", minVersion) < 0; }
            catch (FormatException) { return false; }
        }

        /// <summary>
        /// Network errors become Download failures, so PrepareRemote keeps any cached site with the
        /// stays-in-use message; errors from ParseRelease are kind Other.
        /// </summary>
        private ReleaseInfo FetchRelease(string url)
        {
            string json;
            try { json = FetchText(url); }
            catch (Exception ex)
            {
                throw new ReleaseException(FailureKind.Download, "无法获取更新清单（" + Shorten(ex.Message) + "）", ex);
            }
            return ParseRelease(json);
        }

        private static ReleaseInfo ParseRelease(string json)
        {
            Dictionary<string, object> map;
            try { map = DeserializeObject(json); }
            catch (Exception ex) { throw new ReleaseException(FailureKind.Other, "更新清单格式不正确（" + Shorten(ex.Message) + "）", ex); }
            if (map == null) throw new ReleaseException(FailureKind.Other, "更新清单为空");
            var release = new ReleaseInfo();
            release.available = ReadBool(map, "可用");
            release.version = ReadText(map, "版本");
            release.file = ReadText(map, "文件");
            release.size = ReadLong(map, "大小");
            release.sha256 = ReadText(map, "校验");
            release.published_at = ReadText(map, "发布时间");
            // When the key is absent or its value is JSON null, min_version is null and
            // IsMissingManifestField rejects the manifest; an empty string is kept and passes.
            release.min_version = map.ContainsKey("最低版本") ? ReadText(map, "最低版本") : null;
            release.sig_alg = ReadText(map, "签名算法");
            release.sig = ReadText(map, "签名");
            return release;
        }

        private static Dictionary<string, object> DeserializeObject(string json)
        {
            var serializer = new JavaScriptSerializer();
            // Raised because JavaScriptSerializer refuses input longer than its default maximum
            // length.
            serializer.MaxJsonLength = int.MaxValue;
            return serializer.Deserialize<Dictionary<string, object>>(json);
        }

        private static string ReadText(Dictionary<string, object> source, string key)
        {
            object value;
            if (source == null || !source.TryGetValue(key, out value) || value == null) return null;
            // Values that are not strings are converted with the invariant culture, so the number
            // 123 becomes "123".
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static bool ReadBool(Dictionary<string, object> source, string key)
        {
            object value;
            if (source == null || !source.TryGetValue(key, out value) || value == null) return false;
            // JSON booleans convert directly and numbers count as true when nonzero; the string
            // "1" cannot be converted and so reads as false.
            try { return Convert.ToBoolean(value, CultureInfo.InvariantCulture); }
            catch { return false; }
        }

        private static long ReadLong(Dictionary<string, object> source, string key)
        {
            object value;
            if (source == null || !source.TryGetValue(key, out value) || value == null) return 0;
            // Missing or unconvertible values become 0, which ValidateRelease later rejects as a
            // size.
            try { return Convert.ToInt64(value, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        /// <summary>
        /// Requires a numeric version; a file that is a bare name without '/', '\', ':' or '..'; a
        /// positive size; exactly 64 hex characters for sha256; and a version not below
        /// min_version. For example ../site.zip or C:x.zip is rejected.
        /// </summary>
        private static void ValidateRelease(ReleaseInfo release, string version)
        {
            try { SplitVersion(version); }
            catch (FormatException ex) { throw new ReleaseException(FailureKind.Other, "服务器返回的版本号无法识别：" + release.version + "（" + ex.Message + "）"); }
            if (string.IsNullOrWhiteSpace(release.file)) throw new ReleaseException(FailureKind.Other, "更新清单缺少 file");
            if (release.file.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || release.file.Contains(".."))
                throw new ReleaseException(FailureKind.Other, "更新清单的文件名不合法：" + release.file);
            if (release.size <= 0) throw new ReleaseException(FailureKind.Other, "更新清单的 size 不合法：" + release.size);
            if (!IsSha256Hex(release.sha256)) throw new ReleaseException(FailureKind.Other, "更新清单的 sha256 不是 64 位十六进制字符串");
            if (!string.IsNullOrEmpty(release.min_version))
            {
                int compare;
                try { compare = CompareVersions(version, release.min_version); }
                catch (FormatException) { throw new ReleaseException(FailureKind.Other, "更新清单的 min_version 无法识别：" + release.min_version); }
                // Version 1.0 with min_version 1.1 is refused as Incompatible, while an equal
                // version passes.
                if (compare < 0)
                    throw new ReleaseException(FailureKind.Incompatible, "清单版本 v" + version + " 低于 min_version " + release.min_version + "，已拒绝该更新包");
            }
        }

        private static bool IsMissingManifestField(ReleaseInfo release)
        {
            // An empty published_at fails, but min_version fails only when null, so an empty
            // min_version is accepted and then ignored by RequiresUpgrade and ValidateRelease.
            return string.IsNullOrEmpty(release.published_at) || release.min_version == null;
        }

        private static bool IsSha256Hex(string value)
        {
            if (value == null || value.Length != 64) return false;
            foreach (var c in value)
            {
                // Either case is accepted, which fits the case-insensitive comparison with the
                // uppercase output of ToHex.
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false;
            }
            return true;
        }

        /// <summary>
        /// Missing trailing segments count as 0, so 1.2 equals 1.2.0 and 1.2.1 beats 1.2.
        /// SplitVersion throws FormatException for non-numeric input, so callers check
        /// IsNumericVersion first or catch it.
        /// </summary>
        private static int CompareVersions(string left, string right)
        {
            var l = SplitVersion(left);
            var r = SplitVersion(right);
            var n = Math.Max(l.Length, r.Length);
            for (var i = 0; i < n; i++)
            {
                long a = i < l.Length ? l[i] : 0;
                long b = i < r.Length ? r[i] : 0;
                if (a != b) return a < b ? -1 : 1;
            }
            return 0;
        }

        /// <summary>
        /// Each segment is limited to 10 digits, so its value, at most 9999999999, fits in a long;
        /// empty segments, as in 1..2 or a trailing dot, are rejected, and whitespace is trimmed
        /// only around the whole string.
        /// </summary>
        private static long[] SplitVersion(string version)
        {
            var trimmed = (version ?? string.Empty).Trim();
            if (trimmed.Length == 0) throw new FormatException("版本号为空");
            var parts = trimmed.Split('.');
            var result = new long[parts.Length];
            for (var i = 0; i < parts.Length; i++)
            {
                var segment = parts[i];
                if (segment.Length == 0 || segment.Length > 10) throw new FormatException("版本分段不是纯数字");
                long value = 0;
                for (var j = 0; j < segment.Length; j++)
                {
                    var c = segment[j];
                    if (!(c >= '0' && c <= '9')) throw new FormatException("版本号只能包含数字和点号");
                    value = value * 10 + (c - '0');
                }
                result[i] = value;
            }
            return result;
        }

        private static bool IsNumericVersion(string value)
        {
            try { SplitVersion(value); return true; }
            catch (FormatException) { return false; }
        }

        private static string Shorten(string message)
        {
            if (string.IsNullOrEmpty(message)) return "未知错误";
            // Flattens line breaks so a message stays on one log line, then cuts it to 120
            // characters plus an ellipsis.
            var text = message.Replace("\r", " ").Replace("\n", " ").Trim();
            return text.Length > 120 ? text.Substring(0, 120) + "…" : text;
        }

        // --- 网络 ---------------------------------------------------------
        private string FetchText(string url)
        {
            // Fifteen seconds, the same as the CreateRequest default.
            return FetchText(url, 15000);
        }

        private string FetchText(string url, int timeoutMillis)
        {
            var request = CreateRequest(url);
            request.Timeout = timeoutMillis;
            // HttpWebRequest throws WebException for error statuses, which FetchRelease turns into
            // a Download failure.
            using (var response = request.GetResponse())
            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        private void Download(string url, string destination, long expectedSize)
        {
            // The resume offset is the size of any file already at the destination.
            long existing = File.Exists(destination) ? new FileInfo(destination).Length : 0;
            if (expectedSize > 0 && existing > expectedSize)
            {
                // A file longer than the package cannot be a prefix of it, so it is deleted and
                // the download starts from zero.
                TryDeleteFile(destination);
                existing = 0;
            }
            // A file already at the expected size, left by a run that stopped before verifying it,
            // has nothing left to fetch (a Range request past its end fails). The caller's size
            // and hash check then keeps or removes it.
            if (expectedSize > 0 && existing == expectedSize) return;
            try
            {
                var request = CreateRequest(url);
                request.ReadWriteTimeout = 60000;
                if (existing > 0)
                {
                    // Asks for everything from the offset to the end; 40960 bytes on disk sends
                    // bytes=40960-.
                    request.Headers["Range"] = "bytes=" + existing + "-";
                    Program.LogCategory("发布包", "INFO", "断点续传：从第 " + existing + " 字节继续下载");
                }
                HttpWebResponse response = null;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                    var mode = existing > 0 ? FileMode.Append : FileMode.Create;
                    // expectedSize is the full package size; when it is 0 or less, the total
                    // becomes the response length plus any resumed bytes, or 0, which turns off
                    // percent updates.
                    long total = expectedSize;
                    if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                    {
                        response.Close();
                        TryDeleteFile(destination);
                        // The partial file is deleted, so the next attempt starts from zero
                        // instead of repeating the same range.
                        throw new ReleaseException(FailureKind.Download, "服务器拒绝了续传请求，已清理半包，稍后重试");
                    }
                    // Status 200 to a Range request means the whole file was sent, so the file is
                    // rewritten from the start instead of appended to.
                    if (existing > 0 && response.StatusCode == HttpStatusCode.OK)
                    {
                        existing = 0;
                        total = expectedSize;
                        mode = FileMode.Create;
                    }
                    else if (total <= 0) total = response.ContentLength > 0 ? response.ContentLength + existing : 0;

                    using (var stream = response.GetResponseStream())
                    using (var output = new FileStream(destination, mode, FileAccess.Write))
                    {
                        var received = existing;
                        var lastPercent = -1;
                        var buffer = new byte[81920];
                        int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            received += read;
                            if (total > 0)
                            {
                                // received includes bytes already on disk, so resuming at 40 of
                                // 100 bytes starts near 40%; percent is reported only when it
                                // changes.
                                int percent = (int)(received * 100 / total);
                                if (percent != lastPercent)
                                {
                                    lastPercent = percent;
                                    onStatus("下载中… " + percent + "%");
                                    onProgress(percent);
                                }
                            }
                        }
                    }
                }
                finally { if (response != null) response.Close(); }
            }
            catch (ReleaseException) { throw; }
            catch (Exception ex)
            {
                // Every other error, timeouts and IO included, becomes a Download failure, which
                // PrepareRemote uses to keep the partial file.
                throw new ReleaseException(FailureKind.Download, "无法下载更新包（" + Shorten(ex.Message) + "）", ex);
            }
        }

        /// <summary>
        /// Shared settings: 15 s to get a response, 30 s between reads, redirects followed and a
        /// fixed user agent; ProbeGateway and Download override the timeouts.
        /// </summary>
        private static HttpWebRequest CreateRequest(string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 15000;
            request.ReadWriteTimeout = 30000;
            request.AllowAutoRedirect = true;
            request.UserAgent = "com.elvonor-Launcher/1.0";
            return request;
        }

        // --- 缓存与激活 ------------------------------------------
        private static string SanitizeVersion(string version)
        {
            // Allows up to 64 letters, digits, dots, underscores and hyphens, with no '..', so the
            // value can be a single directory name; ValidateRelease separately requires digits and
            // dots only.
            var trimmed = (version ?? string.Empty).Trim();
            if (trimmed.Length == 0 || trimmed.Length > 64 || trimmed.Contains("..")
                || !trimmed.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z')
                    || (c >= 'A' && c <= 'Z') || c == '.' || c == '_' || c == '-'))
                throw new InvalidDataException("更新清单的版本号不合法：" + version);
            return trimmed;
        }

        private static string Sha256(string file)
        {
            using (var stream = File.OpenRead(file))
            using (var sha = SHA256.Create())
            {
                // Returns uppercase hex, so every comparison against manifest hashes ignores case.
                return ToHex(sha.ComputeHash(stream));
            }
        }

        private static string ToHex(byte[] bytes)
        {
            var builder = new StringBuilder(bytes.Length * 2);
            // X2 gives two uppercase hex digits per byte, so a 32-byte SHA-256 becomes 64
            // characters.
            foreach (var b in bytes) builder.Append(b.ToString("X2"));
            return builder.ToString();
        }

        private static void ExtractSafely(string zipPath, string staging)
        {
            var stagingPath = Path.GetFullPath(staging);
            Directory.CreateDirectory(stagingPath);
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in zip.Entries)
                {
                    var entryName = entry.FullName;
                    if (entryName.Length == 0) continue;
                    var relative = entryName.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
                    // Rooted paths and any colon, which would name a drive or stream, are rejected
                    // before the path is combined.
                    if (Path.IsPathRooted(relative) || relative.Contains(":")) throw new InvalidDataException("站点包内含绝对路径：" + entryName);
                    var destination = Path.GetFullPath(Path.Combine(stagingPath, relative));
                    // Adding the separator to the prefix stops a sibling such as staging2 from
                    // counting as inside staging; an entry like ../x resolves outside and throws.
                    if (!destination.StartsWith(stagingPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("站点包内含非法路径：" + entryName);

                    // An entry with an empty Name has a full name ending in a slash and stands for
                    // a directory.
                    if (entry.Name.Length == 0)
                    {
                        Directory.CreateDirectory(destination);
                        continue;
                    }
                    var parent = Path.GetDirectoryName(destination);
                    if (parent != null) Directory.CreateDirectory(parent);
                    using (var input = entry.Open())
                    using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write))
                    {
                        // FileMode.Create overwrites a file written earlier from an entry with the
                        // same path.
                        input.CopyTo(output);
                    }
                }
            }
        }

        /// <summary>
        /// A leftover target without index.html is removed first; if a usable target remains, the
        /// new extraction is discarded and the existing files are kept. Either way the pointer is
        /// then written with the target's directory name.
        /// </summary>
        private static void Activate(string staging, string targetDir)
        {
            if (Directory.Exists(targetDir) && !IsUsable(targetDir)) TryDeleteDirectory(targetDir);
            if (Directory.Exists(targetDir)) TryDeleteDirectory(staging);
            else Directory.Move(staging, targetDir);
            WritePointer(Path.GetFileName(targetDir));
        }

        /// <summary>
        /// Writes current.txt.tmp and then replaces or renames it, so readers see the old or the
        /// new name rather than a half-written file.
        /// </summary>
        private static void WritePointer(string version)
        {
            Directory.CreateDirectory(CacheRoot());
            var pointer = Path.Combine(CacheRoot(), PointerName);
            var temp = pointer + ".tmp";
            // Encoding.UTF8 writes a byte order mark, which ReadAllText with UTF-8 strips again
            // before the readers call Trim.
            File.WriteAllText(temp, version, Encoding.UTF8);
            if (File.Exists(pointer)) File.Replace(temp, pointer, null);
            else File.Move(temp, pointer);
        }

        /// <summary>清理当前与上一版本以外的旧版本。失败只记录，不影响启动。</summary>
        private static void CleanupOldVersions(string currentVersion, string previousVersion)
        {
            try
            {
                foreach (var dir in Directory.GetDirectories(CacheRoot()))
                {
                    var name = Path.GetFileName(dir);
                    if (name.StartsWith(".", StringComparison.Ordinal)) continue;
                    if (string.Equals(name, currentVersion, StringComparison.OrdinalIgnoreCase)) continue;
                    if (previousVersion != null && string.Equals(name, previousVersion, StringComparison.OrdinalIgnoreCase)) continue;
                    // Non-numeric names such as embedded- directories are kept, as are
                    // dot-prefixed work files.
                    if (!IsNumericVersion(name)) continue;
                    Program.LogCategory("发布包", "INFO", "清理旧版本：" + name);
                    TryDeleteDirectory(dir);
                }
            }
            catch (Exception ex)
            {
                Program.LogCategory("发布包", "ERROR", "清理旧版本异常（不影响启动）：" + ex.Message);
            }
        }

        /// <summary>
        /// Returns the pointer's target whenever it holds index.html, whatever its name; otherwise
        /// the usable directory with the latest write time, numeric or embedded-. Any error gives
        /// null.
        /// </summary>
        private static string FindLastGood()
        {
            try
            {
                var pointer = Path.Combine(CacheRoot(), PointerName);
                if (File.Exists(pointer))
                {
                    var version = File.ReadAllText(pointer, Encoding.UTF8).Trim();
                    var dir = Path.Combine(CacheRoot(), version);
                    if (IsUsable(dir)) return dir;
                }
                // 指针失效时取修改时间最近的可用版本
                string best = null;
                var bestTime = DateTime.MinValue;
                foreach (var dir in Directory.GetDirectories(CacheRoot()))
                {
                    if (Path.GetFileName(dir).StartsWith(".", StringComparison.Ordinal)) continue;
                    if (!IsUsable(dir)) continue;
                    var time = Directory.GetLastWriteTimeUtc(dir);
                    if (time > bestTime) { bestTime = time; best = dir; }
                }
                return best;
            }
            catch { return null; }
        }

        private static bool IsUsable(string dir)
        {
            // Only index.html is checked; no other site file is inspected.
            return Directory.Exists(dir) && File.Exists(Path.Combine(dir, IndexFile));
        }

        // 失败一律忽略
        private static void TryDeleteFile(string file)
        {
            try { if (File.Exists(file)) File.Delete(file); }
            catch { }
        }

        private static void TryDeleteDirectory(string dir)
        {
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
            catch { }
        }

        /// <summary>暂存包：只落到本地缓存，不触发启用。</summary>
        internal sealed class PackageInfo
        {
            public string Path;
            public string Version;
            public string Sha256;
            public long Size;
            /// <summary>
            /// True when a file from an earlier download already matched both size and hash.
            /// </summary>
            public bool Reused;
        }

        /// <summary>
        /// 云端更新清单的版本、资源包文件名、字节数与 SHA-256。
        /// available 为 false 表示暂无发布包。
        /// </summary>
        internal sealed class ManifestInfo
        {
            public bool available;
            public string version;
            public string file;
            public long size;
            public string sha256;
            /// <summary>
            /// Keeps the manifest text as received; ApplyPackage parses it for the time check, and
            /// SaveState stores it unchanged.
            /// </summary>
            public string publishedAt;
            public string minVersion;
            public string sigAlg;
        }

        /// <summary>
        /// SiteDir and Version name the site to load; UseFallbackPage means no site directory was
        /// found; Failed marks a problem even when a site was loaded; UpgradeRequired is set only
        /// by the min_version gate in PrepareRemote.
        /// </summary>
        internal sealed class Result
        {
            public string SiteDir;
            public string Version;
            public string Message;
            public bool UseFallbackPage;
            public bool Failed;
            public bool UpgradeRequired;
        }
    }
}

/*
 * Starts the desktop shell by parsing the command line, letting 共用安装.安装核心 handle install-related
 * launches first, and then running one of four modes: help text, a one-shot site package update, a
 * headless local API, or the tray-backed main window. CommandLine turns the arguments into a
 * LaunchMode plus flags, Installer maps outcomes to process exit codes, and 安装配置 supplies the
 * product identity that the shared install core reads. ClientUpdater reads a JSON manifest,
 * downloads and verifies a new executable, and hands the replacement to a hidden PowerShell script
 * that runs after this process exits. TrayHost owns the notification-area icon and menu, through
 * which the user reaches the main form, settings, status and the update check.
 */
using System;
using System.Web.Script.Serialization;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ShellCore
{
    /// <summary>
    /// Window is the default (zero) value, so a CommandLine with none of --update, --api or --help
    /// stays in Window mode.
    /// </summary>
    internal enum LaunchMode
    {
        Window,
        Update,
        Api,
        Help
    }

    internal static class Program
    {
        /// <summary>
        /// Name of the folder under each loader root where embedded native libraries are written.
        /// </summary>
        private const string NativeFolder = "native";

        // --sandbox=DIR：数据根改到 DIR（不安装、不碰用户主目录）
        internal static string Sandbox;

        /// <summary>
        /// Holds the lower-cased LaunchMode name set in Main after parsing, such as "window" or
        /// "api"; it is null before that point.
        /// </summary>
        internal static string CurrentMode { get; private set; }

        /// <summary>
        /// Dotted four-part assembly version text, which ClientUpdater compares part by part
        /// against manifest versions.
        /// </summary>
        internal static string AppVersion
        {
            get { return typeof(Program).Assembly.GetName().Version.ToString(); }
        }

        /// <summary>
        /// Both imports use Unicode strings, and SetLastError lets callers read the Win32 error
        /// through Marshal.GetLastWin32Error after a false or zero return.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetDllDirectory(string path);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr LoadLibrary(string path);

        [STAThread]
        private static int Main(string[] args)
        {
            // 先定数据根：Store/Log 的路径在类型加载时即固定
            Sandbox = CommandLine.Parse(args).Sandbox;
            // Visual styles and the text rendering default must be set before any window is
            // created, which is why they come before the install core and MainForm.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            SqliteRuntime.EnsureReady();
            UpdateSigning.LogFingerprint();

            // The shared install core sees the raw arguments first. A result of zero or more is
            // treated as a finished run and returned as the exit code, while a negative value lets
            // normal startup continue.
            int early = 共用安装.安装核心.启动(安装配置.当前, args);
            if (early >= 0)
            {
                return early;
            }

            // Parsed again here for the full result, because the earlier parse only took the
            // sandbox path.
            CommandLine line = CommandLine.Parse(args);
            CurrentMode = line.Mode.ToString().ToLowerInvariant();
            // Errors are checked before Help, so an unknown argument alongside --help reports the
            // error and exits with 1.
            if (line.Error != null)
            {
                Tell(line, line.Error + "\r\n" + CommandLine.UsageText(), MessageBoxIcon.Warning);
                return Installer.ExitArgument;
            }
            if (line.Mode == LaunchMode.Help)
            {
                Tell(line, CommandLine.UsageText(), MessageBoxIcon.Information);
                return Installer.ExitOk;
            }
            if (line.Mode == LaunchMode.Update)
            {
                return Installer.Execute(line);
            }
            if (line.Mode == LaunchMode.Api)
            {
                // In Api mode a failed LocalApi.Start ends the process with exit code 4. Otherwise
                // the main thread sleeps forever and the lines below are never reached in this
                // mode.
                if (!LocalApi.Start())
                {
                    return Installer.ExitOther;
                }
                // 无界面常驻，直到进程被结束
                Thread.Sleep(Timeout.Infinite);
            }

            // Window mode starts the local API too but ignores its result, so the window still
            // opens when the API cannot start.
            LocalApi.Start();
            // Application.Run blocks until the MainForm closes, and the exit code afterwards is
            // always 0.
            Application.Run(new MainForm(line));
            return Installer.ExitOk;
        }

        /// <summary>
        /// Warnings are logged at WARN and everything else at INFO. With --silent the message only
        /// goes to the log, and no box is shown.
        /// </summary>
        private static void Tell(CommandLine line, string text, MessageBoxIcon icon)
        {
            LogCategory("系统", icon == MessageBoxIcon.Warning ? "WARN" : "INFO", text);
            if (!line.Silent)
            {
                MessageBox.Show(text, "械数集团", MessageBoxButtons.OK, icon);
            }
        }

        /// <summary>
        /// Thin forward to Log.Write, used across this file so that every category goes through one
        /// entry point.
        /// </summary>
        internal static void LogCategory(string category, string level, string message)
        {
            Log.Write(category, level, message);
        }

        // 本机应用数据目录（--sandbox 时为沙盒目录），其次临时目录
        internal static string[] NativeLoaderRoots()
        {
            // Roots are returned in order of preference: the home root first, then the temporary
            // directory.
            return new string[] { ShellConfig.HomeRoot(), Path.GetTempPath() };
        }

        internal static string NativeLoaderDir(string root)
        {
            // Joins the root, the product folder and the native folder, for example the temp path
            // followed by the product folder and then native.
            return Path.Combine(root, "FennoVel", NativeFolder);
        }

        /// <summary>
        /// Reads the whole embedded resource into memory first, so a missing resource throws before
        /// any directory or file is created.
        /// </summary>
        internal static void ExtractNative(string resource, string dir, string fileName)
        {
            byte[] bytes;
            using (Stream stream = typeof(Program).Assembly.GetManifestResourceStream(resource))
            using (MemoryStream buffer = new MemoryStream())
            {
                if (stream == null)
                {
                    throw new FileNotFoundException("程序缺少内嵌资源：" + resource);
                }
                stream.CopyTo(buffer);
                bytes = buffer.ToArray();
            }
            // CreateDirectory does nothing when the directory already exists, so repeated
            // extraction into the same place is harmless.
            Directory.CreateDirectory(dir);
            string target = Path.Combine(dir, fileName);
            // 已释放且内容相同则不重写（已加载的库可能被占用）
            if (File.Exists(target) && File.ReadAllBytes(target).SequenceEqual(bytes))
            {
                return;
            }
            // Overwrites the file when its contents differ. If the old file is loaded and locked,
            // this throws to the caller.
            File.WriteAllBytes(target, bytes);
        }
    }

    /// <summary>
    /// Plain result holder filled by Parse: the mode, two flags, an optional sandbox path and an
    /// error text that stays null when every argument was recognised.
    /// </summary>
    internal sealed class CommandLine
    {
        internal LaunchMode Mode;
        internal bool Silent;
        internal bool Settings;
        internal string Sandbox;
        internal string Error;

        private const string Usage =
            "用法：FennoVel.exe [参数]\r\n" +
            "  （无参数）      首次运行进入初始化；已安装则直接启动\r\n" +
            "  --install       安装到系统程序目录（需要管理员）\r\n" +
            "  --uninstall     卸载并输出自检清单（需要管理员）\r\n" +
            "  --update        立即按签名清单检查并更新站点资源包\r\n" +
            "  --api           只启动本地接口（仅回环，供本机程序调用），不显示界面\r\n" +
            "  --silent        静默：不弹任何提示，只写日志（用于无人值守）\r\n" +
            "  --settings      诊断入口：打开设置窗口（屏幕外、不激活）\r\n" +
            "  --help          显示本说明\r\n" +
            "退出码：0 成功，1 参数错误，3 文件被占用，4 其它失败";

        internal static CommandLine Parse(string[] args)
        {
            CommandLine line = new CommandLine();
            bool update = false;
            bool api = false;
            bool help = false;

            if (args != null)
            {
                for (int index = 0; index < args.Length; index++)
                {
                    string argument = args[index];
                    if (string.IsNullOrEmpty(argument))
                    {
                        continue;
                    }
                    // Only the comparison key is lower-cased. The sandbox value below is cut from
                    // the original argument, so the path keeps its case.
                    string key = argument.ToLowerInvariant();
                    if (key == "--update")
                    {
                        update = true;
                    }
                    else if (key == "--api")
                    {
                        api = true;
                    }
                    else if (key == "--silent")
                    {
                        line.Silent = true;
                    }
                    else if (key == "--settings")
                    {
                        line.Settings = true;
                    }
                    else if (key == "--help" || key == "-h" || key == "/?")
                    {
                        help = true;
                    }
                    else if (key.StartsWith("--sandbox=", StringComparison.Ordinal))
                    {
                        // Surrounding spaces are trimmed first and then quotes: --sandbox="D:\Test
                        // Data" gives D:\Test Data. A bare --sandbox= yields an empty string.
                        line.Sandbox = argument.Substring("--sandbox=".Length).Trim().Trim('"');
                    }
                    else
                    {
                        // Each unknown argument overwrites Error, so only the last unknown one is
                        // reported.
                        line.Error = "未知参数：" + argument;
                    }
                }
            }

            // Only --update and --api are counted, so --help, --silent and --settings may be
            // combined with either of them.
            int operations = (update ? 1 : 0) + (api ? 1 : 0);
            // The conflict error is only set when no unknown-argument error exists, so an unknown
            // argument takes priority in the message.
            if (line.Error == null && operations > 1)
            {
                line.Error = "--update / --api 不能同时使用";
            }

            // Precedence when several switches are present is update, then api, then help. Main
            // still rejects update combined with api through Error.
            if (update)
            {
                line.Mode = LaunchMode.Update;
            }
            else if (api)
            {
                line.Mode = LaunchMode.Api;
            }
            else if (help)
            {
                line.Mode = LaunchMode.Help;
            }
            return line;
        }

        internal static string UsageText()
        {
            return Usage;
        }
    }

    internal static class Installer
    {
        /// <summary>
        /// These exit codes are returned by Main and match the numbers listed in the usage text.
        /// </summary>
        internal const int ExitOk = 0;
        internal const int ExitArgument = 1;
        internal const int ExitPermission = 2;
        internal const int ExitFileInUse = 3;
        internal const int ExitOther = 4;

        internal static string DescribedState()
        {
            // Delegates to the shared install core, passing this product's configuration.
            return 共用安装.安装核心.描述(安装配置.当前);
        }

        internal static int Execute(CommandLine line)
        {
            // Only Update mode does any work here; every other mode returns success without
            // acting.
            if (line.Mode == LaunchMode.Update)
            {
                return RunUpdate();
            }
            return ExitOk;
        }

        /// <summary>
        /// Runs the site package update synchronously for --update. Log lines go to the
        /// release-package category, progress values are discarded, and a failed result maps to
        /// exit code 4.
        /// </summary>
        private static int RunUpdate()
        {
            string server = SiteUpdater.ResolveServer(null);
            Program.LogCategory("发布包", "INFO", "命令行更新：源=" + server);
            SiteUpdater updater = new SiteUpdater(
                server,
                delegate(string text) { Program.LogCategory("发布包", "INFO", "[更新] " + text); },
                delegate(int value) { });
            SiteUpdater.Result result = updater.Prepare();
            Program.LogCategory("发布包", result.Failed ? "ERROR" : "INFO",
                "[更新] 结果：" + result.Message + "，版本=" + (result.Version == null ? "-" : result.Version));
            return result.Failed ? ExitOther : ExitOk;
        }
    }

    // 产品身份：只填写本产品的身份字段，安装逻辑由 共用安装.安装核心 提供。
    internal static class 安装配置
    {
        /// <summary>
        /// Static configuration handed to 共用安装.安装核心 by Main and DescribedState. It is built once,
        /// when the class is first touched, and reads the current user's special-folder paths at
        /// that moment.
        /// </summary>
        internal static readonly 共用安装.产品安装配置 当前 = new 共用安装.产品安装配置
        {
            产品标识 = "ElvonorGroup",
            产品目录 = "械数集团",
            显示名称 = "械数集团",
            发布者 = "上海械数数据（集团）有限公司",
            主程序名 = "FennoVel.exe",
            品牌字 = "械",
            英文标识 = "ELVONOR GROUP",
            直通参数 = new string[] { "--settings", "--api", "--help", "--update", "--sandbox=" },
            产品注册表 = new string[] { "SOFTWARE\\ElvonorGroup", "SOFTWARE\\械数集团" },
            应用数据 = new string[]
            {
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FennoVel"),
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FennoVel"),
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FennoVel")
            },
            保留数据 = new 共用安装.保留目录[]
            {
                new 共用安装.保留目录
                {
                    // The single reserved entry pairs a logical name with a folder under the
                    // user's Documents (Personal) folder.
                    逻辑名 = "械数集团资料",
                    路径 = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "械数集团")
                }
            }
        };
    }

    // 客户端自更新：清单（update/manifest.json）中『清单』里 平台标识=win 的一条
    //   版本、包大小、SHA-256、最低支持版本、下载地址、更新说明
    // 下载到临时目录 → 大小+SHA-256 双重校验 → 复制到 <程序>.new →
    //   交给隐藏的 PowerShell 脚本在本进程退出后替换并重新启动。
    internal static class ClientUpdater
    {
        /// <summary>
        /// Matched case-insensitively against the 平台标识 field of each manifest entry.
        /// </summary>
        internal const string PlatformCode = "win";
        private const string StagedSuffix = ".new";
        private const string BackupSuffix = ".bak";
        /// <summary>
        /// Name of a timestamp file in the app home that ShouldCheckNow reads and rewrites to
        /// throttle automatic checks.
        /// </summary>
        private const string StateFile = "client-update-check.txt";
        private const int CheckIntervalHours = 24;

        /// <summary>
        /// A Size of 0 means the manifest gave no usable size, and the length check is then
        /// skipped. Sha256 is stored upper-case, and Version and DownloadUrl are never empty once
        /// FetchRelease returns an instance.
        /// </summary>
        internal sealed class ClientRelease
        {
            internal string Version;
            internal long Size;
            internal string Sha256;
            internal string MinVersion;
            internal string DownloadUrl;
            internal string Notes;
        }

        internal static string ManifestUrl()
        {
            // The path is resolved relative to the server base. When the base ends in a slash the
            // path is appended; without a trailing slash, Uri rules replace the last path segment
            // instead.
            return new Uri(new Uri(SiteUpdater.ResolveServer(new string[] { })), "update/manifest.json").ToString();
        }

        static void StartApplyHelper(string source, string target, bool elevated)
        {
            // The arguments are passed on without argv[0], which is the executable path, so the
            // replaced program restarts with the same switches.
            string[] argv = Environment.GetCommandLineArgs();
            string[] relaunch = new string[argv.Length > 0 ? argv.Length - 1 : 0];
            for (int index = 1; index < argv.Length; index++)
            {
                relaunch[index - 1] = argv[index];
            }

            string script = BuildApplyScript(Process.GetCurrentProcess().Id, source, target, relaunch);
            // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces. It
            // also avoids quoting the script on the command line.
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            string workDir = Path.GetDirectoryName(target) ?? Path.GetTempPath();
            ProcessStartInfo info = new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + encoded);
            info.WorkingDirectory = workDir;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            // The runas verb only works through the shell, so elevation turns UseShellExecute on
            // and hides the window through WindowStyle instead of CreateNoWindow.
            if (elevated)
            {
                info.UseShellExecute = true;
                info.CreateNoWindow = false;
                info.Verb = "runas";
                info.WindowStyle = ProcessWindowStyle.Hidden;
            }
            // The process is not tracked, because the caller exits soon after and the script waits
            // for this PID to end.
            Process.Start(info);
        }

        // 生成替换脚本：等待旧进程退出 → 复制 source 到 .new → 替换 target
        // → 重新拉起新壳；锁定时重试，启动失败回滚到备份。
        private static string BuildApplyScript(long pid, string source, string target, string[] relaunchArgs)
        {
            // The script's exit codes are as follows. It exits with 3 when the file cannot be
            // replaced after five attempts. It exits with 0 when the relaunched program is still
            // running after 8 seconds or ends with code 0. It exits with 6 otherwise, after trying
            // to restore the backup and start it.
            StringBuilder sb = new StringBuilder();
            sb.Append("$ErrorActionPreference='Stop'\r\n");
            sb.Append("$OldPid=").Append(pid.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            sb.Append("$Source=").Append(PsLiteral(source)).Append("\r\n");
            sb.Append("$Target=").Append(PsLiteral(target)).Append("\r\n");
            sb.Append("$ArgList=@(");
            if (relaunchArgs != null)
            {
                for (int index = 0; index < relaunchArgs.Length; index++)
                {
                    if (index > 0)
                    {
                        sb.Append(',');
                    }
                    sb.Append(PsLiteral(relaunchArgs[index]));
                }
            }
            sb.Append(")\r\n");
            sb.Append("$Stage=$Target+'.new'\r\n");
            sb.Append("$Backup=$Target+'.bak'\r\n");
            sb.Append("$sp=@{FilePath=$Target;WorkingDirectory=(Split-Path -LiteralPath $Target)}\r\n");
            sb.Append("if($ArgList.Count -gt 0){$sp.ArgumentList=$ArgList}\r\n");
            // Waits up to 60 seconds for the old process, pauses 600 ms and waits again. If the
            // process is already gone, Get-Process throws and the catch skips the wait.
            sb.Append("try{$p=Get-Process -Id $OldPid -ErrorAction Stop;[void]$p.WaitForExit(60000)}catch{}\r\n");
            sb.Append("Start-Sleep -Milliseconds 600\r\n");
            sb.Append("try{$p=Get-Process -Id $OldPid -ErrorAction Stop;[void]$p.WaitForExit(60000)}catch{}\r\n");
            sb.Append("$ok=$false\r\n");
            // Makes up to five attempts 400 ms apart to cover a file that is still locked right
            // after exit. When Source already is the stage path, the copy is skipped.
            sb.Append("for($i=0;$i -lt 5 -and -not $ok;$i++){\r\n");
            sb.Append(" try{\r\n");
            sb.Append("  if([string]::Compare($Source,$Stage,$true) -ne 0){Copy-Item -LiteralPath $Source -Destination $Stage -Force}\r\n");
            sb.Append("  if((Test-Path -LiteralPath $Stage) -and ((Get-Item -LiteralPath $Stage).Length -gt 0)){\r\n");
            // File.Replace moves the stage over the target and keeps the old file as .bak, which
            // the rollback depends on. With no existing target, the stage is simply moved.
            sb.Append("   if(Test-Path -LiteralPath $Target){[IO.File]::Replace($Stage,$Target,$Backup,$true)}else{Move-Item -LiteralPath $Stage -Destination $Target -Force}\r\n");
            sb.Append("   $ok=$true\r\n");
            sb.Append("  }\r\n");
            sb.Append(" }catch{Start-Sleep -Milliseconds 400}\r\n");
            sb.Append("}\r\n");
            sb.Append("if(-not $ok){exit 3}\r\n");
            sb.Append("$np=$null\r\n");
            sb.Append("try{$np=Start-Process @sp -PassThru}catch{$np=$null}\r\n");
            sb.Append("if($np -ne $null){\r\n");
            // A program still running after 8 seconds counts as a successful start, so the backup
            // is deleted.
            sb.Append(" if(-not $np.WaitForExit(8000)){Remove-Item -LiteralPath $Backup -Force -ErrorAction SilentlyContinue;exit 0}\r\n");
            sb.Append(" if($np.ExitCode -eq 0){Remove-Item -LiteralPath $Backup -Force -ErrorAction SilentlyContinue;exit 0}\r\n");
            sb.Append("}\r\n");
            // The rollback puts .bak back with up to ten attempts 500 ms apart, using .rbk as the
            // Replace backup name and deleting it afterwards. It then starts the restored program.
            sb.Append("try{\r\n");
            sb.Append(" if(Test-Path -LiteralPath $Backup){\r\n");
            sb.Append("  $restored=$false\r\n");
            sb.Append("  for($i=0;$i -lt 10 -and -not $restored;$i++){\r\n");
            sb.Append("   try{\r\n");
            sb.Append("    if(Test-Path -LiteralPath $Target){[IO.File]::Replace($Backup,$Target,($Target+'.rbk'),$true)}else{Move-Item -LiteralPath $Backup -Destination $Target -Force}\r\n");
            sb.Append("    $restored=$true\r\n");
            sb.Append("   }catch{Start-Sleep -Milliseconds 500}\r\n");
            sb.Append("  }\r\n");
            sb.Append("  Remove-Item -LiteralPath ($Target+'.rbk') -Force -ErrorAction SilentlyContinue\r\n");
            sb.Append("  if($restored){Start-Process @sp}\r\n");
            sb.Append(" }\r\n");
            sb.Append("}catch{}\r\n");
            sb.Append("exit 6\r\n");
            return sb.ToString();
        }

        private static string PsLiteral(string text)
        {
            // Single-quoted PowerShell strings expand nothing, and a quote inside is doubled, so
            // it's becomes 'it''s'. Null becomes ''.
            return "'" + (text ?? string.Empty).Replace("'", "''") + "'";
        }

        private static string CurrentExePath()
        {
            // Falls back to the WinForms executable path when the main module cannot be read.
            try
            {
                return Process.GetCurrentProcess().MainModule.FileName;
            }
            catch
            {
                return Application.ExecutablePath;
            }
        }

        internal static void CheckAsync(Form owner, bool silent)
        {
            // The whole check runs on a pool thread so network and file work never block the UI.
            // Dialogs are sent back through OnUi and OnUiSync.
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                CheckCore(owner, silent);
            });
        }

        /// <summary>
        /// In silent mode the check is throttled, and "no update" and connection errors are not
        /// shown. The update prompt and the warnings raised during download appear in both modes.
        /// </summary>
        private static void CheckCore(Form owner, bool silent)
        {
            try
            {
                if (silent && !ShouldCheckNow())
                {
                    return;
                }
                ClientRelease release = FetchRelease();
                if (release == null)
                {
                    if (!silent)
                    {
                        ShowInfo(owner, "当前平台暂无更新清单条目。", MessageBoxIcon.Information);
                    }
                    return;
                }
                int compare = CompareVersions(release.Version, Program.AppVersion);
                bool mandatory = !string.IsNullOrEmpty(release.MinVersion)
                    && CompareVersions(Program.AppVersion, release.MinVersion) < 0;

                if (compare <= 0 && !mandatory)
                {
                    if (!silent)
                    {
                        ShowInfo(owner, "当前已是最新版本（" + Program.AppVersion + "）。", MessageBoxIcon.Information);
                    }
                    return;
                }

                // The OK-only prompt appears only when a newer version exists and the current one
                // is below the minimum. A mandatory case without a newer version still gets a
                // Yes/No prompt.
                bool required = compare > 0 && mandatory;
                if (!AskUpdate(owner, release, required))
                {
                    return;
                }

                DownloadAndApply(owner, release);
            }
            catch (Exception exception)
            {
                // Any failure, including a bad manifest format or a download exception, is logged
                // as a warning. The user sees the generic connection message only for manual
                // checks.
                Program.LogCategory("发布包", "WARN", "检查客户端更新失败：" + exception.Message);
                if (!silent)
                {
                    ShowInfo(owner, "暂时无法连接更新服务器，请稍后再试。", MessageBoxIcon.Warning);
                }
            }
        }

        // 自动检查节流：两次检查间隔不少于 CheckIntervalHours，避免重复请求打扰
        private static bool ShouldCheckNow()
        {
            string file = Path.Combine(ShellConfig.AppHome(), StateFile);
            try
            {
                DateTime lastTime;
                // The file holds round-trip "o" UTC text. For example, a last check at 02:00 UTC
                // and a current time of 20:00 UTC give 18 hours, which is under 24, so the check
                // is skipped.
                if (File.Exists(file) && DateTime.TryParse(File.ReadAllText(file, Encoding.UTF8).Trim(),
                        CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out lastTime))
                {
                    TimeSpan span = DateTime.UtcNow - lastTime.ToUniversalTime();
                    if (span.TotalHours < CheckIntervalHours)
                    {
                        return false;
                    }
                }
                // The new timestamp is written before the network request, so a check that later
                // fails still counts toward the interval.
                Directory.CreateDirectory(ShellConfig.AppHome());
                File.WriteAllText(file, DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    new UTF8Encoding(false));
            }
            catch
            {
            }
            // Any file error is swallowed and the check goes ahead, so an unwritable app home only
            // turns off throttling.
            return true;
        }

        private static ClientRelease FetchRelease()
        {
            // Returns null when there is no 清单 array or no win entry, and throws when the root is
            // not a JSON object. Only the first win entry is used; if it lacks a version or
            // download URL, null is returned even when later entries exist.
            string json = HttpGet(ManifestUrl());
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // JavaScriptSerializer maps JSON objects to Dictionary<string, object> and arrays to
            // object[], which the casts here rely on.
            Dictionary<string, object> root = serializer.DeserializeObject(json) as Dictionary<string, object>;
            if (root == null)
            {
                throw new InvalidOperationException("更新清单格式无效");
            }
            object clients;
            if (!root.TryGetValue("清单", out clients) || clients == null)
            {
                return null;
            }
            object[] array = clients as object[];
            if (array == null)
            {
                return null;
            }
            for (int index = 0; index < array.Length; index++)
            {
                Dictionary<string, object> map = array[index] as Dictionary<string, object>;
                if (map == null)
                {
                    continue;
                }
                if (!string.Equals(ReadText(map, "平台标识"), PlatformCode, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                ClientRelease release = new ClientRelease();
                release.Version = ReadText(map, "版本");
                release.Size = ReadLong(map, "包大小");
                // Without a SHA-256 field this is an empty string, which never equals a computed
                // hash, so DownloadAndApply cancels the update.
                release.Sha256 = ReadText(map, "SHA-256").ToUpperInvariant();
                release.MinVersion = ReadText(map, "最低支持版本");
                release.DownloadUrl = ReadText(map, "下载地址");
                release.Notes = ReadText(map, "更新说明");
                if (release.Version.Length == 0 || release.DownloadUrl.Length == 0)
                {
                    return null;
                }
                return release;
            }
            return null;
        }

        private static string ResolveDownloadUrl(string url)
        {
            Uri absolute;
            // Absolute URLs are used as given. Relative ones resolve against the manifest URL, so
            // a bare file name points into the same update folder.
            if (Uri.TryCreate(url, UriKind.Absolute, out absolute))
            {
                return url;
            }
            return new Uri(new Uri(ManifestUrl()), url).ToString();
        }

        private static void DownloadAndApply(Form owner, ClientRelease release)
        {
            // The steps run in this order: download to .part, check size and hash, rename, copy
            // beside the running executable as .new, hash again, start the helper, and exit so
            // that the helper can replace the file.
            string temp = Path.Combine(Path.GetTempPath(), "ElvonorUpdate");
            Directory.CreateDirectory(temp);
            // SafeName keeps the version usable in a file name; for example, "2.0 rc/1" becomes
            // "2.0_rc_1".
            string fileName = "FennoVel-" + SafeName(release.Version) + ".exe";
            string downloaded = Path.Combine(temp, fileName);
            string part = downloaded + ".part";
            DownloadFile(ResolveDownloadUrl(release.DownloadUrl), part, release.Size);

            // A Size of 0 skips the length check, while the hash check always runs.
            if (release.Size > 0 && new FileInfo(part).Length != release.Size)
            {
                TryDelete(part);
                ShowInfo(owner, "更新包大小校验失败，已取消本次更新。", MessageBoxIcon.Warning);
                return;
            }
            if (!string.Equals(Sha256File(part), release.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(part);
                ShowInfo(owner, "更新包校验失败（SHA-256 不符），已取消本次更新。", MessageBoxIcon.Warning);
                return;
            }

            // An earlier download of the same version is removed first, because File.Move does not
            // overwrite.
            if (File.Exists(downloaded))
            {
                File.Delete(downloaded);
            }
            File.Move(part, downloaded);

            string target = CurrentExePath();
            string staged = target + StagedSuffix;
            try
            {
                // 复制到 .new 再交给独立脚本替换
                File.Copy(downloaded, staged, true);
                // Hashing the copy again catches corruption introduced while writing it next to
                // the executable.
                if (!string.Equals(Sha256File(staged), release.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(staged);
                    ShowInfo(owner, "更新包复制校验失败，已取消本次更新。", MessageBoxIcon.Warning);
                    return;
                }
                StartApplyHelper(staged, target, false);
            }
            catch (UnauthorizedAccessException)
            {
                // Writing .new throws UnauthorizedAccessException when the program folder needs
                // admin rights. In that case the elevated helper copies from the temp download
                // itself.
                try
                {
                    // A declined elevation prompt makes Process.Start throw, which lands in the
                    // catch below.
                    StartApplyHelper(downloaded, target, true);
                }
                catch
                {
                    ShowInfo(owner, "需要管理员权限才能更新，已取消本次更新。", MessageBoxIcon.Warning);
                    return;
                }
            }
            catch (Exception exception)
            {
                Program.LogCategory("发布包", "WARN", "准备客户端更新失败：" + exception.Message);
                ShowInfo(owner, "更新准备失败，已取消本次更新。", MessageBoxIcon.Warning);
                return;
            }

            // Shown and answered before the exit; ShowInfo only queues it.
            OnUiSync(owner, delegate
            {
                MessageBox.Show(owner, "更新包已校验，程序即将自动重启完成更新。", "械数集团", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
            // Environment.Exit ends every thread, including the UI thread, and the helper is
            // waiting for this PID to exit before replacing the file.
            Environment.Exit(0);
        }

        // 流式下载到文件；任一网络异常由调用方捕获并提示“连不上服务器”
        private static void DownloadFile(string url, string destination, long expectedSize)
        {
            // The connect timeout is 15 s and each read may take 120 s, so slow large downloads
            // are not cut short. FileMode.Create below truncates any old .part file.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.UserAgent = "FennoVel/1.0.4.3";
            request.Timeout = 15000;
            request.ReadWriteTimeout = 120000;
            request.AllowAutoRedirect = true;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (FileStream fs = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // 206 Partial Content is accepted alongside 200.
                if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.PartialContent)
                {
                    throw new WebException("下载失败：HTTP " + ((int)response.StatusCode));
                }
                byte[] buffer = new byte[81920];
                int read;
                long written = 0;
                while (stream != null && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    fs.Write(buffer, 0, read);
                    written += read;
                    // Stops as soon as more bytes arrive than the manifest size, for example
                    // 10,000,001 bytes against 10,000,000. A short file is left for the caller's
                    // size check.
                    if (expectedSize > 0 && written > expectedSize)
                    {
                        throw new IOException("下载内容超过清单大小");
                    }
                }
            }
        }

        private static string HttpGet(string url)
        {
            // Uses 12-second limits and disables caching, so each check reads the current
            // manifest. The body is decoded as UTF-8.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.UserAgent = "FennoVel/1.0.4.3";
            request.Timeout = 12000;
            request.ReadWriteTimeout = 12000;
            request.AllowAutoRedirect = true;
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new WebException("HTTP " + ((int)response.StatusCode));
                }
                return reader.ReadToEnd();
            }
        }

        private static string Sha256File(string file)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The hash becomes 64 upper-case hex characters, matching the upper-cased manifest
                // value.
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                for (int index = 0; index < hash.Length; index++)
                {
                    sb.Append(hash[index].ToString("X2", CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
        }

        private static string ReadText(Dictionary<string, object> map, string key)
        {
            object value;
            // A missing or null key gives an empty string, never null, so callers can use Length
            // directly.
            if (map.TryGetValue(key, out value) && value != null)
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            }
            return string.Empty;
        }

        private static long ReadLong(Dictionary<string, object> map, string key)
        {
            object value;
            // A value that cannot be converted, such as non-numeric text, gives 0, which turns off
            // the size check.
            if (map.TryGetValue(key, out value) && value != null)
            {
                try
                {
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                }
                catch
                {
                    return 0;
                }
            }
            return 0;
        }

        internal static int CompareVersions(string left, string right)
        {
            string[] leftParts = (left ?? string.Empty).Split('.');
            string[] rightParts = (right ?? string.Empty).Split('.');
            int count = Math.Max(leftParts.Length, rightParts.Length);
            for (int index = 0; index < count; index++)
            {
                long leftValue = ParsePart(index < leftParts.Length ? leftParts[index] : "0");
                long rightValue = ParsePart(index < rightParts.Length ? rightParts[index] : "0");
                if (leftValue != rightValue)
                {
                    return leftValue < rightValue ? -1 : 1;
                }
            }
            return 0;
        }

        private static long ParsePart(string text)
        {
            long result;
            if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out result))
            {
                return 0;
            }
            return result;
        }

        private static string SafeName(string text)
        {
            // Expects non-null text. Every character other than a letter, digit, dot or hyphen
            // becomes an underscore.
            StringBuilder sb = new StringBuilder(text.Length);
            for (int index = 0; index < text.Length; index++)
            {
                char current = text[index];
                sb.Append(char.IsLetterOrDigit(current) || current == '.' || current == '-' ? current : '_');
            }
            return sb.ToString();
        }

        private static void TryDelete(string file)
        {
            // Best effort: a delete failure is ignored, leaving the file in place.
            try
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            catch
            {
            }
        }

        private static void ShowInfo(Form owner, string text, MessageBoxIcon icon)
        {
            // Returns at once when called off the UI thread, because the box is only queued.
            OnUi(owner, delegate
            {
                MessageBox.Show(owner, text, "械数集团", MessageBoxButtons.OK, icon);
            });
        }

        private static bool AskUpdate(Form owner, ClientRelease release, bool mandatory)
        {
            string body = "发现新版本 " + release.Version + "（当前 " + Program.AppVersion + "）。"
                + Environment.NewLine + Environment.NewLine
                + (release.Notes.Length == 0 ? "包含功能改进与问题修复。" : release.Notes)
                + (mandatory ? Environment.NewLine + Environment.NewLine + "当前版本过低，需要更新后才能继续使用。" : string.Empty);
            // Blocks the worker until the user answers, and the OK-only mandatory box counts as
            // acceptance. If the UI invoke fails, accepted stays false and nothing is downloaded.
            bool accepted = false;
            OnUiSync(owner, delegate
            {
                DialogResult result = MessageBox.Show(owner, body, "发现新版本",
                    mandatory ? MessageBoxButtons.OK : MessageBoxButtons.YesNo,
                    mandatory ? MessageBoxIcon.Warning : MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button1);
                accepted = mandatory || result == DialogResult.Yes;
            });
            return accepted;
        }

        private static void OnUi(Form owner, Action action)
        {
            // Without a live owner, the action runs on the calling thread and shows an unowned
            // box. Invoke failures, such as a destroyed handle, are swallowed.
            if (owner == null || owner.IsDisposed)
            {
                action();
                return;
            }
            try
            {
                if (owner.InvokeRequired)
                {
                    owner.BeginInvoke(action);
                }
                else
                {
                    action();
                }
            }
            catch
            {
            }
        }

        private static void OnUiSync(Form owner, Action action)
        {
            // Same as OnUi, except that it waits through Invoke. This is needed where the caller
            // reads a result or must wait before exiting.
            if (owner == null || owner.IsDisposed || !owner.InvokeRequired)
            {
                action();
                return;
            }
            try
            {
                owner.Invoke(action);
            }
            catch
            {
            }
        }
    }

    internal sealed class TrayHost : IDisposable
    {
        /// <summary>
        /// Holds one MainForm. Going to the tray hides that form rather than closing it.
        /// </summary>
        private readonly MainForm form;
        private readonly NotifyIcon notify;
        private readonly ContextMenuStrip menu;
        internal bool ExitRequested { get; private set; }

        internal TrayHost(MainForm form)
        {
            this.form = form;
            ToolStripMenuItem showItem = new ToolStripMenuItem("显示主界面");
            showItem.Click += delegate { ShowMain(); };
            ToolStripMenuItem settingsItem = new ToolStripMenuItem("设置");
            settingsItem.Click += delegate { ShowSettings(); };
            ToolStripMenuItem statusItem = new ToolStripMenuItem("查看服务状态");
            statusItem.Click += delegate { ShowStatus(); };
            ToolStripMenuItem updateItem = new ToolStripMenuItem("检查客户端更新");
            updateItem.Click += delegate { ClientUpdater.CheckAsync(form, false); };
            ToolStripMenuItem exitItem = new ToolStripMenuItem("退出");
            exitItem.Click += delegate { ExitApplication(); };

            menu = new ContextMenuStrip();
            menu.Items.Add(showItem);
            menu.Items.Add(settingsItem);
            menu.Items.Add(statusItem);
            menu.Items.Add(updateItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(exitItem);
            // The status label is rebuilt each time the menu opens, so it shows form.ServiceState
            // at that moment.
            menu.Opening += delegate
            {
                statusItem.Text = "查看服务状态（" + form.ServiceState + "）";
            };

            notify = new NotifyIcon();
            notify.Icon = ShellConfig.TrayIcon();
            notify.Text = "械数集团";
            notify.ContextMenuStrip = menu;
            notify.Visible = true;
            notify.DoubleClick += delegate { ShowMain(); };
        }

        internal void HideToTray()
        {
            // The form stays alive; only its window and taskbar button are hidden.
            form.Hide();
            form.ShowInTaskbar = false;
        }

        internal void ShowMain()
        {
            // Taskbar visibility is restored before Show so that the window returns with its
            // button. A minimized window is restored before it is activated.
            form.ShowInTaskbar = true;
            form.Show();
            if (form.WindowState == FormWindowState.Minimized)
            {
                form.WindowState = FormWindowState.Normal;
            }
            form.Activate();
        }

        private void ShowSettings()
        {
            // Modal and owned by the main form; it is disposed when closed.
            using (SettingsForm settings = new SettingsForm(form))
            {
                settings.ShowDialog(form);
            }
        }

        internal void ShowSettingsOffscreen()
        {
            // Places the window far outside any screen and shows it without activation, so it is
            // created and runs while staying out of sight.
            SettingsForm settings = new SettingsForm(form);
            settings.StartPosition = FormStartPosition.Manual;
            settings.Location = new Point(-20000, -20000);
            settings.ShowInTaskbar = false;
            settings.ShowWithoutActivating = true;
            settings.Show();
        }

        private void ShowStatus()
        {
            // Reports the site source, the shell version, the site version (with a not-loaded note
            // when empty) and the current ServiceState.
            string kind = ShellConfig.SourceMode == SiteMode.Embedded ? "内置（离线可用）" : "远程更新";
            string version = SiteUpdater.CurrentVersion();
            MessageBox.Show(form, "站点来源：" + kind + Environment.NewLine
                + "壳版本：" + Program.AppVersion + Environment.NewLine
                + "当前站点版本：" + (version.Length == 0 ? "未加载" : version) + Environment.NewLine
                + "当前状态：" + form.ServiceState, "械数集团", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        internal void ExitApplication()
        {
            // ExitRequested is set before Close so it is already true when the form's closing
            // events run. The icon is hidden first so it does not linger.
            ExitRequested = true;
            notify.Visible = false;
            form.Close();
        }

        public void Dispose()
        {
            // Hiding the icon before disposing removes it from the notification area right away.
            notify.Visible = false;
            notify.Dispose();
            menu.Dispose();
        }
    }
}

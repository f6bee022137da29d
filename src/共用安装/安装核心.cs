/*
 * Installs and uninstalls one Windows product described by a 产品安装配置. 启动 reads the command-line
 * switches and chooses one of these paths: hand control to the caller's window, relaunch elevated,
 * start the installed copy, or install silently. Install copies the running executable and its
 * bundled folders into the install root, writes an HKLM uninstall key and shortcuts, then reads
 * them back. Uninstall first moves itself to a temp copy, then removes services, tasks, firewall
 * rules, credentials, registry keys, shortcuts, app data and the install folder, recording each
 * outcome as a 检查项 for a log and an optional JSON receipt. A named mutex keyed on the install root
 * serializes these actions, and the time it is taken lets process cleanup spare instances started
 * later.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace 共用安装
{
    internal static class 安装核心
    {
        /// <summary>-1 表示继续走安装/卸载流程；0 及以上为提前退出。</summary>
        private const int 继续启动 = -1;
        /// <summary>
        /// Exit code that silent runs return when another install or uninstall already holds the
        /// mutex.
        /// </summary>
        internal const int 忙退出码 = 5;
        internal const string 占用文案 = "已有一个安装或卸载正在进行，请稍后再试";
        /// <summary>当前动作开始时间。互斥独占期间不会有其它动作结束本产品进程，时间可用于排除自身。</summary>
        private static DateTime 动作开始时间 = DateTime.MinValue;

        /// <summary>
        /// Polls the install-root mutex without waiting. On success the caller owns 互斥 and must
        /// later pass it to 结束独占. On failure 互斥 is null and 原因 holds either 占用文案 (busy) or the
        /// exception text.
        /// </summary>
        internal static bool 尝试独占(产品安装配置 配置, out Mutex 互斥, out string 原因)
        {
            互斥 = null;
            原因 = "";
            string 名称 = 互斥名称(配置);
            try
            {
                // If creating the Global\ name is refused, it falls back to a Local\ name with the
                // same suffix, so the lock then covers only the current session.
                try { 互斥 = new Mutex(false, 名称); }
                catch (UnauthorizedAccessException) { 互斥 = new Mutex(false, 名称.Replace("Global\\", "Local\\")); }
                bool 得到;
                // WaitOne(0) returns at once. An AbandonedMutexException means a previous holder
                // exited without releasing, and this thread now owns the mutex, so it counts as
                // acquired.
                try { 得到 = 互斥.WaitOne(0); }
                catch (AbandonedMutexException) { 得到 = true; }
                if (!得到) { 互斥.Dispose(); 互斥 = null; 原因 = 占用文案; return false; }
                // Set only after the mutex is acquired. 结束同名进程 compares process start times
                // against it to leave alone instances launched after this action began.
                动作开始时间 = DateTime.Now;
                return true;
            }
            catch (Exception 异常)
            {
                // Disposes any handle created before the failure, so a failed call never returns a
                // live mutex.
                if (互斥 != null) { try { 互斥.Dispose(); } catch { } 互斥 = null; }
                原因 = "无法建立安装互斥：" + 异常.Message;
                return false;
            }
        }

        /// <summary>
        /// ReleaseMutex throws when the calling thread does not own the mutex. It is wrapped so
        /// that disposal still runs in that case.
        /// </summary>
        internal static void 结束独占(Mutex 互斥)
        {
            if (互斥 == null) { return; }
            try { 互斥.ReleaseMutex(); } catch { }
            try { 互斥.Dispose(); } catch { }
        }

        /// <summary>
        /// The name is built from the product id and the first 8 bytes (16 hex characters) of
        /// SHA-256 over the lower-cased install root with trailing backslashes removed.
        /// "C:\Prog\X\" and "c:\prog\x" therefore share one mutex, while different roots get
        /// different ones.
        /// </summary>
        private static string 互斥名称(产品安装配置 配置)
        {
            string 基 = (配置.安装根 ?? "").TrimEnd('\\').ToLowerInvariant();
            string 指纹;
            try
            {
                using (SHA256 摘要 = SHA256.Create())
                {
                    byte[] 数据 = 摘要.ComputeHash(Encoding.UTF8.GetBytes(基));
                    StringBuilder 文字 = new StringBuilder();
                    for (int 索引 = 0; 索引 < 8; 索引++)
                    {
                        文字.Append(数据[索引].ToString("x2"));
                    }
                    指纹 = 文字.ToString();
                }
            }
            catch { 指纹 = Math.Abs(基.GetHashCode()).ToString("x8"); }
            return "Global\\械数安装核心-" + 配置.产品标识 + "-" + 指纹;
        }

        /// <summary>
        /// 无界面入口集中处理：--uninstall、--uninstall --from-temp、--silent、
        /// 已安装模式下重复运行、直通参数。返回值 -1 表示让有界面入口继续。
        /// </summary>
        internal static int 启动(产品安装配置 配置, string[] 参数)
        {
            // A null argument array is treated as empty, so every later IndexOf works.
            string[] 项 = 参数 ?? new string[0];
            // A pass-through switch returns -1 so the caller's own UI entry handles the run.
            // Entries ending in "=" match as prefixes; all others must match exactly.
            if (命中(项, 配置.直通参数)) { return 继续启动; }
            bool 静默 = 0 <= Array.IndexOf(项, "--silent");
            // --uninstall is tested before the installed-state check, so it works from any copy of
            // the executable.
            if (0 <= Array.IndexOf(项, "--uninstall"))
            {
                return 卸载入口(配置, 静默);
            }
            // When the product is already installed, the installed executable itself continues to
            // the UI. Any other copy starts the installed program and exits with 0.
            if (已安装(配置))
            {
                if (同路径(当前程序路径(), 配置.安装程序)) { return 继续启动; }
                启动已安装(配置);
                return 0;
            }
            // Without admin rights the process relaunches itself elevated. A result of 0 or more
            // means the elevated copy started (in silent mode this is its exit code) and is
            // returned as is. A result of -1 means the relaunch failed: silent mode then exits
            // with 2, and interactive mode shows the window with an empty error.
            if (!是否管理员())
            {
                int 提权结果 = 以管理员重启(项);
                if (0 <= 提权结果) { return 提权结果; }
                if (静默) { return 2; }
                return 显示初始化窗口(配置, "", null);
            }
            Mutex 互斥;
            string 冲突原因;
            // When busy, silent mode exits with 忙退出码 and interactive mode shows the window with
            // the conflict text and no mutex.
            if (!尝试独占(配置, out 互斥, out 冲突原因))
            {
                if (静默) { return 忙退出码; }
                return 显示初始化窗口(配置, 冲突原因, null);
            }
            // A silent install runs synchronously, releases the mutex itself, and maps success to
            // 0 and failure to 4. In the interactive path below, ownership of the mutex passes to
            // the window.
            if (静默)
            {
                安装结果 结果 = 执行安装(配置, null);
                结束独占(互斥);
                return 结果.成功 ? 0 : 4;
            }
            return 显示初始化窗口(配置, null, 互斥);
        }

        /// <summary>
        /// Counts as installed only when the installed executable exists and the uninstall key is
        /// present in the 64-bit view under HKLM or HKCU. Any exception counts as not installed.
        /// </summary>
        internal static bool 已安装(产品安装配置 配置)
        {
            try
            {
                if (!System.IO.File.Exists(配置.安装程序)) { return false; }
                return 卸载键存在(配置, RegistryView.Registry64);
            }
            catch { return false; }
        }

        internal static string 描述(产品安装配置 配置)
        {
            return 已安装(配置) ? "已安装 · " + 配置.安装根 : "未安装";
        }

        /// <summary>
        /// Tests whether the current token is in the built-in Administrators role. Any error counts
        /// as not an administrator.
        /// </summary>
        internal static bool 是否管理员()
        {
            try
            {
                using (WindowsIdentity 身份 = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal 主体 = new WindowsPrincipal(身份);
                    return 主体.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Starts the installed executable with --uninstall through the shell, and only when 已安装
        /// holds. Start failures are swallowed.
        /// </summary>
        internal static void 请求卸载(产品安装配置 配置)
        {
            try
            {
                if (!已安装(配置)) { return; }
                ProcessStartInfo 信息 = new ProcessStartInfo(配置.安装程序, "--uninstall");
                信息.UseShellExecute = true;
                信息.WorkingDirectory = 配置.安装根;
                Process.Start(信息);
            }
            catch { }
        }

        /// <summary>
        /// Launches the installed program without the shell and without a console window, using the
        /// install root as its working directory. Errors are swallowed.
        /// </summary>
        internal static void 启动已安装(产品安装配置 配置)
        {
            try
            {
                ProcessStartInfo 信息 = new ProcessStartInfo(配置.安装程序);
                信息.UseShellExecute = false;
                信息.CreateNoWindow = true;
                信息.WorkingDirectory = 配置.安装根;
                Process.Start(信息);
            }
            catch { }
        }

        /// <summary>
        /// Prefers Application.ExecutablePath. If that throws, it falls back to the entry
        /// assembly's location and then to the main module of the current process.
        /// </summary>
        internal static string 当前程序路径()
        {
            try { return Application.ExecutablePath; }
            catch { return Assembly.GetEntryAssembly() != null ? Assembly.GetEntryAssembly().Location : Process.GetCurrentProcess().MainModule.FileName; }
        }

        /// <summary>
        /// Tries the embedded resource "app.ico" at 256×256 first, then the icon associated with
        /// the running executable. Returns null when both fail. ToBitmap produces a separate
        /// Bitmap, so disposing the Icon afterwards leaves the returned image usable.
        /// </summary>
        internal static Image 载入品牌图()
        {
            try
            {
                using (Stream 流 = typeof(安装核心).Assembly.GetManifestResourceStream("app.ico"))
                {
                    if (流 != null)
                    {
                        using (Icon 图标 = new Icon(流, 256, 256))
                        {
                            return 图标.ToBitmap();
                        }
                    }
                }
            }
            catch { }
            try
            {
                using (Icon 图标 = Icon.ExtractAssociatedIcon(当前程序路径()))
                {
                    return 图标 == null ? null : 图标.ToBitmap();
                }
            }
            catch { return null; }
        }

        // ---------- 安装动作 ----------

        internal static 安装结果 执行安装(产品安装配置 配置, Action<string, int> 报告)
        {
            // Runs the install steps in a fixed order and reports progress 8, 34, 62, 80 and 92
            // through 报告, which may be null. Any exception stops the sequence and becomes a short
            // error in the result. The details log is written whether the install succeeds or
            // fails.
            安装结果 结果 = new 安装结果();
            try
            {
                string 源 = 当前程序路径();
                string 源目录 = Path.GetDirectoryName(源);
                报告状态(报告, "", 8);
                // Fails before any disk change. 简短原因 turns this exception into the permission
                // message.
                if (!是否管理员()) { throw new UnauthorizedAccessException("需要管理员权限"); }
                // Space is checked before copying, so a full disk fails before any file is
                // touched.
                检查空间(配置, 源, 源目录);

                // The same environment object goes to both the 安装前 and 安装后 hooks, giving them the
                // source executable, its folder and the progress callback.
                安装环境 环境 = new 安装环境();
                环境.配置 = 配置;
                环境.源程序 = 源;
                环境.源目录 = 源目录;
                环境.报告 = 报告;

                if (配置.安装前 != null) { 配置.安装前(环境); }
                报告状态(报告, "", 34);

                复制到安装目录(配置, 源, 源目录);
                报告状态(报告, "", 62);
                写卸载登记(配置);
                报告状态(报告, "", 80);
                创建快捷方式(配置);
                报告状态(报告, "", 92);

                if (配置.安装后 != null) { 配置.安装后(环境); }

                // Final read-back: success requires the executable at its target path and the
                // uninstall key in the 64-bit view. Otherwise an IOException marks the install as
                // failed even though every step returned normally.
                if (!System.IO.File.Exists(配置.安装程序)) { throw new System.IO.IOException("安装文件未就位"); }
                if (!卸载键存在(配置, RegistryView.Registry64)) { throw new System.IO.IOException("卸载登记未写入"); }
                结果.成功 = true;
            }
            catch (Exception 异常)
            {
                结果.成功 = false;
                结果.错误 = 简短原因(异常);
            }
            写明细(配置, "", 结果);
            return 结果;
        }

        /// <summary>
        /// Required space is the running executable's size, plus the bytes of each bundled folder
        /// that exists beside it, plus 64 MiB of headroom. For example, a 5 MB exe and a 20 MB
        /// folder need 5 + 20 + 64 = 89 MB free on the install root's drive. A root with no drive
        /// part skips the check.
        /// </summary>
        private static void 检查空间(产品安装配置 配置, string 源, string 源目录)
        {
            long 需要 = new System.IO.FileInfo(源).Length;
            foreach (string 名 in 配置.附带目录)
            {
                string 目录 = Path.Combine(源目录, 名);
                if (Directory.Exists(目录)) { 需要 += 目录字节(目录); }
            }
            需要 += 64L * 1024 * 1024;
            string 根 = Path.GetPathRoot(配置.安装根);
            if (string.IsNullOrEmpty(根)) { return; }
            DriveInfo 盘 = new DriveInfo(根);
            // The message contains "空间", which is the text 简短原因 and 用户原因 match on.
            if (盘.AvailableFreeSpace < 需要) { throw new System.IO.IOException("系统盘可用空间不足"); }
        }

        /// <summary>
        /// Creates the root, then copies the running exe over the installed one unless both are the
        /// same file, since a copy onto itself would fail. Bundled folders missing at the source
        /// are skipped, as are folders whose source and target resolve to the same path.
        /// </summary>
        private static void 复制到安装目录(产品安装配置 配置, string 源, string 源目录)
        {
            Directory.CreateDirectory(配置.安装根);
            if (!同路径(源, 配置.安装程序)) { File.Copy(源, 配置.安装程序, true); }
            foreach (string 名 in 配置.附带目录)
            {
                string 来源 = Path.Combine(源目录, 名);
                if (!Directory.Exists(来源)) { continue; }
                string 目标 = Path.Combine(配置.安装根, 名);
                if (同路径(来源, 目标)) { continue; }
                复制目录(来源, 目标);
            }
        }

        /// <summary>
        /// Recursive copy that overwrites existing files. Files already in the target but absent
        /// from the source stay in place.
        /// </summary>
        private static void 复制目录(string 来源, string 目标)
        {
            Directory.CreateDirectory(目标);
            foreach (string 文件 in Directory.GetFiles(来源))
            {
                File.Copy(文件, Path.Combine(目标, Path.GetFileName(文件)), true);
            }
            foreach (string 目录 in Directory.GetDirectories(来源))
            {
                复制目录(目录, Path.Combine(目标, Path.GetFileName(目录)));
            }
        }

        /// <summary>
        /// Estimated size in KiB, never below 1; for example, 3,500,000 bytes / 1024 gives 3417. It
        /// is computed after copying, so it measures the installed files. The install date is
        /// written as yyyyMMdd.
        /// </summary>
        private static void 写卸载登记(产品安装配置 配置)
        {
            int 约计 = (int)Math.Max(1, 目录字节(配置.安装根) / 1024);
            string 版本 = 程序版本();
            string 今天 = DateTime.Now.ToString("yyyyMMdd");
            // Written under HKLM in the native view (64-bit on a 64-bit OS), which is the view
            // that 已安装 and the final check in 执行安装 read.
            using (RegistryKey 根 = 打开HKLM())
            using (RegistryKey 键 = 根.CreateSubKey(配置.卸载键路径))
            {
                键.SetValue("DisplayName", 配置.显示名称, RegistryValueKind.String);
                键.SetValue("DisplayVersion", 版本, RegistryValueKind.String);
                键.SetValue("Publisher", 配置.发布者, RegistryValueKind.String);
                键.SetValue("InstallLocation", 配置.安装根, RegistryValueKind.String);
                键.SetValue("DisplayIcon", 配置.安装程序 + ",0", RegistryValueKind.String);
                // Both uninstall strings quote the exe path and pass --uninstall (the quiet one
                // adds --silent), so Windows invokes the installed executable and 启动 routes the
                // call to 卸载入口.
                键.SetValue("UninstallString", "\"" + 配置.安装程序 + "\" --uninstall", RegistryValueKind.String);
                键.SetValue("QuietUninstallString", "\"" + 配置.安装程序 + "\" --uninstall --silent", RegistryValueKind.String);
                键.SetValue("EstimatedSize", 约计, RegistryValueKind.DWord);
                键.SetValue("InstallDate", 今天, RegistryValueKind.String);
                // NoModify and NoRepair are set to 1 so Windows offers only the uninstall action.
                键.SetValue("NoModify", 1, RegistryValueKind.DWord);
                键.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        // ---------- 快捷方式 ----------

        private static void 创建快捷方式(产品安装配置 配置)
        {
            // Desktop comes first. If it throws, the start menu shortcut is not attempted and the
            // install fails.
            写快捷方式(配置.桌面快捷方式, 配置);
            写快捷方式(配置.开始菜单快捷方式, 配置);
        }

        /// <summary>
        /// Drives the WScript.Shell COM object through late-bound reflection: CreateShortcut
        /// returns a shortcut object whose properties are set before Save. Any failure, including a
        /// missing ProgID, is rethrown as an IOException carrying the inner message.
        /// </summary>
        private static void 写快捷方式(string 路径, 产品安装配置 配置)
        {
            try
            {
                string 目录 = Path.GetDirectoryName(路径);
                // The parent folder is created first so that Save has a folder to write into.
                if (!string.IsNullOrEmpty(目录) && !Directory.Exists(目录)) { Directory.CreateDirectory(目录); }
                Type 壳类型 = Type.GetTypeFromProgID("WScript.Shell");
                if (壳类型 == null) { throw new InvalidOperationException("系统缺少快捷方式组件"); }
                object 壳 = Activator.CreateInstance(壳类型);
                object 快捷方式 = 壳类型.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, 壳, new object[] { 路径 });
                BindingFlags 设置属性 = BindingFlags.SetProperty;
                快捷方式.GetType().InvokeMember("TargetPath", 设置属性, null, 快捷方式, new object[] { 配置.安装程序 });
                快捷方式.GetType().InvokeMember("WorkingDirectory", 设置属性, null, 快捷方式, new object[] { 配置.安装根 });
                快捷方式.GetType().InvokeMember("IconLocation", 设置属性, null, 快捷方式, new object[] { 配置.安装程序 + ",0" });
                快捷方式.GetType().InvokeMember("Description", 设置属性, null, 快捷方式, new object[] { 配置.显示名称 });
                快捷方式.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, 快捷方式, null);
            }
            catch (Exception 异常) { throw new System.IO.IOException("快捷方式创建失败：" + 异常.Message); }
        }

        // ---------- 卸载 ----------

        private static int 卸载入口(产品安装配置 配置, bool 静默)
        {
            // Decides between relaunching from temp and doing the uninstall in this process.
            string 当前 = 当前程序路径();
            // The copy in 临时目录 is started with --from-temp (and --silent when requested). This
            // process then exits with 0 without taking the mutex, so the temp copy does all the
            // work.
            if (同路径(当前, 配置.安装程序))
            {
                // 安装目录内的副本不能自删，复制到临时目录重启自身
                string 副本 = Path.Combine(配置.临时目录, 配置.主程序名);
                Directory.CreateDirectory(配置.临时目录);
                System.IO.File.Copy(当前, 副本, true);
                string 参数 = "--uninstall --from-temp" + (静默 ? " --silent" : "");
                // Silent mode hides the window. The working directory is the system temp folder,
                // so the new process does not hold the install folder as its current directory.
                Process.Start(new ProcessStartInfo(副本, 参数)
                {
                    UseShellExecute = false,
                    CreateNoWindow = 静默,
                    WindowStyle = 静默 ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal,
                    WorkingDirectory = Path.GetTempPath(),
                });
                return 0;
            }
            Mutex 互斥;
            string 冲突原因;
            // Busy handling mirrors 启动: silent mode exits with 忙退出码, and interactive mode shows
            // the window with the reason.
            if (!尝试独占(配置, out 互斥, out 冲突原因))
            {
                if (静默) { return 忙退出码; }
                return 显示卸载窗口(配置, 当前, 在目录内(当前, 配置.临时目录), 冲突原因, null);
            }
            // Silent flow: it uninstalls, runs 收尾清理 (which repeats registry, shortcut and folder
            // removal and, when running from temp, schedules self-deletion), releases the mutex,
            // prints the log folder on failure, and exits with 0 or 4.
            if (静默)
            {
                bool 从临时 = 在目录内(当前, 配置.临时目录);
                安装结果 结果 = 执行卸载(配置, 当前, true, 从临时, null);
                收尾清理(配置, 当前, 从临时, 结果.成功);
                结束独占(互斥);
                if (!结果.成功) { 输出("日志目录：" + 配置.临时目录); }
                return 结果.成功 ? 0 : 4;
            }
            // Interactive flow: the uninstall window receives the mutex and is responsible for
            // releasing it.
            return 显示卸载窗口(配置, 当前, 在目录内(当前, 配置.临时目录), "", 互斥);
        }

        internal static 安装结果 执行卸载(产品安装配置 配置, string 当前程序, bool 静默, bool 从临时, Action<string, int> 报告)
        {
            // Steps run in a fixed order with progress 4 to 94, and each cleaner appends its own
            // 检查项. An exception from a hook or any step jumps to the catch, so the steps after it
            // do not run.
            安装结果 结果 = new 安装结果();
            List<检查项> 检查 = new List<检查项>();
            try
            {
                报告状态(报告, "", 4);
                安装环境 环境 = new 安装环境();
                环境.配置 = 配置;
                环境.源程序 = 当前程序;
                环境.源目录 = Path.GetDirectoryName(当前程序);
                环境.报告 = 报告;
                if (配置.卸载前 != null) { 配置.卸载前(环境); }

                // Product processes under the install root are stopped before services, registry
                // and files are touched, so they no longer hold those resources.
                结束同名进程(配置, 当前程序);
                报告状态(报告, "", 10);

                清理服务(配置, 检查);
                报告状态(报告, "", 18);
                清理计划任务(配置, 检查);
                报告状态(报告, "", 26);
                清理防火墙(配置, 检查);
                报告状态(报告, "", 34);
                清理凭据(配置, 检查);
                报告状态(报告, "", 44);
                清理注册表(配置, 检查);
                报告状态(报告, "", 54);
                清理快捷方式(配置, 检查);
                报告状态(报告, "", 66);
                // Backups are moved out before the install folder is deleted; otherwise they would
                // go with it.
                留档备份(配置, 检查);
                检查.Add(删除目录项("安装目录", 配置.安装根, 配置.产品标识));
                报告状态(报告, "", 76);
                清理应用数据(配置, 检查);
                // Runs after the app-data cleanup. 应用数据目录 has already excluded these preserved
                // paths, so this only notes the ones that still exist.
                记录保留数据(配置, 检查);
                报告状态(报告, "", 86);
                // This entry is informational. The temp folder is removed later by 安排删除自身, after
                // the process exits.
                检查.Add(new 检查项 { 名称 = "临时文件", 状态 = "已安排", 说明 = "退出后清理" });
                报告状态(报告, "", 94);

                // The read-back runs after every removal step and records what is still present.
                回读注册表(配置, 检查);
                回读快捷方式(配置, 检查);
                结果.成功 = true;
            }
            catch (Exception 异常)
            {
                结果.成功 = false;
                结果.错误 = 简短原因(异常);
                // The failing step is recorded as a 残留 entry, so both the log and the receipt show
                // where the uninstall stopped.
                检查.Add(new 检查项 { 名称 = "卸载过程", 状态 = "残留", 说明 = 结果.错误 });
            }
            结果.检查 = 检查;
            写明细(配置, "", 结果);
            // The JSON receipt is written only for silent runs, and its path is kept in 回执路径.
            if (静默) { 结果.回执路径 = 写回执(配置, 结果); }
            return 结果;
        }

        // ---------- 各类清理与回读 ----------

        private static void 清理服务(产品安装配置 配置, List<检查项> 检查)
        {
            // No entry is added when the list is null or empty. The entry is 已清理 only if every
            // non-empty name is confirmed gone. The "共 N 项" count uses the array length, so it
            // includes empty names.
            string[] 服务 = 配置.服务;
            if (服务 == null || 服务.Length == 0) { return; }
            bool 全部 = true;
            foreach (string 名 in 服务)
            {
                if (string.IsNullOrEmpty(名)) { continue; }
                if (!删除服务确认(名)) { 全部 = false; }
            }
            检查.Add(项("服务", 全部, "共 " + 服务.Length + " 项"));
        }

        private static void 清理计划任务(产品安装配置 配置, List<检查项> 检查)
        {
            // Same pattern as services: every non-empty task name must be confirmed gone for the
            // entry to read 已清理.
            string[] 任务 = 配置.计划任务;
            if (任务 == null || 任务.Length == 0) { return; }
            bool 全部 = true;
            foreach (string 名 in 任务)
            {
                if (string.IsNullOrEmpty(名)) { continue; }
                if (!删除任务确认(名)) { 全部 = false; }
            }
            检查.Add(项("计划任务", 全部, "共 " + 任务.Length + " 项"));
        }

        private static void 清理防火墙(产品安装配置 配置, List<检查项> 检查)
        {
            // Each entry is a display-name prefix, not an exact rule name. See 删除防火墙确认.
            string[] 规则 = 配置.防火墙规则;
            if (规则 == null || 规则.Length == 0) { return; }
            bool 全部 = true;
            foreach (string 前缀 in 规则)
            {
                if (string.IsNullOrEmpty(前缀)) { continue; }
                if (!删除防火墙确认(前缀)) { 全部 = false; }
            }
            检查.Add(项("防火墙规则", 全部, "共 " + 规则.Length + " 项"));
        }

        private static void 清理凭据(产品安装配置 配置, List<检查项> 检查)
        {
            // All keywords are handled in one enumeration pass, so there is a single entry for the
            // whole list.
            string[] 关键字 = 配置.凭据关键字;
            if (关键字 == null || 关键字.Length == 0) { return; }
            检查.Add(项("凭据", 删除凭据确认(关键字), "共 " + 关键字.Length + " 个关键字"));
        }

        private static void 清理注册表(产品安装配置 配置, List<检查项> 检查)
        {
            // 卸载键：双视图清理
            RegistryHive[] 根组 = new RegistryHive[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser };
            // The uninstall key is deleted in four places: HKLM and HKCU, each in the 64-bit and
            // 32-bit views. The entry then re-checks all four.
            RegistryView[] 视图组 = new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 };
            foreach (RegistryHive 根 in 根组)
            {
                foreach (RegistryView 视图 in 视图组)
                {
                    删除键树(根, 视图, 配置.卸载键路径);
                }
            }
            检查.Add(项("卸载项", !卸载键存在任一(配置), "HKLM/HKCU " + 配置.卸载键路径));

            // 产品注册表路径
            string[] 键组 = 配置.产品注册表;
            // Product keys use the same four combinations. Any combination that still exists after
            // retries makes the entry 残留.
            if (键组 == null || 键组.Length == 0) { return; }
            bool 全部 = true;
            foreach (string 键 in 键组)
            {
                if (string.IsNullOrEmpty(键)) { continue; }
                foreach (RegistryHive 根 in 根组)
                {
                    foreach (RegistryView 视图 in 视图组)
                    {
                        if (!删除键树(根, 视图, 键)) { 全部 = false; }
                    }
                }
            }
            检查.Add(项("产品注册表", 全部, "共 " + 键组.Length + " 项"));
        }

        private static void 回读注册表(产品安装配置 配置, List<检查项> 检查)
        {
            // Re-reads the uninstall key and every product key in all four hive/view combinations
            // after the other steps, and passes the outcome to 更新检查.
            bool 卸载已清 = !卸载键存在任一(配置);
            bool 产品已清 = true;
            foreach (string 键 in 配置.产品注册表 ?? new string[0])
            {
                foreach (RegistryHive 根 in new RegistryHive[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
                {
                    foreach (RegistryView 视图 in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 })
                    {
                        if (键存在(根, 视图, 键)) { 产品已清 = false; }
                    }
                }
            }
            更新检查(检查, "", 卸载已清);
            if (配置.产品注册表 != null && 配置.产品注册表.Length > 0) { 更新检查(检查, "", 产品已清); }
        }

        private static void 清理快捷方式(产品安装配置 配置, List<检查项> 检查)
        {
            bool 全部 = true;
            int 数量 = 0;
            // 快捷方式路径 yields candidate paths whether or not they exist, so 数量 counts candidates
            // rather than real files. A missing file counts as removed because 删除文件确认 returns true
            // at once.
            foreach (string 路径 in 快捷方式路径(配置))
            {
                数量++;
                if (!删除文件确认(路径)) { 全部 = false; }
            }
            检查.Add(项("快捷方式", 全部, "共 " + 数量 + " 处"));
        }

        private static void 回读快捷方式(产品安装配置 配置, List<检查项> 检查)
        {
            // Any candidate .lnk still on disk marks the shortcuts as not cleared.
            bool 已清 = true;
            foreach (string 路径 in 快捷方式路径(配置))
            {
                if (System.IO.File.Exists(路径)) { 已清 = false; }
            }
            更新检查(检查, "", 已清);
        }

        private static void 清理应用数据(产品安装配置 配置, List<检查项> 检查)
        {
            bool 全部 = true;
            int 数量 = 0;
            // Each candidate that is absent counts as removed immediately. The entry is skipped
            // only when no candidate path was produced at all.
            foreach (string 目录 in 应用数据目录(配置))
            {
                数量++;
                if (!删除目录确认(目录, 配置.产品标识)) { 全部 = false; }
            }
            if (数量 > 0) { 检查.Add(项("应用数据", 全部, "共 " + 数量 + " 处")); }
        }

        private static void 记录保留数据(产品安装配置 配置, List<检查项> 检查)
        {
            // Only preserved paths that exist on disk get a 保留 entry, and that entry names the
            // logical name rather than the path.
            foreach (保留目录 保留 in 配置.保留数据 ?? new 保留目录[0])
            {
                if (string.IsNullOrEmpty(保留.路径)) { continue; }
                if (Directory.Exists(保留.路径) || System.IO.File.Exists(保留.路径))
                {
                    检查.Add(new 检查项 { 名称 = "用户数据", 状态 = "保留", 说明 = "保留用户数据：" + 保留.逻辑名 });
                }
            }
        }

        /// <summary>
        /// Overwrites the status of the first entry with a matching name and keeps its note. When
        /// nothing matches, a 残留 entry is added only if the item is not clean, so a clean read-back
        /// without an earlier entry adds nothing.
        /// </summary>
        private static void 更新检查(List<检查项> 检查, string 名称, bool 已清理)
        {
            foreach (检查项 项 in 检查)
            {
                if (项.名称 == 名称)
                {
                    项.状态 = 已清理 ? "已清理" : "残留";
                    return;
                }
            }
            if (!已清理) { 检查.Add(new 检查项 { 名称 = 名称, 状态 = "残留", 说明 = "回读仍存在" }); }
        }

        /// <summary>
        /// Candidates are six folders combined with up to three distinct names: display name,
        /// product id, and exe name without extension. For example, the names "X", "x-id" and "X"
        /// collapse to 2 distinct names and give 12 .lnk paths. Duplicate names are compared
        /// case-sensitively, and folders that resolve to an empty path are skipped.
        /// </summary>
        private static IEnumerable<string> 快捷方式路径(产品安装配置 配置)
        {
            string 桌面 = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            string 用户桌面 = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string 公共开始 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs");
            string 用户开始 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs");
            string 公共启动 = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
            string 用户启动 = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            // 只按本产品的名称找，绝不批量扫描别的文件
            List<string> 名称表 = new List<string>();
            foreach (string 名 in new string[] { 配置.显示名称, 配置.产品标识, Path.GetFileNameWithoutExtension(配置.主程序名) })
            {
                if (string.IsNullOrEmpty(名)) { continue; }
                if (!名称表.Contains(名)) { 名称表.Add(名); }
            }
            foreach (string 目录 in new string[] { 桌面, 用户桌面, 公共开始, 用户开始, 公共启动, 用户启动 })
            {
                if (string.IsNullOrEmpty(目录)) { continue; }
                foreach (string 名 in 名称表)
                {
                    yield return Path.Combine(目录, 名 + ".lnk");
                }
            }
        }

        private static IEnumerable<string> 应用数据目录(产品安装配置 配置)
        {
            // 凡调用方声明需保留的（含数据库）全部排除
            List<string> 保留集 = new List<string>();
            // Preserved paths are normalized the same way as the candidates below, so the
            // comparisons line up.
            foreach (保留目录 项 in 配置.保留数据 ?? new 保留目录[0])
            {
                if (string.IsNullOrEmpty(项.路径)) { continue; }
                保留集.Add(Path.GetFullPath(项.路径).TrimEnd('\\'));
            }
            // 按产品名找标准应用数据目录
            List<string> 候选 = new List<string>();
            // Candidates combine the product folder, display name and product id under
            // LocalAppData, AppData and ProgramData, plus any extra 应用数据 paths. Each is normalized
            // and de-duplicated, and dropped when it equals a preserved path or contains one. For
            // example, a preserved "C:\ProgramData\X\db" removes the candidate "C:\ProgramData\X"
            // entirely, so nothing under it is deleted.
            string 本机 = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string 漫游 = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string 公共 = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            foreach (string 名 in new string[] { 配置.产品目录, 配置.显示名称, 配置.产品标识 })
            {
                if (string.IsNullOrEmpty(名)) { continue; }
                候选.Add(Path.Combine(本机, 名));
                候选.Add(Path.Combine(漫游, 名));
                候选.Add(Path.Combine(公共, 名));
            }
            foreach (string 补 in 配置.应用数据 ?? new string[0])
            {
                if (string.IsNullOrEmpty(补)) { continue; }
                候选.Add(补);
            }
            List<string> 结果 = new List<string>();
            foreach (string 目录 in 候选)
            {
                string 规范;
                // A path that cannot be resolved is skipped rather than failing the whole list.
                try { 规范 = Path.GetFullPath(目录).TrimEnd('\\'); }
                catch { continue; }
                // 保留路径本身或其所在的目录都不删
                if (保留集.Contains(规范) || 保留集.Exists(保留 => 在目录内(保留, 规范))) { continue; }
                if (结果.Contains(规范)) { continue; }
                结果.Add(规范);
            }
            return 结果;
        }

        private static void 留档备份(产品安装配置 配置, List<检查项> 检查)
        {
            // 备份数据是用户自建档，移到临时留档，不进入卸载残留
            try
            {
                // Collects *.exe files anywhere under 备份 and *.bak-* files anywhere under the
                // root. Each search has its own guard, so an unreadable tree in one does not stop
                // the other.
                if (!Directory.Exists(配置.安装根)) { return; }
                List<string> 档 = new List<string>();
                string 备份 = Path.Combine(配置.安装根, "备份");
                if (Directory.Exists(备份))
                {
                    try { 档.AddRange(Directory.GetFiles(备份, "*.exe", SearchOption.AllDirectories)); }
                    catch { }
                }
                try { 档.AddRange(Directory.GetFiles(配置.安装根, "*.bak-*", SearchOption.AllDirectories)); }
                catch { }
                if (档.Count == 0) { return; }
                // Each uninstall gets a fresh, uniquely named folder in system temp, so archives
                // from earlier runs are never overwritten.
                string 留档 = Path.Combine(Path.GetTempPath(), "安装核心-" + 配置.产品标识 + "-留档-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(留档);
                int 数量 = 0;
                string 根 = 配置.安装根.TrimEnd('\\');
                foreach (string 源 in 档)
                {
                    try
                    {
                        if (!System.IO.File.Exists(源)) { continue; }
                        // The relative path is the part after the trimmed root; for example, root
                        // "C:\P\X\" and file "C:\P\X\备份\a.exe" give "备份\a.exe", which keeps the
                        // layout. A file found by both searches is moved once, and the second pass
                        // skips it at the existence check.
                        string 相对 = 源.Substring(根.Length).TrimStart('\\');
                        string 目标 = Path.Combine(留档, 相对);
                        string 目目录 = Path.GetDirectoryName(目标);
                        if (!string.IsNullOrEmpty(目目录)) { Directory.CreateDirectory(目目录); }
                        // When Move throws, it falls back to copy then delete. A file that still
                        // fails is silently left and is not counted.
                        try { System.IO.File.Move(源, 目标); }
                        catch { System.IO.File.Copy(源, 目标, true); System.IO.File.Delete(源); }
                        数量++;
                    }
                    catch { }
                }
                if (数量 > 0)
                {
                    检查.Add(new 检查项 { 名称 = "留档", 状态 = "保留", 说明 = "备份已移出安装目录：" + 数量 + " 个文件（" + 留档 + "）" });
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns 已清理 when the folder is absent or its deletion is confirmed. Otherwise it returns
        /// 已登记, meaning the remaining files were scheduled for deletion at reboot.
        /// </summary>
        private static 检查项 删除目录项(string 名称, string 目录, string 标识)
        {
            if (!Directory.Exists(目录)) { return 项(名称, true, 目录); }
            if (删除目录确认(目录, 标识)) { return 项(名称, true, 目录); }
            return new 检查项 { 名称 = 名称, 状态 = "已登记", 说明 = 目录 + "（已登记重启后删除）" };
        }

        /// <summary>
        /// Makes up to 6 recursive delete attempts 300 ms apart (about 1.8 s of waiting), then
        /// renames the folder into system temp under a unique name. If the rename frees the
        /// original path, the call succeeds even when the renamed copy has to wait for a reboot. As
        /// a last resort it registers the files for reboot deletion and reports whether the folder
        /// has already disappeared.
        /// </summary>
        private static bool 删除目录确认(string 目录, string 标识)
        {
            for (int 次 = 0; 次 < 6; 次++)
            {
                if (!Directory.Exists(目录)) { return true; }
                try { Directory.Delete(目录, true); }
                catch { }
                if (!Directory.Exists(目录)) { return true; }
                Thread.Sleep(300);
            }
            // 换名绕开文件锁，再删空壳
            try
            {
                string 改名 = Path.Combine(Path.GetTempPath(), "安装核心-" + 标识 + "-残留-" + Guid.NewGuid().ToString("N"));
                Directory.Move(目录, 改名);
                if (!Directory.Exists(目录))
                {
                    try { Directory.Delete(改名, true); }
                    catch { 登记重启删除(改名); }
                    return true;
                }
            }
            catch { }
            登记重启删除(目录);
            return !Directory.Exists(目录);
        }

        /// <summary>
        /// Makes four attempts 150 ms apart, each confirmed by a fresh existence check, then
        /// registers the file for deletion at reboot.
        /// </summary>
        private static bool 删除文件确认(string 路径)
        {
            for (int 次 = 0; 次 < 4; 次++)
            {
                try
                {
                    if (!System.IO.File.Exists(路径)) { return true; }
                    System.IO.File.Delete(路径);
                }
                catch { }
                if (!System.IO.File.Exists(路径)) { return true; }
                Thread.Sleep(150);
            }
            登记重启删除(路径);
            return !System.IO.File.Exists(路径);
        }

        /// <summary>
        /// MoveFileEx with a null target and the delay-until-reboot flag schedules a delete at the
        /// next boot. For a folder, only the files inside are registered, not the folders
        /// themselves. Return values are ignored.
        /// </summary>
        private static void 登记重启删除(string 路径)
        {
            try
            {
                if (System.IO.File.Exists(路径))
                {
                    本机调用.MoveFileEx(路径, null, 本机调用.MOVEFILE_DELAY_UNTIL_REBOOT);
                    return;
                }
                foreach (string 文件 in Directory.GetFiles(路径, "*", SearchOption.AllDirectories))
                {
                    本机调用.MoveFileEx(文件, null, 本机调用.MOVEFILE_DELAY_UNTIL_REBOOT);
                }
            }
            catch { }
        }

        /// <summary>
        /// Up to 3 tries. A key that cannot be opened counts as already gone, and DeleteSubKeyTree
        /// is not called for it. Each try is confirmed by 键存在, with 150 ms between tries.
        /// </summary>
        private static bool 删除键树(RegistryHive 根, RegistryView 视图, string 子键)
        {
            for (int 次 = 0; 次 < 3; 次++)
            {
                try
                {
                    using (RegistryKey 基 = RegistryKey.OpenBaseKey(根, 视图))
                    {
                        using (RegistryKey 键 = 基.OpenSubKey(子键)) { if (键 == null) { return true; } }
                        基.DeleteSubKeyTree(子键, false);
                    }
                }
                catch { }
                if (!键存在(根, 视图, 子键)) { return true; }
                Thread.Sleep(150);
            }
            return !键存在(根, 视图, 子键);
        }

        /// <summary>
        /// Any exception while opening, including an access error, is reported as "not present".
        /// </summary>
        private static bool 键存在(RegistryHive 根, RegistryView 视图, string 子键)
        {
            try
            {
                using (RegistryKey 基 = RegistryKey.OpenBaseKey(根, 视图))
                using (RegistryKey 键 = 基.OpenSubKey(子键))
                {
                    return 键 != null;
                }
            }
            catch { return false; }
        }

        // ---------- 服务与任务 ----------

        private static int 运行隐藏(string 程序, string 参数, int 超时毫秒, out string 输出)
        {
            // Runs a console program hidden. Returns its exit code, or -1 on timeout (after
            // killing it) or on start failure. Stdout is captured into 输出; stderr is drained and
            // discarded.
            输出 = "";
            try
            {
                ProcessStartInfo 信息 = new ProcessStartInfo(程序, 参数);
                信息.UseShellExecute = false;
                信息.CreateNoWindow = true;
                信息.WindowStyle = ProcessWindowStyle.Hidden;
                信息.RedirectStandardOutput = true;
                信息.RedirectStandardError = true;
                using (Process 进程 = Process.Start(信息))
                {
                    // 两路输出都在后台读完，子进程不会因管道写满而卡住，超时照常生效
                    System.Threading.Tasks.Task<string> 读取 = 进程.StandardOutput.ReadToEndAsync();
                    进程.BeginErrorReadLine();
                    if (!进程.WaitForExit(超时毫秒))
                    {
                        try { 进程.Kill(); } catch { }
                        return -1;
                    }
                    // Read only after the process exits, so waiting on Result costs little.
                    输出 = 读取.Result;
                    return 进程.ExitCode;
                }
            }
            catch { return -1; }
        }

        /// <summary>
        /// An "sc query" exit code of 0 means the service is known. Any other code, including -1
        /// from a timeout, is treated as absent.
        /// </summary>
        private static bool 服务存在(string 名称)
        {
            string 输出;
            return 运行隐藏("sc.exe", "query \"" + 名称 + "\"", 8000, out 输出) == 0;
        }

        /// <summary>
        /// Sends one stop (20 s limit), then up to 12 delete attempts 500 ms apart, each followed
        /// by a fresh query. The exit codes of stop and delete are ignored, and only the query
        /// result decides.
        /// </summary>
        private static bool 删除服务确认(string 名称)
        {
            if (!服务存在(名称)) { return true; }
            string 输出;
            运行隐藏("sc.exe", "stop \"" + 名称 + "\"", 20000, out 输出);
            for (int 次 = 0; 次 < 12; 次++)
            {
                if (!服务存在(名称)) { return true; }
                运行隐藏("sc.exe", "delete \"" + 名称 + "\"", 15000, out 输出);
                if (!服务存在(名称)) { return true; }
                Thread.Sleep(500);
            }
            return !服务存在(名称);
        }

        /// <summary>
        /// Uses the schtasks query exit code with the same rule: 0 means the task exists.
        /// </summary>
        private static bool 任务存在(string 名称)
        {
            string 输出;
            return 运行隐藏("schtasks.exe", "/query /tn \"" + 名称 + "\"", 8000, out 输出) == 0;
        }

        /// <summary>
        /// Up to 5 rounds of a forced delete followed by a 300 ms pause, then one last query
        /// decides.
        /// </summary>
        private static bool 删除任务确认(string 名称)
        {
            for (int 次 = 0; 次 < 5; 次++)
            {
                if (!任务存在(名称)) { return true; }
                string 输出;
                运行隐藏("schtasks.exe", "/delete /f /tn \"" + 名称 + "\"", 15000, out 输出);
                Thread.Sleep(300);
            }
            return !任务存在(名称);
        }

        // ---------- 防火墙 ----------

        private static bool 删除防火墙确认(string 规则前缀)
        {
            // Single quotes are doubled so the prefix stays inside a PowerShell single-quoted
            // literal. Every rule whose display name matches prefix + "*" is removed in one call;
            // for example, "X" matches "X", "X Inbound" and "Xyz".
            string 输出;
            string 安全前缀 = 规则前缀.Replace("'", "''");
            string 删除脚本 = "$r=Get-NetFirewallRule -DisplayName '" + 安全前缀 + "*' -ErrorAction SilentlyContinue; if($r){$r|Remove-NetFirewallRule -ErrorAction SilentlyContinue}";
            运行隐藏("powershell.exe", "-NoProfile -WindowStyle Hidden -NonInteractive -Command \"" + 删除脚本 + "\"", 30000, out 输出);
            // Up to 4 counts 300 ms apart. @() forces an array, so zero or one match still yields
            // a number. Success requires PowerShell to exit with 0 and print exactly "0".
            for (int 次 = 0; 次 < 4; 次++)
            {
                string 数量脚本 = "@(Get-NetFirewallRule -DisplayName '" + 安全前缀 + "*' -ErrorAction SilentlyContinue).Count";
                int 退出 = 运行隐藏("powershell.exe", "-NoProfile -WindowStyle Hidden -NonInteractive -Command \"" + 数量脚本 + "\"", 30000, out 输出);
                if (退出 == 0 && 输出.Trim() == "0") { return true; }
                Thread.Sleep(300);
            }
            return false;
        }

        // ---------- 凭据 ----------

        private sealed class 凭证项
        {
            /// <summary>
            /// Credential type as reported by enumeration, passed back unchanged to CredDelete.
            /// </summary>
            internal int 类型;
            /// <summary>
            /// Target name that matched a keyword; CredDelete uses it to identify the credential.
            /// </summary>
            internal string 目标 = "";
        }

        private static bool 删除凭据确认(string[] 关键字)
        {
            // Deletes every match, then runs up to 3 rounds of re-enumerate and delete 200 ms
            // apart. A final enumeration decides, and CredDelete results are ignored.
            List<凭证项> 列表 = 枚举凭据(关键字);
            foreach (凭证项 项 in 列表) { 本机调用.CredDelete(项.目标, 项.类型, 0); }
            for (int 次 = 0; 次 < 3; 次++)
            {
                列表 = 枚举凭据(关键字);
                if (列表.Count == 0) { return true; }
                foreach (凭证项 项 in 列表) { 本机调用.CredDelete(项.目标, 项.类型, 0); }
                Thread.Sleep(200);
            }
            return 枚举凭据(关键字).Count == 0;
        }

        private static List<凭证项> 枚举凭据(string[] 关键字)
        {
            // Enumerates all credentials visible to the current user (null filter, flags 0). It
            // keeps those whose target contains any non-empty keyword, case-insensitively; the
            // first matching keyword is enough. A failed enumeration yields an empty list.
            List<凭证项> 结果 = new List<凭证项>();
            IntPtr 数组 = IntPtr.Zero;
            try
            {
                int 数量;
                if (!本机调用.CredEnumerate(null, 0, out 数量, out 数组)) { return 结果; }
                for (int 索引 = 0; 索引 < 数量; 索引++)
                {
                    // The native result is an array of pointers, so entry i is read at offset
                    // IntPtr.Size × i and then marshalled into the structure.
                    IntPtr 指针 = Marshal.ReadIntPtr(数组, (IntPtr.Size * 索引));
                    本机调用.凭据信息 信息 = (本机调用.凭据信息)Marshal.PtrToStructure(指针, typeof(本机调用.凭据信息));
                    string 目标 = 信息.目标名 ?? "";
                    foreach (string 词 in 关键字)
                    {
                        if (string.IsNullOrEmpty(词)) { continue; }
                        if (目标.IndexOf(词, StringComparison.OrdinalIgnoreCase) < 0) { continue; }
                        结果.Add(new 凭证项 { 目标 = 目标, 类型 = 信息.类型 });
                        break;
                    }
                }
            }
            catch { }
            finally { if (数组 != IntPtr.Zero) { 本机调用.CredFree(数组); } }
            return 结果;
        }

        // ---------- 进程 ----------

        private static void 结束同名进程(产品安装配置 配置, string 当前程序)
        {
            // Finds processes named after the main program and keeps only those whose image lies
            // under the install root. It skips itself and any process started at or after 动作开始时间.
            // A process with no main window is killed at once; otherwise it gets 1.5 s to close
            // after the close request. Processes whose module cannot be read are left alone.
            int 当前进程 = Process.GetCurrentProcess().Id;
            Process[] 列表 = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(配置.主程序名));
            foreach (Process 进程 in 列表)
            {
                try
                {
                    if (进程.Id == 当前进程) { continue; }
                    if (!在目录内(进程.MainModule.FileName, 配置.安装根)) { continue; }
                    // 互斥已独占：其它安装核心没有动作正在进行，启动早于本动作开始的都是残留实例
                    if (动作开始时间 != DateTime.MinValue)
                    {
                        // An unreadable start time skips the process rather than risk ending an
                        // instance started after this action.
                        try { if (进程.StartTime >= 动作开始时间) { continue; } }
                        catch { continue; }
                    }
                    if (!进程.CloseMainWindow()) { 进程.Kill(); }
                    else if (!进程.WaitForExit(1500)) { 进程.Kill(); }
                }
                catch { }
                finally { 进程.Dispose(); }
            }
        }

        // ---------- 收尾与自删 ----------

        internal static void 收尾清理(产品安装配置 配置, string 当前程序, bool 从临时, bool 成功)
        {
            // Repeats registry, shortcut and folder removal with throwaway lists, so the outcomes
            // are not recorded in the result already written.
            try
            {
                // 流程落盘之后再删痕迹，避免读写残留本身
                清理注册表(配置, new List<检查项>());
                清理快捷方式(配置, new List<检查项>());
                if (Directory.Exists(配置.安装根))
                {
                    留档备份(配置, new List<检查项>());
                    删除目录确认(配置.安装根, 配置.产品标识);
                }
            }
            catch { }
            // 成功 is passed as 清理目录. When it is false, 安排删除自身 returns at once, so the temp copy and
            // its logs stay behind.
            if (从临时) { 安排删除自身(配置, 当前程序, 成功); }
        }

        /// <summary>
        /// Schedules temp-copy self-deletion regardless of outcome, and only when running from
        /// temp.
        /// </summary>
        internal static void 安排离开清理(产品安装配置 配置, string 当前程序, bool 从临时)
        {
            if (从临时) { 安排删除自身(配置, 当前程序, true); }
        }

        private static void 安排删除自身(产品安装配置 配置, string 当前程序, bool 清理目录)
        {
            // 登记终态显示期间关窗口不再启动自删，避免删程序文件却留登记
            try
            {
                if (!清理目录) { return; }
                // Registers the exe for reboot deletion as a backstop. It then launches a hidden
                // PowerShell through cmd that polls this PID every 500 ms up to 600 times (about 5
                // minutes), then retries up to 60 times, 500 ms apart, to remove the exe and the
                // temp folder, stopping once the folder is gone.
                int 进程 = Process.GetCurrentProcess().Id;
                string 临时 = 配置.临时目录;
                本机调用.MoveFileEx(当前程序, null, 本机调用.MOVEFILE_DELAY_UNTIL_REBOOT);
                // Single quotes are doubled so the paths stay valid inside PowerShell
                // single-quoted literals.
                string 程序文字 = 当前程序.Replace("'", "''");
                string 临时文字 = 临时.Replace("'", "''");
                string 命令 = "powershell -NoProfile -WindowStyle Hidden -NonInteractive -Command \"$p=" + 进程 + "; "
                    + "for($i=0;$i -lt 600;$i++){ if(-not (Get-Process -Id $p -ErrorAction SilentlyContinue)){ break }; Start-Sleep -Milliseconds 500 }; "
                    + "for($j=0;$j -lt 60;$j++){ Remove-Item -LiteralPath '" + 程序文字 + "' -Force -ErrorAction SilentlyContinue; Remove-Item -LiteralPath '" + 临时文字 + "' -Recurse -Force -ErrorAction SilentlyContinue; "
                    + "if(-not (Test-Path -LiteralPath '" + 临时文字 + "')){ break }; Start-Sleep -Milliseconds 500 }\"";
                后台命令(命令);
            }
            catch { }
        }

        private static void 后台命令(string 命令)
        {
            try
            {
                // Starts cmd /c hidden and does not wait. If the start fails, the time, command
                // and error are appended to a log in system temp.
                ProcessStartInfo 信息 = new ProcessStartInfo("cmd.exe", "/c " + 命令);
                信息.UseShellExecute = false;
                信息.CreateNoWindow = true;
                信息.WindowStyle = ProcessWindowStyle.Hidden;
                Process.Start(信息);
            }
            catch (Exception 异常)
            {
                try
                {
                    System.IO.File.AppendAllText(Path.Combine(Path.GetTempPath(), "安装核心-后台命令.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + 命令 + " | " + 异常.Message + Environment.NewLine, new UTF8Encoding(false));
                }
                catch { }
            }
        }

        // ---------- 日志与回执 ----------

        private static string 日志目录(产品安装配置 配置)
        {
            // Logs live in 临时目录, which is created on demand. A creation failure is ignored, and
            // later writes then fail inside their own catch blocks.
            string 目录 = 配置.临时目录;
            try { Directory.CreateDirectory(目录); }
            catch { }
            return 目录;
        }

        private static string 写回执(产品安装配置 配置, 安装结果 结果)
        {
            // Builds the JSON by hand: product, version, time, success, and a 检查 array of name,
            // result and note objects. All strings pass through Json. Returns the file path, or ""
            // on any failure.
            try
            {
                string 路径 = Path.Combine(日志目录(配置), "卸载自检.json");
                StringBuilder 组 = new StringBuilder();
                组.Append("{\"产品\":").Append(Json(配置.显示名称));
                组.Append(",\"版本\":").Append(Json(程序版本()));
                组.Append(",\"时间\":").Append(Json(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
                组.Append(",\"成功\":").Append(结果.成功 ? "true" : "false");
                组.Append(",\"检查\":[");
                for (int 索引 = 0; 索引 < 结果.检查.Count; 索引++)
                {
                    if (索引 > 0) { 组.Append(","); }
                    检查项 项 = 结果.检查[索引];
                    组.Append("{\"名称\":").Append(Json(项.名称));
                    组.Append(",\"结果\":").Append(Json(项.状态));
                    组.Append(",\"说明\":").Append(Json(项.说明)).Append("}");
                }
                组.Append("]}");
                System.IO.File.WriteAllText(路径, 组.ToString(), new UTF8Encoding(false));
                return 路径;
            }
            catch { return ""; }
        }

        private static string Json(string 文本)
        {
            if (文本 == null) { return "\"\""; }
            StringBuilder 组 = new StringBuilder("\"");
            foreach (char 字符 in 文本)
            {
                switch (字符)
                {
                    case '"': 组.Append("\\\""); break;
                    case '\\': 组.Append("\\\\"); break;
                    case '\r': 组.Append("\\r"); break;
                    case '\n': 组.Append("\\n"); break;
                    case '\t': 组.Append("\\t"); break;
                    default:
                        if (字符 < ' ') { 组.Append("\\u").Append(((int)字符).ToString("x4")); }
                        else { 组.Append(字符); }
                        break;
                }
            }
            组.Append('"');
            return 组.ToString();
        }

        // ---------- 辅助 ----------

        private static 检查项 项(string 名称, bool 已清理, string 说明)
        {
            // Maps the boolean to one of the two status words that 写明细 and the receipt count on.
            return new 检查项 { 名称 = 名称, 状态 = 已清理 ? "已清理" : "残留", 说明 = 说明 };
        }

        private static void 删除文件(string 路径)
        {
            try { if (System.IO.File.Exists(路径)) { System.IO.File.Delete(路径); } }
            catch { }
        }

        /// <summary>
        /// Native view: 64-bit on a 64-bit OS, otherwise 32-bit.
        /// </summary>
        private static RegistryKey 打开HKLM() { return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32); }

        private static bool 卸载键存在(产品安装配置 配置, RegistryView 视图)
        {
            // Checks HKLM first, then HKCU, both within the single given view.
            if (键存在(RegistryHive.LocalMachine, 视图, 配置.卸载键路径)) { return true; }
            return 键存在(RegistryHive.CurrentUser, 视图, 配置.卸载键路径);
        }

        private static bool 卸载键存在任一(产品安装配置 配置)
        {
            return 卸载键存在(配置, RegistryView.Registry64) || 卸载键存在(配置, RegistryView.Registry32);
        }

        private static void 删除卸载键(产品安装配置 配置)
        {
            foreach (RegistryHive 根 in new RegistryHive[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                foreach (RegistryView 视图 in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 })
                {
                    删除键树(根, 视图, 配置.卸载键路径);
                }
            }
        }

        private static string 程序版本()
        {
            try
            {
                Version 版本 = Assembly.GetExecutingAssembly().GetName().Version;
                return 版本 != null ? 版本.ToString() : "1.0.0.0";
            }
            catch { return "1.0.0.0"; }
        }

        internal static long 目录字节(string 目录)
        {
            // Recursive sum. Unreadable files or folders add 0 instead of failing, so the result
            // can undercount.
            long 总 = 0;
            try
            {
                foreach (string 文件 in Directory.GetFiles(目录))
                {
                    try { 总 += new System.IO.FileInfo(文件).Length; }
                    catch { }
                }
                foreach (string 子目录 in Directory.GetDirectories(目录))
                {
                    总 += 目录字节(子目录);
                }
            }
            catch { }
            return 总;
        }

        private static string 简短原因(Exception 异常)
        {
            // Known cases get fixed text. Otherwise it keeps the first line of the message (or the
            // type name when the message is empty), cut to 90 characters. A message that begins
            // with a line break keeps its full text, because the test is 0 < 换行.
            if (异常 is UnauthorizedAccessException) { return "无法写入安装目录（权限不足）"; }
            if (异常 is System.IO.IOException && 异常.Message.Contains("空间")) { return "系统盘可用空间不足"; }
            string 文字 = 异常.Message;
            if (string.IsNullOrEmpty(文字)) { 文字 = 异常.GetType().Name; }
            int 换行 = 文字.IndexOfAny(new char[] { '\r', '\n' });
            if (0 < 换行) { 文字 = 文字.Substring(0, 换行); }
            return 文字.Length <= 90 ? 文字 : 文字.Substring(0, 90);
        }

        internal static string 用户原因(string 错误)
        {
            // Chooses among three messages by substring: "空间" first, then "权限" or "拒绝", else the
            // generic text.
            if (!string.IsNullOrEmpty(错误))
            {
                if (错误.Contains("空间")) { return "系统盘可用空间不足"; }
                if (错误.Contains("权限") || 错误.Contains("拒绝")) { return "权限不足，请用管理员账户重试"; }
            }
            return "未能完成，详细原因已记录日志";
        }

        private static void 输出(string 文本)
        {
            try
            {
                // Writes and flushes immediately. Errors, such as when no console is attached, are
                // ignored.
                Console.Out.WriteLine(文本);
                Console.Out.Flush();
            }
            catch { }
        }

        private static void 写明细(产品安装配置 配置, string 类别, 安装结果 结果)
        {
            try
            {
                // Overwrites <类别>明细.log in the log folder. The file holds the time, product,
                // result, one line per check, the number of 残留 entries, and the log folder on
                // failure.
                int 残留数 = 0;
                StringBuilder 组 = new StringBuilder();
                组.AppendLine("时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                组.AppendLine("产品：" + 配置.显示名称 + "（" + 配置.产品标识 + "）");
                组.AppendLine("结果：" + (结果.成功 ? "成功" : "失败：" + 结果.错误));
                foreach (检查项 项 in 结果.检查)
                {
                    组.AppendLine(项.名称 + " | " + 项.状态 + " | " + 项.说明);
                    if (项.状态 == "残留") { 残留数++; }
                }
                组.AppendLine("残留项：" + 残留数);
                if (!结果.成功) { 组.AppendLine("日志目录：" + 配置.临时目录); }
                System.IO.File.WriteAllText(Path.Combine(日志目录(配置), 类别 + "明细.log"), 组.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }

        private static bool 命中(string[] 参数, string[] 目标)
        {
            // Case-insensitive. Targets ending in "=" match as prefixes, so "--port=" matches
            // "--PORT=8080"; all others must be equal. A null target list never matches.
            if (目标 == null) { return false; }
            foreach (string 项 in 参数)
            {
                foreach (string 词 in 目标)
                {
                    if (词.EndsWith("=", StringComparison.Ordinal))
                    {
                        if (项.StartsWith(词, StringComparison.OrdinalIgnoreCase)) { return true; }
                    }
                    else if (string.Equals(项, 词, StringComparison.OrdinalIgnoreCase)) { return true; }
                }
            }
            return false;
        }

        internal static bool 同路径(string 左, string 右)
        {
            // Compares full paths case-insensitively and ignores a trailing backslash. A path that
            // cannot be resolved counts as different.
            try { return string.Equals(Path.GetFullPath(左).TrimEnd('\\'), Path.GetFullPath(右).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        private static bool 在目录内(string 路径, string 目录)
        {
            try
            {
                // The trailing backslash stops "C:\App" from appearing to contain "C:\App2\x". The
                // folder itself does not count as inside itself.
                string 基 = Path.GetFullPath(目录).TrimEnd('\\') + "\\";
                return Path.GetFullPath(路径).StartsWith(基, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // ---------- 界面协作 ----------

        private static void 报告状态(Action<string, int> 报告, string 文本, int 进度)
        {
            // A null callback, as in silent runs, makes progress reporting a no-op.
            if (报告 != null) { 报告(文本, 进度); }
        }

        private static int 以管理员重启(string[] 参数)
        {
            try
            {
                // Wraps each argument in quotes and appends --已提权, then starts through the shell
                // with the runas verb, which raises the UAC prompt.
                StringBuilder 组 = new StringBuilder();
                foreach (string 项 in 参数)
                {
                    if (组.Length > 0) { 组.Append(' '); }
                    组.Append('"').Append(项).Append('"');
                }
                组.Append(" --已提权");
                ProcessStartInfo 信息 = new ProcessStartInfo(当前程序路径(), 组.ToString());
                信息.UseShellExecute = true;
                信息.Verb = "runas";
                信息.WorkingDirectory = Path.GetDirectoryName(当前程序路径());
                using (Process 进程 = Process.Start(信息))
                {
                    // 静默时等提权副本结束，带回它的安装结果
                    if (进程 == null || Array.IndexOf(参数, "--silent") < 0) { return 0; }
                    进程.WaitForExit();
                    return 进程.ExitCode;
                }
            }
            catch { return 继续启动; }
        }

        private static int 显示初始化窗口(产品安装配置 配置, string 预置错误, Mutex 互斥)
        {
            // Shows a modal dialog that receives the mutex, if one is given. The exit code is
            // always 0, whatever happens in the window.
            using (初始化窗口 窗口 = new 初始化窗口(配置, 预置错误, 互斥))
            {
                窗口.ShowDialog();
            }
            return 0;
        }

        private static int 显示卸载窗口(产品安装配置 配置, string 当前程序, bool 从临时, string 预置错误, Mutex 互斥)
        {
            // Same contract as the init window, plus the program path and whether it is running
            // from the temp copy.
            using (卸载窗口 窗口 = new 卸载窗口(配置, 当前程序, 从临时, 预置错误, 互斥))
            {
                窗口.ShowDialog();
            }
            return 0;
        }
    }
}

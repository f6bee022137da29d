/*
 * Tests the installer end to end through the built executable. A silent first run copies the
 * executable into the sandbox's Program Files folder and writes an Uninstall registry entry, and
 * the installed copy then starts on its own. A silent --uninstall removes the entry and the
 * install folder, keeps the documents folder, and writes a JSON receipt of its cleanup checks. A
 * second test takes the single-instance lock and checks that another thread is refused with the
 * fixed refusal text. The registry key is deleted in a finally block, so a failed run does not
 * leave it behind for later runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using ShellCore;
using Xunit;

namespace FennoVel.Tests
{
    /// <summary>First run and --uninstall, silent, as root with their own folders and registry store.</summary>
    public sealed class InstallerTests
    {
        /// <summary>
        /// Subkey under the machine-wide Uninstall list. The installer writes it, OpenRegistration
        /// reads it and the cleanup deletes it.
        /// </summary>
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ElvonorGroup";

        /// <summary>
        /// Opens the entry read-only from the 64-bit view and returns null when it is absent, which
        /// the uninstall check relies on. Only the base key is disposed here; the caller owns the
        /// returned subkey.
        /// </summary>
        private static RegistryKey OpenRegistration()
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                return root.OpenSubKey(UninstallKey);
            }
        }

        [Fact]
        public void SilentInstallRegistersThenSilentUninstallRemovesAllButTheDocuments()
        {
            using (Dirs dirs = new Dirs())
            {
                // Built from the sandbox's ProgramFiles path, so the byte comparison below proves
                // the run placed its own copy there.
                string installed = Path.Combine(dirs.ProgramFiles, "械数集团", "FennoVel.exe");
                string documents = Path.Combine(dirs.Home, "械数集团");
                try
                {
                    // Here the run stops at the shortcut step: WScript.Shell has no COM to answer on Mono.
                    Assert.Equal(Installer.ExitOther, Shell.Run(dirs, "--silent"));
                    Assert.Equal(File.ReadAllBytes(Shell.Exe), File.ReadAllBytes(installed));
                    using (RegistryKey key = OpenRegistration())
                    {
                        Assert.Equal("械数集团", key.GetValue("DisplayName"));
                        Assert.Equal("1.0.4.3", key.GetValue("DisplayVersion"));
                        Assert.Equal("上海械数数据（集团）有限公司", key.GetValue("Publisher"));
                        Assert.Equal(Path.GetDirectoryName(installed), key.GetValue("InstallLocation"));
                        // The path is quoted so a folder with spaces still parses as one argument.
                        // This exact string is what the uninstall step below runs.
                        Assert.Equal("\"" + installed + "\" --uninstall", key.GetValue("UninstallString"));
                    }
                    string log = Path.Combine(dirs.Temp, "安装核心-ElvonorGroup", "明细.log");
                    // The log sits in a per-product subfolder of the sandbox temp folder. Finding
                    // the shortcut-failure text proves the run reached that step and recorded why
                    // it stopped.
                    Assert.Contains("快捷方式创建失败", File.ReadAllText(log));

                    // The installed copy stands alone: a plain start opens the window on the embedded site.
                    using (Process window = Shell.Start(installed, "", dirs))
                    {
                        string sites = Path.Combine(dirs.Home, ".local", "share", "FennoVel", "site");
                        // Polls until exactly one embedded-* folder exists, meaning the copy
                        // unpacked its embedded site once. The window must still be running before
                        // it is killed.
                        Assert.True(Shell.Until(() => Directory.Exists(sites) && Directory.GetDirectories(sites, "embedded-*").Length == 1), "the installed copy showed no site");
                        Assert.False(window.HasExited);
                        // Kill and WaitForExit free the installed file, so the uninstall can
                        // delete its folder.
                        window.Kill();
                        window.WaitForExit();
                    }

                    // As the registration's UninstallString: the installed copy hands over to its copy in the temp folder.
                    Directory.CreateDirectory(documents);
                    // The documents folder is created beforehand, so the check at the end shows
                    // that an existing folder was kept, not that it was never made.
                    Assert.Equal(Installer.ExitOk, Shell.Run(dirs, "--uninstall --silent", installed));
                    string receiptFile = Path.Combine(dirs.Temp, "安装核心-ElvonorGroup", "卸载自检.json");
                    // The exit code returns once the handover happens, before the cleanup ends.
                    // The receipt file is the completion signal, waited for up to 120000 ms.
                    Assert.True(Shell.Until(() => File.Exists(receiptFile), 120000), "the uninstall wrote no receipt");
                    Assert.Null(OpenRegistration());
                    Assert.False(Directory.Exists(Path.GetDirectoryName(installed)));
                    Assert.True(Directory.Exists(documents));

                    string receipt = File.ReadAllText(receiptFile);
                    // JavaScriptSerializer yields dictionaries for objects and object arrays for
                    // arrays, hence the cast through IEnumerable when reading the checks.
                    Dictionary<string, object> checks = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(receipt);
                    Assert.Equal(true, checks["成功"]);
                    // Maps each check's name to its result. ToDictionary throws on a repeated
                    // name, so a duplicated check also fails the test.
                    Dictionary<string, string> items = ((System.Collections.IEnumerable)checks["检查"]).Cast<Dictionary<string, object>>()
                        .ToDictionary(item => (string)item["名称"], item => (string)item["结果"]);
                    Assert.Equal("已清理", items["卸载项"]);
                    Assert.Equal("已清理", items["安装目录"]);
                    Assert.Equal("已清理", items["应用数据"]);
                    Assert.Equal("保留", items["用户数据"]);
                }
                finally
                {
                    using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    {
                        // Passing false means no exception when the uninstall has already removed
                        // the key.
                        root.DeleteSubKeyTree(UninstallKey, false);
                    }
                }
            }
        }

        [Fact]
        public void ASecondHolderIsRefusedWhileTheLockIsHeld()
        {
            Mutex held;
            string reason;
            Assert.True(共用安装.安装核心.尝试独占(安装配置.当前, out held, out reason));
            try
            {
                bool second = true;
                string refusal = null;
                // A Mutex can be taken again by the thread that already owns it, so the refusal
                // only shows from a different thread.
                Thread other = new Thread(delegate ()
                {
                    Mutex ignored;
                    second = 共用安装.安装核心.尝试独占(安装配置.当前, out ignored, out refusal);
                });
                other.Start();
                // Join completes before second and refusal are read, so the thread's writes are
                // visible here.
                other.Join();
                Assert.False(second);
                Assert.Equal(共用安装.安装核心.占用文案, refusal);
            }
            finally
            {
                // Released in finally, so a failing assertion cannot leave the lock held for other
                // tests.
                共用安装.安装核心.结束独占(held);
            }
        }
    }
}

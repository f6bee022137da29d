/*
 * Runs the executable with command-line options in fresh sandbox folders and checks exit codes and
 * entries in the log database. It then loads the SQLite runtime in the test process itself to
 * write and query one log row.
 */
using System.IO;
using ShellCore;
using Xunit;

namespace FennoVel.Tests
{
    /// <summary>FennoVel.exe's start: options, exit codes and the SQLite runtime behind the log.</summary>
    public sealed class ProgramTests
    {
        [Fact]
        public void HelpAndArgumentErrorsEndWithTheirExitCodes()
        {
            using (Dirs dirs = new Dirs())
            {
                // The sandbox path is quoted for spaces. Plain --help needs no sandbox and exits
                // OK.
                string sandbox = " --sandbox=\"" + dirs.Sandbox + "\"";
                Assert.Equal(Installer.ExitOk, Shell.Run(dirs, "--help --silent"));
                // An unknown option turns even a --help run into an argument error and is logged
                // under 系统.
                Assert.Equal(Installer.ExitArgument, Shell.Run(dirs, "--help --bogus --silent" + sandbox));
                // --update and --api together are refused as an argument error.
                Assert.Equal(Installer.ExitArgument, Shell.Run(dirs, "--update --api --silent" + sandbox));
                Assert.Contains(Shell.Logged(dirs.LogDb, "系统"), message => message.StartsWith("未知参数：--bogus"));
            }
        }

        [Fact]
        public void UpdateWithNoServerFallsBackAndLogsTheCause()
        {
            using (Dirs dirs = new Dirs())
            {
                dirs.PointAt(Shell.NoServer());
                string update = "--update --silent --sandbox=\"" + dirs.Sandbox + "\"";
                // Nothing cached yet: the embedded site takes over and the run counts as done.
                Assert.Equal(Installer.ExitOk, Shell.Run(dirs, update));
                // With no server and no cache, exactly one embedded-* site folder is unpacked.
                Assert.True(Directory.GetDirectories(Path.Combine(dirs.AppHome, "site"), "embedded-*").Length == 1);
                // With a cached site the unreachable server is a failure.
                Assert.Equal(Installer.ExitOther, Shell.Run(dirs, update));
                Assert.Contains(Shell.Logged(dirs.LogDb, "发布包"), message => message.Contains("无法获取更新清单"));
            }
        }

        [Fact]
        public void SqliteRuntimeLoadsTheEmbeddedLibraryForTheLog()
        {
            InProcess.Ensure();
            Assert.True(SqliteRuntime.Ready);
            // The native SQLite library is extracted into the loader folder derived from the
            // sandbox.
            Assert.True(File.Exists(Path.Combine(Program.NativeLoaderDir(InProcess.Dirs.Sandbox), "e_sqlite3.dll")));
            Program.LogCategory("系统", "INFO", "运行时自检标记");
            int total;
            // Asks for page 1, size 10, any level, category 系统, with the marker as keyword. Total
            // is 1 because the marker is written only once.
            Store.QueryLogs(1, 10, null, "系统", "运行时自检标记", out total);
            Assert.Equal(1, total);
        }
    }
}

/*
 * Unpacks a SQLite native library embedded as a resource into a directory supplied by Program,
 * loads it, and only then initializes the SQLitePCL provider. EnsureReady runs this sequence at
 * most once, and Ready reports whether every step succeeded.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ShellCore
{
    // 把 e_sqlite3.dll 内嵌进本程序，运行时释放并 LoadLibrary 后再触发 Microsoft.Data.Sqlite。
    // 只有 SQLite 本体真的可用时才报 Ready=true。
    internal static class SqliteRuntime
    {
        private const string NativeResource = "ShellCore.e_sqlite3.dll";
        private const string NativeFileName = "e_sqlite3.dll";
        /// <summary>
        /// Set before any work, so a failed attempt is never retried and later calls keep the first
        /// outcome.
        /// </summary>
        private static bool attempted;
        private static bool ready;

        internal static bool Ready { get { return ready; } }

        internal static void EnsureReady()
        {
            if (attempted) return;
            attempted = true;
            try
            {
                string temp = ExtractNative();
                Program.SetDllDirectory(temp);
                IntPtr h = Program.LoadLibrary(System.IO.Path.Combine(temp, NativeFileName));
                if (h == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "无法加载内嵌的 " + NativeFileName + "（" + temp + "）");
                // 本体加载后才初始化原生提供程序
                InitProvider();
                ready = true;
            }
            catch
            {
                ready = false;
            }
        }

        // 显式触发 Microsoft.Data.Sqlite 的原生提供程序初始化（绑定到内嵌的 e_sqlite3）
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void InitProvider()
        {
            // Because this call sits in its own non-inlined method, SQLitePCL is resolved only
            // when InitProvider runs, which is after the native library is loaded and inside
            // EnsureReady's try.
            SQLitePCL.Batteries_V2.Init();
        }

        private static string ExtractNative()
        {
            Exception last = null;
            foreach (string root in Program.NativeLoaderRoots())
            {
                if (string.IsNullOrEmpty(root)) continue;
                string dir = Program.NativeLoaderDir(root);
                try
                {
                    Program.ExtractNative(NativeResource, dir, NativeFileName);
                    return dir;
                }
                catch (Exception e)
                {
                    last = e;
                }
            }
            // Reached when every non-empty root failed or none was given. The inner exception is
            // the last failure, or null if nothing was tried.
            throw new InvalidOperationException("无法在 %LOCALAPPDATA% 或 %TEMP% 下释放 " + NativeFileName + "。", last);
        }
    }
}

using System;
using System.Runtime.InteropServices;

namespace 共用安装
{
    /// <summary>安装核心与窗口用到的 Win32 入口。</summary>
    internal static class 本机调用
    {
        internal const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool MoveFileEx(string 原路径, string 新路径, int 标志);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CredEnumerate(string 筛选, int 标志, out int 数量, out IntPtr 凭据);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CredDelete(string 目标名, int 类型, int 标志);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern void CredFree(IntPtr 缓冲);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool ReleaseCapture();

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr SendMessage(IntPtr 窗口, int 消息, IntPtr 参数1, IntPtr 参数2);

        /// <summary>CREDENTIALW。</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct 凭据信息
        {
            internal int 标志;
            internal int 类型;
            internal string 目标名;
            internal string 注释;
            internal System.Runtime.InteropServices.ComTypes.FILETIME 最后写入;
            internal int 凭据长度;
            internal IntPtr 凭据数据;
            internal int 保存方式;
            internal int 属性数;
            internal IntPtr 属性;
            internal string 目标别名;
            internal string 用户名;
        }
    }
}

using System;
using System.Drawing;
using System.IO;

namespace ShellCore
{
    internal enum SiteMode
    {
        Embedded,
        Remote
    }

    // 产品设置：数据目录、对页面开放的桥接方法、外链白名单、站点来源与托盘图标。
    internal static class ShellConfig
    {
        // 站点取自更新服务器，本地缓存与内置站点兜底
        internal static readonly SiteMode SourceMode = SiteMode.Remote;

        // 本产品域名（默认更新服务器所在域）及其子域可经 openExternal 打开
        private const string ProductDomain = "elvonor.example";

        private static readonly string[] BridgeMethods = { "pickFile", "saveFile", "toast", "openExternal", "getInfo", "setTitle" };

        internal static string HomeRoot()
        {
            return string.IsNullOrEmpty(Program.Sandbox)
                ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                : Program.Sandbox;
        }

        internal static string AppHome()
        {
            return Path.Combine(HomeRoot(), "FennoVel");
        }

        // 我的文档\械数集团：卸载时保留的用户数据
        internal static string DocumentsRoot()
        {
            return 安装配置.当前.保留数据[0].路径;
        }

        internal static string DocumentsDownloadDir()
        {
            return Path.Combine(DocumentsRoot(), "下载");
        }

        internal static bool IsBridgeMethodAllowed(string method)
        {
            return Array.IndexOf(BridgeMethods, method) >= 0;
        }

        internal static bool IsExternalHostAllowed(string host)
        {
            return string.Equals(host, ProductDomain, StringComparison.OrdinalIgnoreCase)
                || (host ?? string.Empty).EndsWith("." + ProductDomain, StringComparison.OrdinalIgnoreCase);
        }

        internal static Icon TrayIcon()
        {
            using (Stream stream = typeof(ShellConfig).Assembly.GetManifestResourceStream("app.ico"))
            {
                return stream == null ? SystemIcons.Application : new Icon(stream);
            }
        }
    }
}

using System;
using System.Drawing;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ShellCore
{
    // 主窗口：WebView2 显示站点，页面调用经 ShellBridge 应答，关窗收进托盘。
    internal sealed class MainForm : Form
    {
        // 站点目录映射到的虚拟主机名
        private const string SiteHost = "app.fennovel.example";

        private readonly CommandLine line;
        private readonly TrayHost tray;
        private readonly WebView2 view;
        private ShellBridge bridge;

        internal MainForm(CommandLine line)
        {
            this.line = line;
            Text = "械数集团";
            Icon = ShellConfig.TrayIcon();
            ClientSize = new Size(1280, 800);
            StartPosition = FormStartPosition.CenterScreen;
            view = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(view);
            tray = new TrayHost(this);
        }

        internal string ServiceState
        {
            get { return ContentService.Instance.State; }
        }

        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (line.Settings)
            {
                tray.ShowSettingsOffscreen();
            }
            if (AutoUpdate())
            {
                ContentService.Instance.Start();
                ClientUpdater.CheckAsync(this, true);
            }
            try
            {
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
                    SiteUpdater.ResolveWebView2Folder(), SiteUpdater.UserDataDir());
                await view.EnsureCoreWebView2Async(environment);
                bridge = new ShellBridge(this, delegate(Action action) { Invoke(action); });
                bridge.Attach(view.CoreWebView2);
                await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(ShellBridge.PlatformScript());
                await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(ShellBridge.ShimScript());
                await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(ShellBridge.LocalApiScript());
                view.CoreWebView2.WebMessageReceived += delegate(object sender, CoreWebView2WebMessageReceivedEventArgs args)
                {
                    bridge.Handle(args.TryGetWebMessageAsString());
                };

                // 只用本地站点，不联网；更新由内容同步服务完成，下次启动生效
                SiteUpdater.Result result = await Task.Run(delegate
                {
                    return new SiteUpdater(SiteUpdater.ResolveServer(null), null, null).PrepareLocal();
                });
                if (result.SiteDir != null)
                {
                    view.CoreWebView2.SetVirtualHostNameToFolderMapping(SiteHost, result.SiteDir, CoreWebView2HostResourceAccessKind.Allow);
                    view.CoreWebView2.Navigate("https://" + SiteHost + "/index.html");
                }
                else
                {
                    view.CoreWebView2.NavigateToString("<!DOCTYPE html><meta charset=\"utf-8\"><title>械数集团</title><p>"
                        + WebUtility.HtmlEncode(result.Message) + "</p>");
                }
            }
            catch (Exception ex)
            {
                Program.LogCategory("界面", "ERROR", "WebView2 初始化失败：" + ex.Message);
                Controls.Remove(view);
                Controls.Add(new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Text = "无法显示站点：" + ex.Message });
            }
        }

        private static bool AutoUpdate()
        {
            if (!Store.Ready)
            {
                return false;
            }
            foreach (System.Collections.Generic.Dictionary<string, object> item in Store.GetSettings(new string[] { "自动检查更新" }))
            {
                return string.Equals(Convert.ToString(item["value"]), "true", StringComparison.Ordinal);
            }
            return false;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // 用户关窗只收进托盘；托盘“退出”才真正结束
            if (!tray.ExitRequested && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                tray.HideToTray();
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            tray.Dispose();
            ContentService.Instance.Stop();
            LocalApi.Stop();
            base.OnFormClosed(e);
        }
    }
}

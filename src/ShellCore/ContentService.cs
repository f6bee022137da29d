using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace ShellCore
{
    // 内容同步服务：后台线程先探测网关，网关正常则按签名清单同步站点（验签 → 下载 → 激活），
    // 之后按固定间隔重复；新站点在下次启动窗口时生效。
    internal sealed class ContentService
    {
        private const int IntervalMs = 30 * 60 * 1000;
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

        internal static readonly ContentService Instance = new ContentService();

        private readonly object sync = new object();
        private ManualResetEvent stopSignal;
        private string state = "stopped";
        private string server = string.Empty;
        private DateTime? startedAt;
        private DateTime? lastSyncAt;
        private string lastMessage = string.Empty;
        private bool lastFailed;
        private bool? gatewayUp;

        private ContentService()
        {
        }

        internal string State
        {
            get { return state; }
        }

        internal bool Start()
        {
            lock (sync)
            {
                if (stopSignal != null)
                {
                    return false;
                }
                server = SiteUpdater.ResolveServer(null);
                stopSignal = new ManualResetEvent(false);
                startedAt = DateTime.Now;
                state = "running";
                Thread worker = new Thread(Run) { IsBackground = true, Name = "内容同步服务" };
                worker.Start(stopSignal);
            }
            Program.LogCategory("服务", "INFO", "内容同步服务已启动：源=" + server);
            return true;
        }

        // 只发停止信号，不等待间隔结束；进行中的一轮同步结束后线程退出
        internal bool Stop()
        {
            lock (sync)
            {
                if (stopSignal == null)
                {
                    return false;
                }
                stopSignal.Set();
                stopSignal = null;
                state = "stopped";
            }
            Program.LogCategory("服务", "INFO", "内容同步服务已停止");
            return true;
        }

        internal bool Restart()
        {
            Stop();
            Start();
            return state != "stopped";
        }

        internal Dictionary<string, object> Status()
        {
            string active = SiteUpdater.ActiveVersion() ?? string.Empty;
            lock (sync)
            {
                return new Dictionary<string, object>
                {
                    { "name", "内容同步服务" },
                    { "state", state },
                    { "server", server },
                    { "startedAt", Format(startedAt) },
                    { "lastSyncAt", Format(lastSyncAt) },
                    { "lastMessage", lastMessage },
                    { "lastFailed", lastFailed },
                    { "gatewayUp", gatewayUp },
                    { "activeVersion", active }
                };
            }
        }

        private void Run(object signal)
        {
            ManualResetEvent stopped = (ManualResetEvent)signal;
            // 同一个 SiteUpdater 跨轮次保留连续失败计数，恢复成功时写汇总日志
            SiteUpdater updater = new SiteUpdater(server,
                delegate(string text) { Program.LogCategory("发布包", "INFO", "[同步] " + text); },
                delegate(int value) { });
            do
            {
                SetState(stopped, "syncing");
                Sync(updater);
                SetState(stopped, "running");
            }
            while (!stopped.WaitOne(IntervalMs));
        }

        private void Sync(SiteUpdater updater)
        {
            bool up = updater.ProbeGateway();
            string message;
            bool failed;
            if (!up)
            {
                message = "网关不可用：" + server;
                failed = true;
                updater.NoteReleaseFailure(message);
            }
            else
            {
                SiteUpdater.Result result = updater.Prepare();
                message = result.Message;
                failed = result.Failed;
            }
            lock (sync)
            {
                gatewayUp = up;
                lastSyncAt = DateTime.Now;
                lastMessage = message;
                lastFailed = failed;
            }
            Program.LogCategory("发布包", failed ? "ERROR" : "INFO", "[同步] 结果：" + message);
        }

        private void SetState(ManualResetEvent owner, string value)
        {
            lock (sync)
            {
                // 已停止（或已换成新一轮启动）的线程不再改状态
                if (stopSignal == owner)
                {
                    state = value;
                }
            }
        }

        private static string Format(DateTime? value)
        {
            return value.HasValue ? value.Value.ToString(TimeFormat, CultureInfo.InvariantCulture) : string.Empty;
        }
    }
}

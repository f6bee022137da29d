// Stand-in for the WebView2 runtime (a renderer that cannot run here; the real package's loader is a
// Windows DLL). It holds only the members that MainForm and ShellBridge call, with the real package's
// signatures, and renders nothing: the control paints the address it shows. Outside the real API,
// CoreWebView2.ExecutedScripts records each script the host runs and PostPageMessage plays the page's
// chrome.webview.postMessage, so tests can drive the bridge.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment()
        {
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;

        internal CoreWebView2WebMessageReceivedEventArgs(string message)
        {
            this.message = message;
        }

        public string TryGetWebMessageAsString()
        {
            return message;
        }
    }

    public class CoreWebView2
    {
        private readonly Control view;
        private readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> documentScripts = new List<string>();

        internal CoreWebView2(Control view)
        {
            this.view = view;
            ExecutedScripts = new List<string>();
        }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public string Source { get; private set; }

        internal string Shown { get; private set; }

        /// <summary>Stand-in only: every script passed to ExecuteScriptAsync, oldest first.</summary>
        public List<string> ExecutedScripts { get; private set; }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            documentScripts.Add(javaScript);
            return Task.FromResult(documentScripts.Count.ToString());
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            lock (ExecutedScripts) ExecutedScripts.Add(javaScript);
            return Task.FromResult("null");
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            hosts[hostName] = folderPath;
        }

        public void Navigate(string uri)
        {
            Uri address = new Uri(uri);
            string folder;
            string shown = uri;
            if (hosts.TryGetValue(address.Host, out folder))
            {
                shown = Path.Combine(folder, Uri.UnescapeDataString(address.AbsolutePath).TrimStart('/'));
                if (!File.Exists(shown)) throw new FileNotFoundException("映射目录中没有该文件", shown);
            }
            Show(uri, shown);
        }

        public void NavigateToString(string htmlContent)
        {
            Show("about:blank", htmlContent);
        }

        /// <summary>Stand-in only: raises WebMessageReceived as the page's chrome.webview.postMessage would.</summary>
        public void PostPageMessage(string message)
        {
            EventHandler<CoreWebView2WebMessageReceivedEventArgs> handler = WebMessageReceived;
            if (handler != null) handler(this, new CoreWebView2WebMessageReceivedEventArgs(message));
        }

        private void Show(string source, string shown)
        {
            Source = source;
            Shown = shown;
            view.Invalidate();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (CoreWebView2 == null || CoreWebView2.Source == null) return;
            TextRenderer.DrawText(e.Graphics, CoreWebView2.Source + Environment.NewLine + CoreWebView2.Shown,
                Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
        }
    }
}

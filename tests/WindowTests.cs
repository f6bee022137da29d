/*
 * Drives the main window end to end: each test builds a fresh MainForm on the UI thread (xUnit
 * makes one class instance per test), waits for the page to load, and closes the window
 * afterwards. Bridge tests post call messages the way the page does and check the resolve script
 * the shell wrote back, pulling the error code out of failed answers. Window state is only read or
 * changed inside Ui.Do on the form's thread. The settings test also starts the local API and reads
 * the stored value back over HTTP.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using ShellCore;
using Xunit;

namespace FennoVel.Tests
{
    /// <summary>The main window as Program.Main creates it, with the page played through the WebView2 stand-in.</summary>
    public sealed class WindowTests : IDisposable
    {
        private readonly MainForm form;
        private readonly CoreWebView2 page;

        public WindowTests()
        {
            // Must run before the form is built, because InProcess.Dirs supplies the sandbox path
            // passed on the command line.
            InProcess.Ensure();
            form = Ui.Open(() => new MainForm(CommandLine.Parse(new[] { "--sandbox=" + InProcess.Dirs.Sandbox })));
            WebView2 view = form.Controls.OfType<WebView2>().Single();
            // Both the core and its Source must be set before the tests can post messages or check
            // the loaded page.
            Assert.True(Shell.Until(() => view.CoreWebView2 != null && view.CoreWebView2.Source != null), "the site was not shown");
            page = view.CoreWebView2;
        }

        public void Dispose()
        {
            Ui.Close(form);
        }

        /// <summary>Posts a call as the page's shim does and returns the script the bridge answered with, or null.</summary>
        private string Call(string id, string method, string parameters)
        {
            // Only scripts added after this count are treated as the answer, so earlier answers
            // are never returned for a new call.
            int before = page.ExecutedScripts.Count;
            // The params go in as a JSON string, not an object, so they end up serialized twice
            // inside the message.
            string message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(
                new Dictionary<string, object> { { "type", "call" }, { "id", id }, { "method", method }, { "params", parameters } });
            page.PostPageMessage(message);
            // The new script has to be there once PostPageMessage returns; a later answer is
            // missed and the call returns null. The count and last entry are read under one lock.
            lock (page.ExecutedScripts)
            {
                return page.ExecutedScripts.Count > before ? page.ExecutedScripts.Last() : null;
            }
        }

        private string Code(string script)
        {
            // Only failed answers carry a code. For `__shellResolve("9",false,{"code":"FAILED"})`
            // this returns FAILED; a script with no code key throws.
            Assert.Contains(",false,", script);
            return script.Split(new[] { "\"code\":\"" }, StringSplitOptions.None)[1].Split('"')[0];
        }

        [Fact]
        public void ShowsTheEmbeddedSiteExtractedIntoTheSandbox()
        {
            Assert.EndsWith("/index.html", page.Source);
            // Single also checks that exactly one embedded site folder was extracted.
            string[] sites = Directory.GetDirectories(Path.Combine(InProcess.Dirs.AppHome, "site"), "embedded-*");
            Assert.True(File.Exists(Path.Combine(sites.Single(), "index.html")));
        }

        [Fact]
        public void GetInfoAnswersWithTheShellVersion()
        {
            string script = Call("7", "getInfo", "{}");
            Assert.StartsWith("window.NativeShell&&window.NativeShell.__shellResolve(\"7\",true,", script);
            Assert.Contains("\"appVersion\":\"1.0.4.3\"", script);
            Assert.Contains("\"appId\":\"com.elvonor\"", script);
        }

        [Fact]
        public void SetTitleRenamesTheWindow()
        {
            Assert.Contains(",true,", Call("8", "setTitle", "{\"title\":\"报表\"}"));
            string title = null;
            Ui.Do(form, delegate { title = form.Text; });
            Assert.Equal("报表", title);
        }

        [Fact]
        public void BadArgumentsFailAndMessagesWithoutIdGetNoAnswer()
        {
            // A toast with no text fails, and so does the data URL because "@@@" is not valid
            // base64.
            Assert.Equal("FAILED", Code(Call("9", "toast", "{}")));
            Assert.Equal("FAILED", Code(Call("10", "saveFile", "{\"name\":\"a.txt\",\"dataUrl\":\"data:text/plain;base64,@@@\"}")));
            // With a null id no script is written, so Call returns null.
            Assert.Null(Call(null, "getInfo", "{}"));
        }

        [Fact]
        public void ToastClosesAfterTwoSecondsAndItsTimerStops()
        {
            Assert.Contains(",true,", Call("15", "toast", "{\"text\":\"已保存\"}"));
            ToastForm toast = null;
            Ui.Do(form, delegate { toast = Application.OpenForms.OfType<ToastForm>().Single(); });
            // The timer is a private field, so it is read by reflection to check that it is
            // stopped once the notice has closed.
            Timer timer = (Timer)typeof(ToastForm).GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(toast);
            // Waits up to 5000 ms for a notice that should close after about two seconds.
            Assert.True(Shell.Until(() => toast.IsDisposed, 5000), "the notice did not close");
            bool ticking = true;
            Ui.Do(form, delegate { ticking = timer.Enabled; });
            Assert.False(ticking);
        }

        [Fact]
        public void OpenExternalTakesOnlyTheProductDomain()
        {
            Assert.Equal("DENIED", Code(Call("11", "openExternal", "{\"url\":\"https://other.example/\"}")));
            Assert.Equal("DENIED", Code(Call("12", "openExternal", "{\"url\":\"file:///etc/passwd\"}")));
            Assert.Equal("UNSUPPORTED", Code(Call("13", "readFile", "{}")));
            // On Windows this answers ok; Mono here cannot launch a URL (Process.Start fails), so it
            // answers FAILED, but never DENIED.
            string allowed = Call("14", "openExternal", "{\"url\":\"https://www.ELVONOR.example/a\"}");
            Assert.True(allowed.Contains(",true,") || Code(allowed) == "FAILED", allowed);
        }

        [Fact]
        public void ClosingHidesTheWindowToTheTray()
        {
            bool visible = true;
            bool disposed = true;
            Ui.Do(form, delegate
            {
                // Close runs on the UI thread; the window should only hide, staying usable and not
                // disposed.
                form.Close();
                visible = form.Visible;
                disposed = form.IsDisposed;
            });
            Assert.False(visible);
            Assert.False(disposed);
        }

        [Fact]
        public void SettingsWindowSavesValidValuesAndKeepsTheStoredOneOnRefusal()
        {
            Assert.True(LocalApi.Start());
            SettingsForm settings = Ui.Open(() => new SettingsForm(form));
            try
            {
                Control days = settings.Controls["日志保留天数"];
                Button save = settings.Controls.OfType<Button>().Single(button => button.Text == "保存");
                // The text is set and Save is clicked in one UI-thread step, so the value is
                // stored before StoredDays reads it.
                Ui.Do(settings, delegate { days.Text = "45"; save.PerformClick(); });
                Assert.Equal("45", StoredDays());

                string shown = null;
                string notice = null;
                Ui.Do(settings, delegate
                {
                    // 0 is outside 1 to 90, so the save is refused: the stored value stays 45, the
                    // box shows 45 again, and a label gives the reason.
                    days.Text = "0";
                    save.PerformClick();
                    shown = days.Text;
                    notice = string.Join("|", settings.Controls.OfType<Label>().Select(label => label.Text));
                });
                Assert.Equal("45", StoredDays());
                Assert.Equal("45", shown);
                Assert.Contains("日志保留天数 必须是 1 到 90 之间的整数", notice);
            }
            finally
            {
                Ui.Close(settings);
            }
        }

        private static string StoredDays()
        {
            // Reads the stored value through the local API with the current token, so the check
            // sees what was saved, not what the form shows.
            Reply reply = Http.Send("POST", LocalApi.BaseUrl + "/settings/get", "{\"keys\":[\"日志保留天数\"]}", LocalApi.CurrentToken);
            return Convert.ToString(((IEnumerable)reply.Data["items"]).Cast<Dictionary<string, object>>().Single()["value"]);
        }
    }
}

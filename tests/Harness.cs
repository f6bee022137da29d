using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using ShellCore;
using Xunit;

// Tests share ports, the in-process sandbox and one UI thread at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FennoVel.Tests
{
    /// <summary>Temporary HOME, sandbox, temp and program-files folders for one run of the program.</summary>
    internal sealed class Dirs : IDisposable
    {
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "fennovel-test-" + Guid.NewGuid().ToString("N"));

        internal Dirs()
        {
            Directory.CreateDirectory(Home);
            Directory.CreateDirectory(AppHome);
            Directory.CreateDirectory(Temp);
        }

        internal string Home { get { return Path.Combine(Root, "home"); } }
        internal string Sandbox { get { return Path.Combine(Root, "sandbox"); } }
        internal string AppHome { get { return Path.Combine(Sandbox, "FennoVel"); } }
        internal string Temp { get { return Path.Combine(Root, "tmp"); } }
        internal string ProgramFiles { get { return Path.Combine(Root, "programs"); } }
        internal string LogDb { get { return Path.Combine(AppHome, "日志", "logs.db"); } }

        /// <summary>Sets 服务器 in launcher.json, as a user points the program at a server.</summary>
        internal void PointAt(string server)
        {
            File.WriteAllText(Path.Combine(AppHome, "launcher.json"), "{\"服务器\":\"" + server + "\"}");
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    internal static class Shell
    {
        // Every child shares one registry store of this test run (Mono keeps the registry in files).
        internal static readonly string Registry = Path.Combine(Path.GetTempPath(), "fennovel-test-registry-" + Process.GetCurrentProcess().Id);

        static Shell()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registry);
            RemoveAtEnd(Registry);
        }

        internal static void RemoveAtEnd(string folder)
        {
            EventHandler remove = delegate { try { Directory.Delete(folder, true); } catch { } };
            AppDomain.CurrentDomain.DomainUnload += remove;
            AppDomain.CurrentDomain.ProcessExit += remove;
        }

        internal static string Exe { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FennoVel.exe"); } }

        /// <summary>A loopback address where nothing answers.</summary>
        internal static string NoServer()
        {
            return "http://127.0.0.1:" + FreePort() + "/";
        }

        internal static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        internal static Process Start(string exe, string arguments, Dirs dirs)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.WorkingDirectory = dirs.Root;
            info.EnvironmentVariables["HOME"] = dirs.Home;
            info.EnvironmentVariables["TMPDIR"] = dirs.Temp;
            info.EnvironmentVariables["ProgramW6432"] = dirs.ProgramFiles;
            Process process = Process.Start(info);
            process.OutputDataReceived += delegate { };
            process.ErrorDataReceived += delegate { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>Runs FennoVel.exe (the build's, unless another copy is named) to its end and returns the exit code.</summary>
        internal static int Run(Dirs dirs, string arguments, string exe = null)
        {
            using (Process process = Start(exe ?? Exe, arguments, dirs))
            {
                Assert.True(process.WaitForExit(120000), "FennoVel.exe " + arguments + " did not end");
                return process.ExitCode;
            }
        }

        /// <summary>Messages of logs.db rows in a category, oldest first.</summary>
        internal static List<string> Logged(string database, string category)
        {
            InProcess.Ensure();
            List<string> messages = new List<string>();
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + database + ";Mode=ReadOnly"))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = "SELECT message FROM logs WHERE category=@c ORDER BY id;";
                command.Parameters.AddWithValue("@c", category);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read()) messages.Add(reader.GetString(0));
                }
            }
            return messages;
        }

        internal static bool Until(Func<bool> condition, int milliseconds = 30000)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < milliseconds)
            {
                if (condition()) return true;
                Thread.Sleep(50);
            }
            return condition();
        }
    }

    internal sealed class Reply
    {
        internal int Status;
        internal Dictionary<string, object> Body;

        internal object this[string key] { get { return Body[key]; } }
        internal Dictionary<string, object> Data { get { return (Dictionary<string, object>)Body["data"]; } }
        internal string Code { get { return Convert.ToString(Body["code"]); } }
    }

    internal static class Http
    {
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        internal static Reply Send(string method, string url, string body, string token, string header = "X-Shell-Token")
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Timeout = 60000;
            if (token != null) request.Headers[header] = header == "Authorization" ? "Bearer " + token : token;
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/json";
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                string text = reader.ReadToEnd();
                return new Reply
                {
                    Status = (int)response.StatusCode,
                    Body = text.Length == 0 ? null : Json.Deserialize<Dictionary<string, object>>(text)
                };
            }
        }
    }

    /// <summary>FennoVel.exe --api --sandbox=DIR from a lone copy, as a user starts it; one process per test class.</summary>
    public class ApiProcess : IDisposable
    {
        internal readonly Dirs Dirs = new Dirs();
        private Process process;
        internal int Port;

        internal string Token { get { return File.ReadAllText(Path.Combine(Dirs.AppHome, "数据", "接口令牌.txt")).Trim(); } }

        internal void Start(string server)
        {
            Dirs.PointAt(server);
            // A copy alone in an empty folder, as the installer and the client update leave it.
            string alone = Path.Combine(Dirs.Root, "alone", "FennoVel.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(alone));
            File.Copy(Shell.Exe, alone);
            process = Shell.Start(alone, "--api --sandbox=\"" + Dirs.Sandbox + "\"", Dirs);
            // The API takes 38471 or the next free port; ours is the one that takes our token.
            Assert.True(Shell.Until(delegate
            {
                if (!File.Exists(Path.Combine(Dirs.AppHome, "数据", "接口令牌.txt"))) return false;
                for (int port = LocalApi.DefaultPort; port < LocalApi.DefaultPort + 20; port++)
                {
                    try
                    {
                        if (Http.Send("GET", "http://127.0.0.1:" + port + "/api/system/info", null, Token).Status == 200)
                        {
                            Port = port;
                            return true;
                        }
                    }
                    catch (WebException)
                    {
                    }
                }
                return false;
            }), "the local API did not start");
        }

        internal Reply Call(string method, string path, string body = null)
        {
            return Http.Send(method, "http://127.0.0.1:" + Port + path, body, Token);
        }

        internal Reply Post(string path, string body = "{}")
        {
            return Call("POST", path, body);
        }

        public void Dispose()
        {
            if (process != null && !process.HasExited) process.Kill();
            Dirs.Dispose();
        }
    }

    /// <summary>The update-server stand-in on a free port, serving a folder this fixture fills.</summary>
    public sealed class StandIn : IDisposable
    {
        internal readonly Dirs Dirs = new Dirs();
        internal readonly string Folder;
        internal readonly string Url;
        private readonly Process process;

        public StandIn()
        {
            Folder = Path.Combine(Dirs.Root, "releases");
            Directory.CreateDirectory(Folder);
            string site = Path.Combine(Dirs.Root, "site");
            Directory.CreateDirectory(site);
            File.WriteAllText(Path.Combine(site, "index.html"), "<p>1.1.0</p>");
            System.IO.Compression.ZipFile.CreateFromDirectory(site, Path.Combine(Folder, "site-1.1.0.zip"));
            File.WriteAllBytes(Path.Combine(Folder, "FennoVel-1.0.5.0.exe"), Encoding.ASCII.GetBytes(new string('x', 4096)));
            int port = Shell.FreePort();
            Url = "http://127.0.0.1:" + port + "/";
            process = Shell.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateServer.exe"), port + " \"" + Folder + "\"", Dirs);
            Assert.True(Shell.Until(delegate
            {
                try { return Http.Send("GET", Url + "api/health", null, null).Status == 200; }
                catch (WebException) { return false; }
            }), "the update-server stand-in did not start");
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            Dirs.Dispose();
        }
    }

    /// <summary>The program's own code in this process, with its data in one sandbox, as Program.Main sets it up.</summary>
    internal static class InProcess
    {
        internal static readonly Dirs Dirs = new Dirs();

        static InProcess()
        {
            Dirs.PointAt(Shell.NoServer());
            Shell.RemoveAtEnd(Dirs.Root);
            Program.Sandbox = Dirs.Sandbox;
            SqliteRuntime.EnsureReady();
            Store.EnsureReady();
        }

        internal static void Ensure()
        {
        }
    }

    /// <summary>One UI thread for the whole run, as an application has; windows open and close on it.</summary>
    internal static class Ui
    {
        private static readonly Control Loop = StartThread();

        private static Control StartThread()
        {
            Control invoker = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread thread = new Thread(delegate ()
            {
                invoker = new Control();
                invoker.CreateControl();
                ready.Set();
                Application.Run(new ApplicationContext());
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
            return invoker;
        }

        internal static T Open<T>(Func<T> create) where T : Form
        {
            T form = null;
            Do(Loop, delegate
            {
                form = create();
                form.Show();
            });
            return form;
        }

        internal static void Do(Control control, Action action)
        {
            control.Invoke(action);
        }

        internal static void Close(Form form)
        {
            Do(form, delegate { form.Dispose(); });
        }

        /// <summary>The open message box with this caption (Mono keeps its text in msgbox_text).</summary>
        internal static Form MessageBox(string caption)
        {
            Form found = null;
            Shell.Until(delegate
            {
                found = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Text == caption);
                return found != null;
            });
            Assert.NotNull(found);
            return found;
        }

        internal static string MessageText(Form box)
        {
            return (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
        }

        internal static void Answer(Form box, DialogResult result)
        {
            Do(box, delegate { box.DialogResult = result; });
        }
    }
}

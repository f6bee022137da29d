/*
 * Exercises the update paths against a local update server (StandIn) whose manifest signature
 * fails verification, so every path must report the same refusal. The Fixture starts the server
 * and one API process pointed at it, shares both across the class, and disposes the API first and
 * the server second. The command line, the API jobs, the background service and the in-process
 * client updater each meet the refusal. Rollback is checked against version folders written
 * straight into the site cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ShellCore;
using Xunit;

namespace FennoVel.Tests
{
    /// <summary>The update jobs against the update-server stand-in, which cannot sign with the product's key.</summary>
    public sealed class UpdateTests : IClassFixture<UpdateTests.Fixture>
    {
        public sealed class Fixture : IDisposable
        {
            internal readonly StandIn Server = new StandIn();
            internal readonly ApiProcess Api = new ApiProcess();

            public Fixture()
            {
                Api.Start(Server.Url);
            }

            public void Dispose()
            {
                Api.Dispose();
                Server.Dispose();
            }
        }

        /// <summary>
        /// The exact refusal text that every path below must report.
        /// </summary>
        private const string Refusal = "签名无效：更新清单签名验证未通过";
        private readonly Fixture fixture;
        private readonly ApiProcess api;

        public UpdateTests(Fixture fixture)
        {
            this.fixture = fixture;
            api = fixture.Api;
        }

        [Fact]
        public void UpdateCommandRefusesTheManifest()
        {
            using (Dirs dirs = new Dirs())
            {
                dirs.PointAt(fixture.Server.Url);
                // The refused manifest still ends the run with ExitOk. The refusal is logged, and
                // version 1.1.0 is never cached.
                Assert.Equal(Installer.ExitOk, Shell.Run(dirs, "--update --silent --sandbox=\"" + dirs.Sandbox + "\""));
                Assert.Contains(Shell.Logged(dirs.LogDb, "发布包"), message => message.Contains(Refusal));
                Assert.False(Directory.Exists(Path.Combine(dirs.AppHome, "site", "1.1.0")));
            }
        }

        [Fact]
        public void UpdateCommandsFailWithReceiptsInTheHistory()
        {
            // The refused manifest answers 502 with UPDATE_CHECK_FAILED and carries the refusal in
            // its message.
            Reply manifest = api.Post("/api/update/manifest");
            Assert.Equal(502, manifest.Status);
            Assert.Equal("UPDATE_CHECK_FAILED", manifest.Code);
            Assert.Contains(Refusal, (string)manifest["message"]);

            Reply download = api.Post("/api/update/download");
            Reply apply = api.Post("/api/update/apply");
            Assert.Equal("UPDATE_DOWNLOAD_FAILED", download.Code);
            Assert.Equal(502, apply.Status);
            Assert.Equal("UPDATE_APPLY_FAILED", apply.Code);

            // The failures are kept in the update history, with status 失败 on the download row.
            List<Dictionary<string, object>> history = ((IEnumerable)api.Post("/api/update/history", "{\"size\":50}").Data["items"])
                .Cast<Dictionary<string, object>>().ToList();
            Assert.Contains(history, row => (string)row["action"] == "download" && (string)row["status"] == "失败");
            Dictionary<string, object> last = history.First(row => (string)row["action"] == "apply");
            Assert.Contains(Refusal, (string)last["message"]);

            Dictionary<string, object> status = api.Call("GET", "/api/update/status").Data;
            Assert.Equal("failed", status["state"]);
            // The status's lastReceipt is the receipt of the first apply row in the history, tying
            // the two views together.
            Assert.Equal(last["receipt"], status["lastReceipt"]);
        }

        [Fact]
        public void RollbackSwitchesToTheOlderCachedVersionOnly()
        {
            string cache = Path.Combine(api.Dirs.AppHome, "site");
            // Two fake cached versions, each with an index.html, with current.txt naming the newer
            // one.
            foreach (string version in new[] { "1.0.0", "1.1.0" })
            {
                Directory.CreateDirectory(Path.Combine(cache, version));
                File.WriteAllText(Path.Combine(cache, version, "index.html"), version);
            }
            File.WriteAllText(Path.Combine(cache, "current.txt"), "1.1.0");

            Reply rolled = api.Post("/api/update/rollback");
            // Rollback picks 1.0.0, the only older cached version, and rewrites current.txt.
            Assert.Equal("1.0.0", rolled.Data["toVersion"]);
            // The byte order mark is trimmed in case current.txt is written with one.
            Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(cache, "current.txt")).Trim('\uFEFF'));

            Reply again = api.Post("/api/update/rollback");
            // Nothing is cached below 1.0.0, so a second rollback gets 409 ROLLBACK_UNAVAILABLE.
            Assert.Equal(409, again.Status);
            Assert.Equal("ROLLBACK_UNAVAILABLE", again.Code);
        }

        [Fact]
        public void ContentServiceSeesTheGatewayAndTheRefusedManifest()
        {
            api.Post("/api/service/start");
            Dictionary<string, object> status = null;
            Assert.True(Shell.Until(delegate
            {
                status = api.Call("GET", "/api/service/status").Data;
                return (string)status["lastSyncAt"] != string.Empty;
            }));
            // Stopped before the assertions, so a failing one cannot leave the service running.
            api.Post("/api/service/stop");
            // Unlike the no-server case, the gateway answers, yet the last message carries the
            // signature refusal.
            Assert.Equal(true, status["gatewayUp"]);
            Assert.Contains(Refusal, (string)status["lastMessage"]);

            Reply logs = api.Post("/api/service/logs", "{\"category\":\"发布包\",\"keyword\":\"" + Refusal + "\"}");
            Assert.NotEqual(0, logs.Data["total"]);
        }

        [Fact]
        public void ClientUpdateOffersTheNewBuildAndRefusesBytesThatDoNotMatch()
        {
            InProcess.Ensure();
            // The in-process folders point at this server. The finally block points them back at
            // no server for later in-process tests.
            InProcess.Dirs.PointAt(fixture.Server.Url);
            Form owner = Ui.Open(() => new Form());
            try
            {
                ClientUpdater.CheckAsync(owner, false);
                Form offer = Ui.MessageBox("发现新版本");
                // The offer names build 1.0.5.0.
                Assert.Contains("发现新版本 1.0.5.0", Ui.MessageText(offer));

                // The build changes after the manifest was read: same size, other bytes.
                string build = Path.Combine(fixture.Server.Folder, "FennoVel-1.0.5.0.exe");
                byte[] bytes = File.ReadAllBytes(build);
                // Only the first byte changes and the length stays the same, so only the SHA-256
                // check can catch the change.
                bytes[0] = (byte)'y';
                File.WriteAllBytes(build, bytes);
                // Answering Yes starts the download of the altered build.
                Ui.Answer(offer, DialogResult.Yes);

                Form result = Ui.MessageBox("械数集团");
                // The result box must start with the SHA-256 mismatch text.
                Assert.StartsWith("更新包校验失败（SHA-256 不符）", Ui.MessageText(result));
                Ui.Answer(result, DialogResult.OK);
            }
            finally
            {
                InProcess.Dirs.PointAt(Shell.NoServer());
                Ui.Close(owner);
            }
        }
    }
}

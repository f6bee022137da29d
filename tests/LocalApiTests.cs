/*
 * Drives the local HTTP API of a process started with --api in a sandbox, whose update server
 * address has nothing answering. One Fixture process is shared by every test in the class, so
 * token rotations, setting changes and restores carry over between tests. Each test therefore
 * asserts only what holds whatever ran before it. api.Post and api.Call send the current token,
 * while Http.Send takes an explicit token to probe authentication. Replies expose Status, Code and
 * a Data map parsed from JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace FennoVel.Tests
{
    /// <summary>The local API's jobs against FennoVel.exe --api --sandbox=DIR with no update server answering.</summary>
    public sealed class LocalApiTests : IClassFixture<LocalApiTests.Fixture>
    {
        /// <summary>
        /// Starts the process once per test class. HomeEmptyAtStart is captured right after start,
        /// before any test's backup writes into Home.
        /// </summary>
        public sealed class Fixture : ApiProcess
        {
            internal readonly bool HomeEmptyAtStart;

            public Fixture()
            {
                Start(Shell.NoServer());
                HomeEmptyAtStart = Directory.GetFileSystemEntries(Dirs.Home).Length == 0;
            }
        }

        private readonly Fixture api;

        public LocalApiTests(Fixture api)
        {
            this.api = api;
        }

        private static Dictionary<string, object> Map(object value)
        {
            return (Dictionary<string, object>)value;
        }

        /// <summary>
        /// The items array of a reply, as a list of row maps.
        /// </summary>
        private static List<Dictionary<string, object>> Items(Reply reply)
        {
            return ((IEnumerable)reply.Data["items"]).Cast<Dictionary<string, object>>().ToList();
        }

        /// <summary>
        /// Reads one setting through settings/get. Single throws unless exactly one item comes
        /// back. The key is inserted into the JSON unescaped, so it must hold no quote or
        /// backslash.
        /// </summary>
        private string Setting(string key)
        {
            Reply reply = api.Post("/api/settings/get", "{\"keys\":[\"" + key + "\"]}");
            return Convert.ToString(Items(reply).Single()["value"]);
        }

        [Fact]
        public void HealthIsOpenAndEverythingElseWantsTheToken()
        {
            // The URL is built by hand so these requests go out without the fixture's token.
            string url = "http://127.0.0.1:" + api.Port + "/api/";
            Assert.Equal(200, Http.Send("GET", url + "health", null, null).Status);
            // A preflight OPTIONS request is answered with 204 even without a token.
            Assert.Equal(204, Http.Send("OPTIONS", url + "system/info", null, null).Status);

            Reply missing = Http.Send("GET", url + "system/info", null, null);
            // A token of 64 '0' characters that was never issued must get the same 401 as a
            // missing one.
            Reply wrong = Http.Send("GET", url + "system/info", null, new string('0', 64));
            Assert.Equal(401, missing.Status);
            Assert.Equal("UNAUTHORIZED", missing.Code);
            Assert.Equal(401, wrong.Status);
            // The current token, sent under the named header, is accepted.
            Assert.Equal(200, Http.Send("GET", url + "system/info", null, api.Token, "Authorization").Status);

            Reply audit = api.Post("/api/db/rows", "{\"name\":\"shell\",\"table\":\"audit\",\"size\":50}");
            // Refused requests are recorded in the shell database's audit table, with a result
            // starting with the refusal word.
            Assert.Contains(Items(audit), row => (string)row["command"] == "接口鉴权" && ((string)row["result"]).StartsWith("拒绝", StringComparison.Ordinal));
        }

        [Fact]
        public void SystemInfoNamesTheApiModeAndKeepsDataInTheSandbox()
        {
            Dictionary<string, object> info = api.Call("GET", "/api/system/info").Data;
            Assert.Equal("1.0.4.3", info["version"]);
            Assert.Equal("api", info["mode"]);
            // Exactly one token is active at a time.
            Assert.Equal(1, Map(info["token"])["active"]);
            Assert.Equal("stopped", info["service"]);
            // The capability list has 24 commands.
            Assert.Equal(24, ((IEnumerable)api.Call("GET", "/api/system/capabilities").Data["commands"]).Cast<object>().Count());

            Assert.True(File.Exists(api.Dirs.LogDb));
            Assert.True(File.Exists(Path.Combine(api.Dirs.AppHome, "数据", "shell.db")));
            // Startup put nothing into the sandbox home; data lives under AppHome and the log
            // database.
            Assert.True(api.HomeEmptyAtStart);
        }

        [Fact]
        public void RotatingTheTokenRetiresTheOldOne()
        {
            string old = api.Token;
            Reply rotated = api.Post("/api/system/token/rotate");
            Assert.Equal(true, rotated.Data["rotated"]);
            // api.Token already holds the new value after the rotate call, so later api.Call
            // requests use it.
            Assert.NotEqual(old, api.Token);
            Assert.Equal(401, Http.Send("GET", "http://127.0.0.1:" + api.Port + "/api/system/info", null, old).Status);
            Assert.Equal(200, api.Call("GET", "/api/system/info").Status);
        }

        [Fact]
        public void SettingsAreReadAndWrittenThroughTheWhitelist()
        {
            // Four settings are whitelisted, and a call with no keys returns all of them.
            Assert.Equal(4, Items(api.Post("/api/settings/get")).Count);
            Assert.Equal(200, api.Post("/api/settings/set", "{\"key\":\"自动检查更新\",\"value\":\"True\"}").Status);
            // "True" reads back as "true", so stored booleans are normalized.
            Assert.Equal("true", Setting("自动检查更新"));

            Reply unknown = api.Post("/api/settings/set", "{\"key\":\"不存在\",\"value\":\"1\"}");
            // The value is sent as a JSON number that the range check for this key rejects. An
            // unknown key gets UNKNOWN_KEY instead.
            Reply invalid = api.Post("/api/settings/set", "{\"key\":\"日志保留天数\",\"value\":91}");
            Assert.Equal("UNKNOWN_KEY", unknown.Code);
            Assert.Equal(400, invalid.Status);
            Assert.Equal("INVALID_VALUE", invalid.Code);
        }

        [Fact]
        public void LogPagesFollowTheirFilters()
        {
            // A page of size 1 still reports the total count of all log rows.
            int all = Convert.ToInt32(api.Post("/api/service/logs", "{\"size\":1}").Data["total"]);
            Reply filtered = api.Post("/api/service/logs", "{\"size\":200,\"level\":\"INFO\",\"category\":\"服务\",\"keyword\":\"本地接口已启动\"}");
            List<Dictionary<string, object>> items = Items(filtered);
            Assert.Equal(items.Count, Convert.ToInt32(filtered.Data["total"]));
            // The total equals the item count because a page of 200 holds every match. The upper
            // bound all - 1 proves the filters dropped at least one row.
            Assert.InRange(items.Count, 1, all - 1);
            Assert.All(items, row => Assert.Contains("本地接口已启动", (string)row["message"]));
            Assert.All(items, row => Assert.Equal("服务", row["category"]));
        }

        [Fact]
        public void DatabaseToolsReadEverythingAndWriteOnlySettings()
        {
            // Two databases are listed; the restore test below uses shell and logs.
            Assert.Equal(2, Items(api.Call("GET", "/api/db/databases")).Count);
            Assert.Equal(200, api.Post("/api/db/schema", "{\"name\":\"shell\"}").Status);
            // The schema of the tokens table is refused with 400.
            Assert.Equal(400, api.Post("/api/db/schema", "{\"name\":\"shell\",\"table\":\"tokens\"}").Status);
            Assert.NotEmpty(Items(api.Post("/api/db/rows", "{\"name\":\"shell\",\"table\":\"audit\"}")));

            // A write without a table goes to settings by key and affects one row. A write aimed
            // at the audit table fails with DB_WRITE_FAILED.
            Assert.Equal(1, api.Post("/api/db/row", "{\"name\":\"shell\",\"key\":\"启动栏位置\",\"value\":\"顶部\"}").Data["affected"]);
            Assert.Equal("顶部", Setting("启动栏位置"));
            Assert.Equal("DB_WRITE_FAILED", api.Post("/api/db/row", "{\"name\":\"shell\",\"table\":\"audit\",\"key\":\"1\"}").Code);

            Reply select = api.Post("/api/db/sql", "{\"name\":\"shell\",\"sql\":\"SELECT key FROM settings\"}");
            // Four rows, matching the four whitelisted settings.
            Assert.Equal(4, select.Data["rows"]);
            // Only a single SELECT statement is accepted. An UPDATE or two statements joined by a
            // semicolon both fail with DB_SQL_FAILED.
            Assert.Equal("DB_SQL_FAILED", api.Post("/api/db/sql", "{\"name\":\"shell\",\"sql\":\"UPDATE settings SET value='x'\"}").Code);
            Assert.Equal("DB_SQL_FAILED", api.Post("/api/db/sql", "{\"name\":\"shell\",\"sql\":\"SELECT 1; SELECT 2\"}").Code);
        }

        [Fact]
        public void BackupLandsInTheDocumentsFolderAndRestoreBringsItBack()
        {
            // The theme is set before the backup, so the restore must bring this value back.
            api.Post("/api/settings/set", "{\"key\":\"界面主题\",\"value\":\"浅色\"}");
            Dictionary<string, object> backup = api.Post("/api/db/backup", "{\"name\":\"shell\"}").Data;
            // Backups land in the 备份 subfolder of the documents folder under Home. The reply's
            // sha256 must equal Store.Hash of that file.
            string file = Path.Combine(api.Dirs.Home, "械数集团", "备份", (string)backup["file"]);
            Assert.True(File.Exists(file));
            Assert.Equal(ShellCore.Store.Hash(file), backup["sha256"]);

            // The backup holds the token that this rotation retires.
            string retired = api.Token;
            api.Post("/api/system/token/rotate");
            api.Post("/api/settings/set", "{\"key\":\"界面主题\",\"value\":\"跟随系统\"}");
            // After the restore the live token still works and the retired one stays refused, even
            // though the backup contains it. Only the settings roll back.
            Reply restored = api.Post("/api/db/restore", "{\"name\":\"shell\",\"file\":\"" + backup["file"] + "\"}");
            Assert.Equal(200, restored.Status);
            Assert.Equal(200, api.Call("GET", "/api/system/info").Status);
            Assert.Equal(401, Http.Send("GET", "http://127.0.0.1:" + api.Port + "/api/system/info", null, retired).Status);
            Assert.Equal("浅色", Setting("界面主题"));

            // A backup restores only the database it was made from.
            Assert.Equal("DB_RESTORE_FAILED", api.Post("/api/db/restore", "{\"name\":\"logs\",\"file\":\"" + backup["file"] + "\"}").Code);
            // The logs database is still readable after the refused cross-database restore.
            Assert.NotEmpty(Items(api.Post("/api/service/logs", "{\"keyword\":\"本地接口已启动\"}")));
        }

        [Fact]
        public void MalformedBodiesAndUnknownPathsAreRefused()
        {
            // A top-level JSON array instead of an object is refused as BAD_REQUEST.
            Reply array = api.Post("/api/settings/get", "[1,2]");
            Assert.Equal(400, array.Status);
            Assert.Equal("BAD_REQUEST", array.Code);
            Assert.Equal(404, api.Call("GET", "/api/nothing/here").Status);
        }

        [Fact]
        public void ContentServiceStartsAndStopsAndReportsTheDownGateway()
        {
            // The first start affects one service.
            Assert.Equal(1, api.Post("/api/service/start").Data["affected"]);
            Dictionary<string, object> status = null;
            // Polls until lastSyncAt is non-empty, meaning one sync attempt has finished. status
            // keeps the last reply.
            Assert.True(Shell.Until(delegate
            {
                status = api.Call("GET", "/api/service/status").Data;
                return (string)status["lastSyncAt"] != string.Empty;
            }));
            // With no server answering, the gateway is reported down and the last sync as failed.
            Assert.Equal(false, status["gatewayUp"]);
            Assert.Equal(true, status["lastFailed"]);

            Assert.Equal(1, api.Post("/api/service/stop").Data["affected"]);
            // A second stop affects nothing, because the service is already stopped.
            Assert.Equal(0, api.Post("/api/service/stop").Data["affected"]);
        }
    }
}

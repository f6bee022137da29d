// Stand-in for the product's update server (default https://elvonor.example/), which cannot be had
// here. It serves on 127.0.0.1 what FennoVel reads, computed from the files in one folder:
//   GET /api/health                 {"状态":"ok","网关":"up"}
//   GET /api/releases/latest        the manifest of the newest site-<version>.zip ("可用" false if none),
//                                   signed RS256 with a key made at start. It has not the product's
//                                   private key, so FennoVel refuses the manifest, as it must.
//   GET /api/releases/download      that package (Range: bytes=N- answers 206 with the rest)
//   GET /update/manifest.json       the client entry for the newest FennoVel-<version>.exe
//   GET /update/FennoVel-<v>.exe    that build
// Usage: mono UpdateServer.exe <port> <folder>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace UpdateServer
{
    internal static class Program
    {
        private const string SitePrefix = "site-";
        private const string ClientPrefix = "FennoVel-";
        private static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static string folder;

        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("用法：UpdateServer.exe <端口> <目录>");
                return 1;
            }
            folder = Path.GetFullPath(args[1]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("更新服务器替身：http://127.0.0.1:" + args[0] + "/ ← " + folder);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Serve(context);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    context.Response.StatusCode = 500;
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private static void Serve(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            string site = Newest(SitePrefix, ".zip");
            string client = Newest(ClientPrefix, ".exe");
            if (path == "/api/health")
            {
                Send(context, new Dictionary<string, object> { { "状态", "ok" }, { "网关", "up" } });
            }
            else if (path == "/api/releases/latest")
            {
                Send(context, Release(site));
            }
            else if (path == "/api/releases/download" && site != null)
            {
                SendFile(context, site);
            }
            else if (path == "/update/manifest.json")
            {
                Send(context, ClientManifest(client));
            }
            else if (client != null && path == "/update/" + Path.GetFileName(client))
            {
                SendFile(context, client);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
        }

        private static Dictionary<string, object> Release(string site)
        {
            bool available = site != null;
            string version = available ? VersionOf(site, SitePrefix) : string.Empty;
            string file = available ? Path.GetFileName(site) : string.Empty;
            long size = available ? new FileInfo(site).Length : 0;
            string sha = available ? Sha256(site) : string.Empty;
            string publishedAt = (available ? File.GetLastWriteTimeUtc(site) : DateTime.UtcNow)
                .ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            string minVersion = string.Empty;
            // The signed text: the manifest's fields in order, one per line.
            string text = (available ? "1" : "0") + "\n" + version + "\n" + file + "\n" + size.ToString(CultureInfo.InvariantCulture)
                + "\n" + sha + "\n" + publishedAt + "\n" + minVersion;
            byte[] signature = Key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return new Dictionary<string, object>
            {
                { "可用", available }, { "版本", version }, { "文件", file }, { "大小", size }, { "校验", sha },
                { "发布时间", publishedAt }, { "最低版本", minVersion }, { "签名算法", "RS256" }, { "签名", Convert.ToBase64String(signature) }
            };
        }

        private static Dictionary<string, object> ClientManifest(string client)
        {
            List<object> entries = new List<object>();
            if (client != null)
            {
                entries.Add(new Dictionary<string, object>
                {
                    { "平台标识", "win" }, { "版本", VersionOf(client, ClientPrefix) }, { "包大小", new FileInfo(client).Length },
                    { "SHA-256", Sha256(client) }, { "最低支持版本", string.Empty }, { "下载地址", Path.GetFileName(client) }, { "更新说明", string.Empty }
                });
            }
            return new Dictionary<string, object> { { "清单", entries } };
        }

        // The file with the highest version among <prefix><version><ext> in the folder, or null.
        private static string Newest(string prefix, string extension)
        {
            string best = null;
            Version bestVersion = null;
            foreach (string file in Directory.GetFiles(folder, prefix + "*" + extension))
            {
                Version version;
                if (Version.TryParse(VersionOf(file, prefix), out version) && (bestVersion == null || version > bestVersion))
                {
                    best = file;
                    bestVersion = version;
                }
            }
            return best;
        }

        private static string VersionOf(string file, string prefix)
        {
            return Path.GetFileNameWithoutExtension(file).Substring(prefix.Length);
        }

        private static void SendFile(HttpListenerContext context, string file)
        {
            byte[] bytes = File.ReadAllBytes(file);
            int from = 0;
            string range = context.Request.Headers["Range"];
            if (range != null && range.StartsWith("bytes=", StringComparison.Ordinal) && range.EndsWith("-", StringComparison.Ordinal))
            {
                from = int.Parse(range.Substring(6, range.Length - 7), CultureInfo.InvariantCulture);
                if (from >= bytes.Length)
                {
                    context.Response.StatusCode = 416;
                    return;
                }
                context.Response.StatusCode = 206;
                context.Response.AddHeader("Content-Range", "bytes " + from + "-" + (bytes.Length - 1) + "/" + bytes.Length);
            }
            context.Response.ContentType = "application/octet-stream";
            context.Response.ContentLength64 = bytes.Length - from;
            context.Response.OutputStream.Write(bytes, from, bytes.Length - from);
        }

        private static void Send(HttpListenerContext context, object payload)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(payload));
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private static string Sha256(string file)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(file))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}

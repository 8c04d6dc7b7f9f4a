/*
 * Shared HTTP and JSON helpers used by every other part. One process-wide HttpClient is built
 * once, with TLS 1.2 enabled, raised connection limits and automatic decompression. Text requests
 * retry up to three times, and JSON is parsed by one shared serializer into nested dictionaries
 * and object arrays. Obj, Arr, Str, Long and Sub read that tree without throwing on missing keys
 * or wrong types. Mirror and MirrorModrinth rewrite official host prefixes to the mirror services
 * before anything is downloaded.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace PclPglDownloader
{
    /// <summary>
    /// HTTP 访问层。请求经由国内镜像（BMCLAPI / MCIM 镜像站）。
    /// </summary>
    public static class Http
    {
        /// <summary>
        /// Because this is a static initializer, the ServicePointManager settings in CreateClient
        /// take effect the first time this class is used, before any request.
        /// </summary>
        public static readonly HttpClient Client = CreateClient();

        /// <summary>
        /// Mirror roots without trailing slash, read once from PGL_BMCLAPI and PGL_MCIM; with
        /// neither set, the real mirrors are used.
        /// </summary>
        public static readonly string Bmclapi = Root("PGL_BMCLAPI", "https://bmclapi2.bangbang93.com");
        public static readonly string Mcim = Root("PGL_MCIM", "https://mod.mcimirror.top");

        private static string Root(string name, string dflt)
        {
            string v = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(v) ? dflt : v.TrimEnd('/');
        }

        /// <summary>
        /// Length and depth limits are raised so large manifests and asset indexes stay under the
        /// serializer's caps.
        /// </summary>
        private static readonly JavaScriptSerializer Ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 512 };

        private static HttpClient CreateClient()
        {
            try
            {
                // OR keeps the protocols already enabled; the try covers runtimes that reject the
                // value.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch { }
            // These limits apply process-wide. 256 overall and 64 per server let parallel
            // downloads open many connections to the same mirror.
            ServicePointManager.DefaultConnectionLimit = 256;
            ServicePointManager.Expect100Continue = false;

            HttpClientHandler h = new HttpClientHandler();
            h.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            h.MaxConnectionsPerServer = 64;

            HttpClient c = new HttpClient(h);
            c.Timeout = TimeSpan.FromSeconds(120);
            c.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "PCL-PGL-Downloader/1.0 (gardatra)");
            return c;
        }

        public static string GetString(string url)
        {
            // Blocks the caller on the async version; every await inside uses
            // ConfigureAwait(false), so blocking does not wait on the caller's own context.
            return GetStringAsync(url, CancellationToken.None).GetAwaiter().GetResult();
        }

        public static async Task<string> GetStringAsync(string url, CancellationToken ct)
        {
            Exception last = null;
            // Up to three attempts, with waits of 500 ms and then 1000 ms between them.
            // Cancellation is checked before each attempt and rethrown at once rather than
            // retried; a timeout of the shared client, with ct not cancelled, is retried.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    using (HttpResponseMessage resp = await Client.GetAsync(url, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false))
                    {
                        // 5xx answers become an exception carrying status and reason, so they are
                        // retried like transport errors. Other non-success codes throw from
                        // EnsureSuccessStatusCode and are retried too.
                        if ((int)resp.StatusCode >= 500)
                            throw new HttpRequestException("服务器返回 " + (int)resp.StatusCode + "（" + resp.ReasonPhrase + "）");
                        resp.EnsureSuccessStatusCode();
                        byte[] bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        // The body is always decoded as UTF-8, whatever charset the response
                        // declares.
                        return Encoding.UTF8.GetString(bytes);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    last = ex;
                    if (attempt < 3)
                        await Task.Delay(500 * attempt, ct).ConfigureAwait(false);
                }
            }
            // last is set on every failed attempt, so the fallback exception is only for a loop
            // that never ran.
            throw last ?? new Exception("请求失败");
        }

        public static object GetJson(string url)
        {
            return Ser.DeserializeObject(GetString(url));
        }

        public static async Task<object> GetJsonAsync(string url, CancellationToken ct)
        {
            string text = await GetStringAsync(url, ct).ConfigureAwait(false);
            // Parsing runs on the thread pool so a large document does not tie up the caller's
            // thread.
            return await Task.Run(delegate { return Ser.DeserializeObject(text); }, ct).ConfigureAwait(false);
        }

        // ========== JSON 安全取值 ==========

        public static Dictionary<string, object> Obj(object node)
        {
            return node as Dictionary<string, object>;
        }

        public static object[] Arr(object node)
        {
            return node as object[];
        }

        /// <summary>
        /// A missing key, a null value or a node that is not an object all give dflt. Other values
        /// go through Convert.ToString, so the number 3 becomes "3".
        /// </summary>
        public static string Str(object node, string key, string dflt = "")
        {
            Dictionary<string, object> d = Obj(node);
            if (d == null || !d.ContainsKey(key) || d[key] == null) return dflt;
            return Convert.ToString(d[key]);
        }

        public static long Long(object node, string key, long dflt = 0)
        {
            Dictionary<string, object> d = Obj(node);
            if (d == null || !d.ContainsKey(key) || d[key] == null) return dflt;
            // Values that cannot convert, such as text or an out-of-range number, fall back to
            // dflt instead of throwing.
            try { return Convert.ToInt64(d[key]); }
            catch { return dflt; }
        }

        public static object Sub(object node, string key)
        {
            Dictionary<string, object> d = Obj(node);
            // Unlike Str, a key that is present with a null value returns null, the same as a
            // missing key.
            if (d == null || !d.ContainsKey(key)) return null;
            return d[key];
        }

        /// <summary>
        /// 把原始文件 URL 换成国内镜像地址。
        /// </summary>
        public static string Mirror(string url)
        {
            if (string.IsNullOrEmpty(url)) return url;
            // Plain replacement of host prefixes. Both the http and https forms of the asset host
            // are covered, and URLs on any other host pass through unchanged.
            return url
                .Replace("http://resources.download.minecraft.net", Bmclapi + "/assets")
                .Replace("https://resources.download.minecraft.net", Bmclapi + "/assets")
                .Replace("https://libraries.minecraft.net", Bmclapi + "/maven")
                .Replace("https://piston-meta.mojang.com", Bmclapi)
                .Replace("https://piston-data.mojang.com", Bmclapi)
                .Replace("https://launchermeta.mojang.com", Bmclapi)
                .Replace("https://launcher.mojang.com", Bmclapi);
        }

        /// <summary>把 Modrinth 的 URL 换成 MCIM 镜像地址。</summary>
        public static string MirrorModrinth(string url)
        {
            if (string.IsNullOrEmpty(url)) return url;
            // The API host maps to a path under the mirror and the rest of the path is kept, so
            // /v2/search becomes /modrinth/v2/search on the mirror.
            return url
                .Replace("https://cdn.modrinth.com", Mcim)
                .Replace("https://api.modrinth.com", Mcim + "/modrinth")
                .Replace("https://staging-api.modrinth.com", Mcim + "/modrinth");
        }

        public static string FormatSize(long bytes)
        {
            // Negative sizes, such as -1 for unknown, print as a dash.
            if (bytes < 0) return "-";
            string[] units = new string[] { "B", "KB", "MB", "GB" };
            double v = bytes;
            int i = 0;
            // Divides by 1024 until the value is under 1024 or the unit is GB. For example, 1536
            // gives 1.5 KB and 5 × 1024^4 gives 5120 GB.
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            // Plain bytes show as whole numbers; larger units show up to two decimals.
            return (i == 0 ? v.ToString("0") : v.ToString("0.##")) + " " + units[i];
        }
    }
}

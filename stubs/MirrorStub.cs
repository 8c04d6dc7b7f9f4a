/*
 * Stand-in for both mirror services that the downloader asks: the BMCLAPI mirror (version
 * manifest, version JSON, client jar, libraries, asset index, asset objects) and the MCIM mirror of
 * the Modrinth v2 API (search, a project's versions, file downloads). It is neither service: it
 * serves the game versions and projects listed in catalogue.json over HTTP on 127.0.0.1, at the
 * paths that the program asks for. File bytes are made from their names, and every size and sha1
 * that it serves is computed from the bytes that it serves.
 * Usage: mono MirrorStub.exe PORT [catalogue.json]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace MirrorStub
{
    public class StubServer
    {
        private static readonly JavaScriptSerializer Ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>Path prefix on the mirror of each official host; hosts not listed map to the root.</summary>
        private static readonly Dictionary<string, string> HostPaths = new Dictionary<string, string>
        {
            { "libraries.minecraft.net", "/maven" },
            { "resources.download.minecraft.net", "/assets" }
        };

        /// <summary>Told of each request; the program's Main writes it to the console.</summary>
        public Action<string> Log = delegate { };

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        private readonly List<Dictionary<string, object>> hits = new List<Dictionary<string, object>>();

        public StubServer(string cataloguePath, int port)
        {
            object catalogue = Ser.DeserializeObject(File.ReadAllText(cataloguePath, Encoding.UTF8));
            AddVersions(Arr(Get(catalogue, "versions")));
            AddProjects(Arr(Get(catalogue, "projects")));
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: mono MirrorStub.exe PORT [catalogue.json]");
                Environment.Exit(2);
                return;
            }
            string catalogue = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalogue.json");
            new StubServer(catalogue, port) { Log = Console.WriteLine }.Start();
            Console.WriteLine("MirrorStub (BMCLAPI + MCIM stand-in) listening on http://127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        private void Loop()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(delegate { Answer(ctx); });
            }
        }

        private void Answer(HttpListenerContext ctx)
        {
            string raw = ctx.Request.RawUrl;
            int q = raw.IndexOf('?');
            string path = Uri.UnescapeDataString(q < 0 ? raw : raw.Substring(0, q));
            byte[] body;
            int status = 200;
            if (path == "/modrinth/v2/search")
                body = Search(ParseQuery(q < 0 ? "" : raw.Substring(q + 1)));
            else if (!files.TryGetValue(path, out body))
            {
                status = 404;
                body = Encoding.UTF8.GetBytes("{\"error\":\"not_found\"}");
            }
            Log(status + " " + raw);
            try
            {
                ctx.Response.StatusCode = status;
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
            catch (Exception ex)
            {
                // The client went away before the answer was written.
                Log("  not sent: " + ex.Message);
            }
        }

        // ========== BMCLAPI ==========

        private void AddVersions(object[] versions)
        {
            List<object> manifest = new List<object>();
            foreach (object v in versions)
            {
                string id = Str(v, "id");
                byte[] json = Json(VersionJson(v));
                string sha1 = Sha1(json);
                string url = "https://piston-meta.mojang.com/v1/packages/" + sha1 + "/" + id + ".json";
                files["/version/" + id + "/json"] = json;
                files[Local(url)] = json;
                manifest.Add(new Dictionary<string, object>
                {
                    { "id", id }, { "type", Str(v, "type") }, { "url", url },
                    { "time", Str(v, "releaseTime") }, { "releaseTime", Str(v, "releaseTime") }, { "sha1", sha1 }
                });
            }
            // The manifest here has only the versions list; the official version_manifest_v2.json
            // also has a latest object naming the newest release and snapshot.
            files["/mc/game/version_manifest_v2.json"] = Json(new Dictionary<string, object> { { "versions", manifest } });
        }

        private Dictionary<string, object> VersionJson(object v)
        {
            string id = Str(v, "id");
            byte[] jar = Make("client " + id);
            string jarUrl = "https://piston-data.mojang.com/v1/objects/" + Sha1(jar) + "/client.jar";
            files[Local(jarUrl)] = jar;
            files["/version/" + id + "/client"] = jar;

            List<object> libraries = new List<object>();
            foreach (object lib in Arr(Get(v, "libraries")))
                libraries.Add(Library(lib as Dictionary<string, object> ?? new Dictionary<string, object> { { "name", lib } }));
            // The only launch field is mainClass, the same for every version; official version
            // JSON also carries launch arguments, as arguments or minecraftArguments.
            Dictionary<string, object> root = new Dictionary<string, object>
            {
                { "id", id }, { "type", Str(v, "type") }, { "releaseTime", Str(v, "releaseTime") },
                { "mainClass", "net.minecraft.client.main.Main" },
                { "downloads", new Dictionary<string, object> { { "client", Download(jar, jarUrl, null) } } },
                { "libraries", libraries }
            };

            object[] assets = Arr(Get(v, "assets"));
            if (assets.Length > 0)
            {
                Dictionary<string, object> objects = new Dictionary<string, object>();
                foreach (object a in assets)
                {
                    byte[] b = Make((string)a);
                    string hash = Sha1(b);
                    files["/assets/" + hash.Substring(0, 2) + "/" + hash] = b;
                    objects[(string)a] = new Dictionary<string, object> { { "hash", hash }, { "size", b.Length } };
                }
                string indexId = Str(v, "assetIndex", id);
                byte[] index = Json(new Dictionary<string, object> { { "objects", objects } });
                string indexUrl = "https://piston-meta.mojang.com/v1/packages/" + Sha1(index) + "/" + indexId + ".json";
                files[Local(indexUrl)] = index;
                Dictionary<string, object> assetIndex = Download(index, indexUrl, null);
                assetIndex["id"] = indexId;
                root["assetIndex"] = assetIndex;
                root["assets"] = indexId;
            }
            return root;
        }

        /// <summary>
        /// A catalogue library lists its name, and may list rules, classifiers (served under
        /// downloads.classifiers) or an old natives map (served as it is, with no downloads).
        /// </summary>
        private Dictionary<string, object> Library(Dictionary<string, object> lib)
        {
            string name = Str(lib, "name");
            Dictionary<string, object> result = new Dictionary<string, object> { { "name", name } };
            Dictionary<string, object> downloads = new Dictionary<string, object>();
            Dictionary<string, object> natives = Get(lib, "natives") as Dictionary<string, object>;
            object[] classifiers = Arr(Get(lib, "classifiers"));
            if (classifiers.Length > 0)
            {
                Dictionary<string, object> map = new Dictionary<string, object>();
                foreach (object c in classifiers)
                    map[(string)c] = Artifact(MavenPath(name, (string)c));
                downloads["classifiers"] = map;
            }
            else if (natives == null)
            {
                downloads["artifact"] = Artifact(MavenPath(name, null));
            }
            if (natives != null)
            {
                result["natives"] = natives;
                foreach (object c in natives.Values)
                    foreach (string arch in new[] { "32", "64" })
                        Artifact(MavenPath(name, ((string)c).Replace("${arch}", arch)));
            }
            if (downloads.Count > 0) result["downloads"] = downloads;
            if (lib.ContainsKey("rules")) result["rules"] = lib["rules"];
            return result;
        }

        private Dictionary<string, object> Artifact(string path)
        {
            byte[] b = Make(path);
            string url = "https://libraries.minecraft.net/" + path;
            files[Local(url)] = b;
            return Download(b, url, path);
        }

        /// <summary>group:artifact:version[:classifier] to group/path/artifact/version/artifact-version[-classifier].jar</summary>
        private static string MavenPath(string name, string classifier)
        {
            string[] p = name.Split(':');
            if (classifier == null && p.Length > 3) classifier = p[3];
            return p[0].Replace('.', '/') + "/" + p[1] + "/" + p[2] + "/" + p[1] + "-" + p[2] + (classifier == null ? "" : "-" + classifier) + ".jar";
        }

        private static Dictionary<string, object> Download(byte[] b, string url, string path)
        {
            Dictionary<string, object> d = new Dictionary<string, object> { { "sha1", Sha1(b) }, { "size", b.Length }, { "url", url } };
            if (path != null) d["path"] = path;
            return d;
        }

        // ========== MCIM (Modrinth v2) ==========

        private void AddProjects(object[] projects)
        {
            foreach (object p in projects)
            {
                string pid = Str(p, "id");
                // icon_url is always an empty string here, while Modrinth hits give a project's
                // icon link when it has one.
                hits.Add(new Dictionary<string, object>
                {
                    { "project_id", pid }, { "slug", Str(p, "slug") }, { "title", Str(p, "title") },
                    { "author", Str(p, "author") }, { "description", Str(p, "description") },
                    { "project_type", Str(p, "type") }, { "downloads", Convert.ToInt64(Get(p, "downloads")) }, { "icon_url", "" }
                });
                List<object> versions = new List<object>();
                foreach (object v in Arr(Get(p, "versions")))
                {
                    string vid = Str(v, "id");
                    int primary = Convert.ToInt32(Get(v, "primary") ?? 0);
                    List<object> fileList = new List<object>();
                    foreach (object f in Arr(Get(v, "files")))
                    {
                        byte[] b = Make(pid + "/" + vid + "/" + f);
                        string url = "https://cdn.modrinth.com/data/" + pid + "/versions/" + vid + "/" + f;
                        files[Local(url)] = b;
                        // Only a sha1 hash is listed; Modrinth version files carry both sha1 and
                        // sha512.
                        fileList.Add(new Dictionary<string, object>
                        {
                            { "hashes", new Dictionary<string, object> { { "sha1", Sha1(b) } } }, { "url", url },
                            { "filename", f }, { "primary", fileList.Count == primary }, { "size", b.Length }
                        });
                    }
                    versions.Add(new Dictionary<string, object>
                    {
                        { "id", vid }, { "project_id", pid }, { "version_number", Str(v, "number") },
                        { "version_type", Str(v, "type") }, { "game_versions", Arr(Get(v, "game_versions")) },
                        { "loaders", Arr(Get(v, "loaders")) }, { "files", fileList }
                    });
                }
                files["/modrinth/v2/project/" + pid + "/version"] = Json(versions);
            }
        }

        /// <summary>
        /// Keeps the hits whose type is named by a project_type facet (any, if none is) and whose
        /// title, slug or description holds the query in any case; most downloaded first.
        /// </summary>
        private byte[] Search(Dictionary<string, string> q)
        {
            string query = q.ContainsKey("query") ? q["query"].Trim() : "";
            int limit;
            // limit has no upper bound here, while Modrinth accepts at most 100.
            if (!q.ContainsKey("limit") || !int.TryParse(q["limit"], out limit)) limit = 10;
            List<string> types = new List<string>();
            // Every project_type facet, from any group, is ORed together, and all other facets are
            // ignored; Modrinth ORs the facets within a group and ANDs the groups.
            if (q.ContainsKey("facets"))
                foreach (object group in Arr(Ser.DeserializeObject(q["facets"])))
                    foreach (object facet in Arr(group))
                        if (Convert.ToString(facet).StartsWith("project_type:"))
                            types.Add(Convert.ToString(facet).Substring("project_type:".Length));
            // The query is matched as a plain substring, and the hits are always ordered by
            // downloads, while Modrinth runs a full-text search whose default index is relevance.
            List<Dictionary<string, object>> found = hits
                .Where(h => types.Count == 0 || types.Contains((string)h["project_type"]))
                .Where(h => query == "" || new[] { "title", "slug", "description" }
                    .Any(k => ((string)h[k]).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderByDescending(h => (long)h["downloads"])
                .ToList();
            // offset is always 0 because any offset parameter is ignored, unlike Modrinth, which
            // skips that many hits.
            return Json(new Dictionary<string, object>
            {
                { "hits", found.Take(limit).ToList() }, { "offset", 0 }, { "limit", limit }, { "total_hits", found.Count }
            });
        }

        private static Dictionary<string, string> ParseQuery(string query)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            foreach (string pair in query.Split('&'))
            {
                int i = pair.IndexOf('=');
                if (i > 0) d[Uri.UnescapeDataString(pair.Substring(0, i))] = Uri.UnescapeDataString(pair.Substring(i + 1).Replace('+', ' '));
            }
            return d;
        }

        // ========== helpers ==========

        /// <summary>
        /// Bytes made from a name: numbered lines of the name, 1 KB to about 48 KB long, the length
        /// fixed by a hash of the name.
        /// </summary>
        public static byte[] Make(string name)
        {
            uint h = 2166136261;
            foreach (char c in name) h = (h ^ c) * 16777619;
            int size = 1024 + (int)(h % 48000);
            StringBuilder sb = new StringBuilder(size + 128);
            for (int i = 0; sb.Length < size; i++) sb.Append(name).Append(" #").Append(i).Append('\n');
            return Encoding.UTF8.GetBytes(sb.ToString(0, size));
        }

        public static string Sha1(byte[] b)
        {
            using (SHA1 sha = SHA1.Create())
                return string.Concat(sha.ComputeHash(b).Select(x => x.ToString("x2")));
        }

        /// <summary>The path on this server of an official URL, as the mirror lays it out.</summary>
        private static string Local(string url)
        {
            Uri u = new Uri(url);
            string prefix;
            HostPaths.TryGetValue(u.Host, out prefix);
            return prefix + Uri.UnescapeDataString(u.AbsolutePath);
        }

        private static byte[] Json(object o)
        {
            return Encoding.UTF8.GetBytes(Ser.Serialize(o));
        }

        private static object Get(object node, string key)
        {
            Dictionary<string, object> d = node as Dictionary<string, object>;
            return d != null && d.ContainsKey(key) ? d[key] : null;
        }

        private static object[] Arr(object node)
        {
            return node as object[] ?? new object[0];
        }

        private static string Str(object node, string key, string dflt = "")
        {
            return Convert.ToString(Get(node, key) ?? dflt);
        }
    }
}

/*
 * Builds download job lists for the base game from the BMCLAPI mirror. GetVersions reads the
 * version manifest into McVersion records. BuildFileList fetches one version's JSON, saves it
 * under versions, and turns it into DlItem entries: the client jar, the libraries that apply to
 * Windows, and optionally the asset index and every asset object. Libraries pass through
 * RulesAllow and RuleMatches, and every server-supplied relative path goes through UnderDir so no
 * entry can point outside its target folder. Only the version JSON and the asset index are fetched
 * here; everything else is left to DownloadEngine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

namespace PclPglDownloader
{
    public class McVersion
    {
        public string Id;
        public string Type;       // release / snapshot / old_beta / old_alpha
        public string ReleaseTime;
        public string Url;

        /// <summary>
        /// Maps manifest type codes to display text; unknown codes are shown as they are.
        /// </summary>
        public string TypeText
        {
            get
            {
                switch (Type)
                {
                    case "release": return "正式版";
                    case "snapshot": return "快照";
                    case "old_beta": return "远古 Beta";
                    case "old_alpha": return "远古 Alpha";
                    default: return Type;
                }
            }
        }
    }

    /// <summary>原版 Minecraft 下载：版本清单、文件清单、资源索引。</summary>
    public static class Vanilla
    {
        public static readonly string ManifestUrl = Http.Bmclapi + "/mc/game/version_manifest_v2.json";

        /// <summary>
        /// The token is checked only between entries; the manifest request itself goes through the
        /// blocking GetJson and cannot be cancelled. A manifest without a versions array gives an
        /// empty list.
        /// </summary>
        public static List<McVersion> GetVersions(CancellationToken ct = default(CancellationToken))
        {
            object manifest = Http.GetJson(ManifestUrl);
            List<McVersion> list = new List<McVersion>();
            object[] arr = Http.Arr(Http.Sub(manifest, "versions"));
            if (arr == null) return list;
            foreach (object node in arr)
            {
                ct.ThrowIfCancellationRequested();
                McVersion v = new McVersion();
                // Str returns an empty string for missing fields, so these fields are never null.
                v.Id = Http.Str(node, "id");
                v.Type = Http.Str(node, "type");
                v.ReleaseTime = Http.Str(node, "releaseTime");
                v.Url = Http.Str(node, "url");
                list.Add(v);
            }
            return list;
        }

        /// <summary>
        /// 构建某个版本需要的全部文件。
        /// withLibraries=false 时只下客户端核心。
        /// </summary>
        public static List<DlItem> BuildFileList(string versionId, string mcDir, bool withLibraries, bool withAssets, Action<string> log, CancellationToken ct)
        {
            // Jobs are returned in the order core, libraries, assets. With both flags false only
            // the client jar is listed. The version folder and JSON are written right away, even
            // if the caller cancels later.
            List<DlItem> items = new List<DlItem>();
            string versionDir = Path.Combine(mcDir, "versions", versionId);
            Directory.CreateDirectory(versionDir);

            if (log != null) log("读取版本信息：" + versionId);
            string json = Http.GetString(Http.Bmclapi + "/version/" + versionId + "/json");
            // The JSON is written before parsing, so a document that then fails to parse is still
            // left on disk.
            File.WriteAllText(Path.Combine(versionDir, versionId + ".json"), json, new System.Text.UTF8Encoding(false));

            // A separate serializer with only the length limit raised; the shared one in Http is
            // not used here.
            JavaScriptSerializer ser = new JavaScriptSerializer();
            ser.MaxJsonLength = int.MaxValue;
            object root = ser.DeserializeObject(json);
            if (root == null) throw new Exception("版本 JSON 解析失败");

            // 1. 客户端核心（游戏主 JAR）
            object client = Http.Sub(Http.Sub(root, "downloads"), "client");
            // Without a downloads.client entry, the jar is taken from the mirror's per-version
            // client endpoint with no hash or size. IsValid will then accept any non-empty file
            // already at that path.
            if (client != null)
            {
                string url = Http.Mirror(Http.Str(client, "url"));
                long size = Http.Long(client, "size", -1);
                string sha1 = Http.Str(client, "sha1");
                items.Add(new DlItem(url, Path.Combine(versionDir, versionId + ".jar"), sha1, size, versionId + ".jar"));
                if (log != null) log("游戏核心：" + Http.FormatSize(size));
            }
            else
            {
                items.Add(new DlItem(Http.Bmclapi + "/version/" + versionId + "/client", Path.Combine(versionDir, versionId + ".jar"), null, -1, versionId + ".jar"));
            }

            // 2. 支持库
            if (withLibraries)
            {
                object[] libs = Http.Arr(Http.Sub(root, "libraries"));
                int nLib = 0;
                if (libs != null)
                {
                    foreach (object lib in libs)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Libraries whose rules do not allow this system are skipped before any of
                        // their files are counted.
                        if (!RulesAllow(lib)) continue;
                        nLib += AddLibrary(items, lib, mcDir);
                    }
                }
                if (log != null) log("支持库：" + nLib + " 个文件");
            }

            // 3. 资源索引 + 资源对象
            if (withAssets)
            {
                object idx = Http.Sub(root, "assetIndex");
                if (idx != null)
                {
                    string id = Http.Str(idx, "id");
                    string url = Http.Mirror(Http.Str(idx, "url"));
                    string sha1 = Http.Str(idx, "sha1");
                    // The index id comes from the JSON. An id that would resolve outside
                    // assets/indexes aborts the whole list with an exception instead of being
                    // skipped.
                    string idxPath = UnderDir(Path.Combine(mcDir, "assets", "indexes"), id + ".json");
                    if (idxPath == null) throw new Exception("资源索引名称无效：" + id);
                    // The index is listed as a job even though it is also written below. The job
                    // carries its hash, so DownloadEngine skips it when the written file matches.
                    items.Add(new DlItem(url, idxPath, sha1, Http.Long(idx, "size", -1), "资源索引 " + id));

                    // This is a blocking fetch, so cancellation takes effect only after the
                    // request ends.
                    string assetsJson = Http.GetString(url);
                    Directory.CreateDirectory(Path.GetDirectoryName(idxPath));
                    File.WriteAllText(idxPath, assetsJson, new System.Text.UTF8Encoding(false));
                    object assetsRoot = ser.DeserializeObject(assetsJson);
                    Dictionary<string, object> objects = Http.Obj(Http.Sub(assetsRoot, "objects"));
                    int nAsset = 0;
                    if (objects != null)
                    {
                        foreach (KeyValuePair<string, object> kv in objects)
                        {
                            ct.ThrowIfCancellationRequested();
                            object entry = kv.Value;
                            string hash = Http.Str(entry, "hash");
                            long size = Http.Long(entry, "size", -1);
                            // Objects are stored under the first two characters of their hash, so
                            // hash a1b2c3 goes to objects/a1/a1b2c3. Hashes shorter than two
                            // characters are skipped.
                            if (hash.Length < 2) continue;
                            string sub = hash.Substring(0, 2);
                            string local = UnderDir(Path.Combine(mcDir, "assets", "objects"), sub + "/" + hash);
                            if (local == null) continue;
                            // The hash doubles as the expected SHA1, so every asset is verified.
                            // The URL is built on the mirror directly rather than taken from the
                            // index.
                            items.Add(new DlItem(Http.Bmclapi + "/assets/" + sub + "/" + hash, local, hash, size, "资源 " + kv.Key));
                            nAsset++;
                        }
                    }
                    if (log != null) log("资源对象：" + nAsset + " 个文件");
                }
            }

            return items;
        }

        private static int AddLibrary(List<DlItem> items, object lib, string mcDir)
        {
            int n = 0;
            object downloads = Http.Sub(lib, "downloads");
            object artifact = Http.Sub(downloads, "artifact");
            if (artifact != null)
            {
                string path = Http.Str(artifact, "path");
                // An empty path is treated as unusable and the artifact is skipped.
                string local = path == "" ? null : UnderDir(Path.Combine(mcDir, "libraries"), path);
                if (local != null)
                {
                    items.Add(new DlItem(Http.Mirror(Http.Str(artifact, "url")), local, Http.Str(artifact, "sha1"), Http.Long(artifact, "size", -1), Path.GetFileName(local)));
                    n++;
                }
            }
            // 带 natives 分类的库
            Dictionary<string, object> classifiers = Http.Obj(Http.Sub(downloads, "classifiers"));
            if (classifiers != null)
            {
                foreach (KeyValuePair<string, object> kv in classifiers)
                {
                    // Keys are matched by substring, so any classifier whose key contains windows
                    // in any case adds a file.
                    if (kv.Key.IndexOf("windows", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    object c = kv.Value;
                    string path = Http.Str(c, "path");
                    if (path == "") continue;
                    string local = UnderDir(Path.Combine(mcDir, "libraries"), path);
                    if (local == null) continue;
                    items.Add(new DlItem(Http.Mirror(Http.Str(c, "url")), local, Http.Str(c, "sha1"), Http.Long(c, "size", -1), Path.GetFileName(local)));
                    n++;
                }
                // When a classifiers map exists, the natives map is never consulted, even if no
                // key matched.
                return n;
            }
            Dictionary<string, object> natives = Http.Obj(Http.Sub(lib, "natives"));
            if (natives != null)
            {
                string cls = Http.Str(natives, "windows");
                if (cls != "")
                {
                    // ${arch} is replaced by the OS bitness, so natives-windows-${arch} becomes
                    // natives-windows-64 on a 64-bit system.
                    cls = cls.Replace("${arch}", Environment.Is64BitOperatingSystem ? "64" : "32");
                    string[] parts = Http.Str(lib, "name").Split(':');
                    if (parts.Length >= 3)
                    {
                        // Rebuilds the Maven path from group:artifact:version. For example,
                        // a.b:c:1.0 with natives-windows gives
                        // a/b/c/1.0/c-1.0-natives-windows.jar. No hash or size is known for this
                        // file.
                        string rel = parts[0].Replace('.', '/') + "/" + parts[1] + "/" + parts[2] + "/" + parts[1] + "-" + parts[2] + "-" + cls + ".jar";
                        string local = UnderDir(Path.Combine(mcDir, "libraries"), rel);
                        if (local != null)
                        {
                            items.Add(new DlItem(Http.Bmclapi + "/maven/" + rel, local, null, -1, parts[1] + "-" + cls));
                            n++;
                        }
                    }
                }
            }
            return n;
        }

        /// <summary>把相对路径接到 baseDir 下；结果落在 baseDir 之外或无效时返回 null。</summary>
        private static string UnderDir(string baseDir, string rel)
        {
            try
            {
                // Forward slashes become the platform separator. An absolute rel makes
                // Path.Combine return rel itself, and the prefix check below then rejects it.
                string path = Path.Combine(baseDir, rel.Replace('/', Path.DirectorySeparatorChar));
                // The trailing separator keeps a sibling folder with the same prefix, such as
                // libraries2, from passing as inside libraries.
                string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(path);
                // Returns the combined path rather than the normalised one; the comparison ignores
                // case.
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? path : null;
            }
            catch
            {
                // Invalid characters and other path errors also give null.
                return null;
            }
        }

        /// <summary>按规则判断是否需要下载（只关心 Windows）。</summary>
        private static bool RulesAllow(object lib)
        {
            object[] rules = Http.Arr(Http.Sub(lib, "rules"));
            // A library with no rules always applies.
            if (rules == null || rules.Length == 0) return true;
            bool result = false;
            bool anyAllow = false;
            foreach (object r in rules)
                if (Http.Str(r, "action") == "allow") anyAllow = true;
            // Each matching rule overrides result, so the last matching rule wins. Example on
            // Windows with [allow, disallow os=osx]: the start value is false, the first rule
            // matches and gives true, and the second does not match, so the result stays true.
            result = !anyAllow; // 规则里只有 disallow 时默认允许
            foreach (object rule in rules)
            {
                if (!RuleMatches(rule)) continue;
                result = Http.Str(rule, "action") == "allow";
            }
            return result;
        }

        private static bool RuleMatches(object rule)
        {
            // A rule with no os block matches every system. os.name must be empty or windows, and
            // an arch of x86 or x86_64 must agree with the OS bitness.
            Dictionary<string, object> os = Http.Obj(Http.Sub(rule, "os"));
            if (os != null)
            {
                string name = Http.Str(os, "name");
                if (name != "" && name != "windows") return false;
                string arch = Http.Str(os, "arch");
                bool x64 = Environment.Is64BitOperatingSystem;
                if (arch == "x86" && x64) return false;
                if (arch == "x86_64" && !x64) return false;
            }
            // A rule that depends on features never matches, so it neither allows nor denies.
            if (Http.Obj(Http.Sub(rule, "features")) != null)
                return false;
            return true;
        }
    }
}

/*
 * Searches projects and lists their downloadable files through the MCIM mirror of the Modrinth v2
 * API. Search builds a query URL with a project-type facet and maps each hit to a ModProject.
 * GetFiles takes a project id from such a result, reads its version list, picks one file per
 * version and rewrites that file's URL to the mirror. Both calls block and let HTTP and JSON
 * errors propagate; a missing array gives an empty list.
 */
using System;
using System.Collections.Generic;

namespace PclPglDownloader
{
    public class ModProject
    {
        public string Id;
        public string Slug;
        public string Title;
        public string Author;
        public string Description;
        public string ProjectType;
        public long Downloads;
        public string IconUrl;

        public string DownloadText
        {
            get
            {
                // At most one decimal: 1250000 gives 1.3M and 999 stays 999. 999950 gives 1000k,
                // because the k branch rounds up without moving to M.
                if (Downloads >= 1000000) return (Downloads / 1000000.0).ToString("0.#") + "M";
                if (Downloads >= 1000) return (Downloads / 1000.0).ToString("0.#") + "k";
                return Downloads.ToString();
            }
        }
    }

    public class ModFile
    {
        public string VersionId;
        public string VersionName;
        public string FileName;
        public string Url;
        public long Size;
        public string GameVersions = "";
        public string Loaders = "";
        public string VersionType = "";
    }

    /// <summary>
    /// 资源搜索接口。通过 MCIM（mod.mcimirror.top）的 Modrinth 镜像访问。
    /// </summary>
    public static class Modrinth
    {
        public static readonly string ApiBase = Http.Mcim + "/modrinth/v2";

        public static List<ModProject> Search(string query, string projectType, int limit = 30)
        {
            // facets 是 JSON 编码的筛选条件
            string facets = "[[" + Quote("project_type:" + projectType) + "]]";
            // A null query is sent as empty, which lists results across the whole type.
            string url = ApiBase + "/search?query=" + Uri.EscapeDataString(query ?? "") + "&limit=" + limit
                + "&index=relevance&facets=" + Uri.EscapeDataString(facets);
            object root = Http.GetJson(url);
            List<ModProject> list = new List<ModProject>();
            object[] hits = Http.Arr(Http.Sub(root, "hits"));
            if (hits == null) return list;
            foreach (object hit in hits)
            {
                ModProject m = new ModProject();
                m.Id = Http.Str(hit, "project_id");
                m.Slug = Http.Str(hit, "slug");
                m.Title = Http.Str(hit, "title");
                m.Author = Http.Str(hit, "author");
                m.Description = Http.Str(hit, "description");
                m.ProjectType = Http.Str(hit, "project_type");
                // The download count defaults to 0 when absent or not numeric.
                m.Downloads = Http.Long(hit, "downloads", 0);
                m.IconUrl = Http.Str(hit, "icon_url");
                list.Add(m);
            }
            return list;
        }

        public static List<ModFile> GetFiles(string projectId)
        {
            string url = ApiBase + "/project/" + Uri.EscapeDataString(projectId) + "/version";
            object root = Http.GetJson(url);
            List<ModFile> list = new List<ModFile>();
            // The version endpoint returns a bare JSON array, so the root itself is read as the
            // array; an object root gives an empty list.
            object[] versions = Http.Arr(root);
            if (versions == null) return list;
            foreach (object v in versions)
            {
                object[] files = Http.Arr(Http.Sub(v, "files"));
                // Versions without files are skipped, so the result can be shorter than the
                // version list.
                if (files == null || files.Length == 0) continue;
                object chosen = null;
                foreach (object f in files)
                {
                    object primary = Http.Sub(f, "primary");
                    // The file flagged primary wins. Only a real boolean true counts; otherwise
                    // the first file is used.
                    if (primary is bool && (bool)primary) { chosen = f; break; }
                }
                if (chosen == null) chosen = files[0];
                ModFile mf = new ModFile();
                mf.VersionId = Http.Str(v, "id");
                mf.VersionName = Http.Str(v, "version_number");
                mf.FileName = Http.Str(chosen, "filename");
                mf.Url = Http.MirrorModrinth(Http.Str(chosen, "url"));
                // -1 marks an unknown size, which FormatSize prints as a dash and DownloadEngine
                // leaves unchecked.
                mf.Size = Http.Long(chosen, "size", -1);
                mf.VersionType = Http.Str(v, "version_type");
                object[] gv = Http.Arr(Http.Sub(v, "game_versions"));
                object[] ld = Http.Arr(Http.Sub(v, "loaders"));
                // Arrays are flattened to comma-separated text, e.g. "1.20.1, 1.20.2".
                mf.GameVersions = gv == null ? "" : string.Join(", ", Array.ConvertAll(gv, delegate(object x) { return Convert.ToString(x); }));
                mf.Loaders = ld == null ? "" : string.Join(", ", Array.ConvertAll(ld, delegate(object x) { return Convert.ToString(x); }));
                list.Add(mf);
            }
            return list;
        }

        private static string Quote(string s)
        {
            // Backslashes are escaped before quotes, so the backslashes added for quotes are not
            // doubled again.
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}

/*
 * Runs either a headless self-test or the windowed app. With --selftest as the first argument,
 * optionally followed by --full, SelfTest checks the data paths in order: version manifest, three
 * mirror searches, one project's file list, one real file download, and the 1.21.4 file list. A
 * real parallel download of that list runs only in full mode. Every step appends to one shared
 * StringBuilder through the log delegate, and the last failing check sets the exit code. The
 * report is written beside the executable before the process exits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace PclPglDownloader
{
    public static class Program
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        public static void Main(string[] args)
        {
            // Both arguments are matched case-insensitively. Only the first argument selects
            // self-test and only the second selects full mode, so "--full" on its own just starts
            // the window.
            if (args.Length > 0 && args[0].Equals("--selftest", StringComparison.OrdinalIgnoreCase))
            {
                SelfTest(args.Length > 1 && args[1].Equals("--full", StringComparison.OrdinalIgnoreCase));
                return;
            }

            // A failing DPI call is swallowed so the window still opens; it is made before any
            // form is created.
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(args));
        }

        /// <summary>
        /// 纯文本自检：不弹窗。验证清单解析 / 资源搜索 / 文件下载 三条数据通路。
        /// </summary>
        private static void SelfTest(bool full = false)
        {
            StringBuilder sb = new StringBuilder();
            // The log delegate only appends to the report buffer and nothing goes to a console, so
            // the output can be read only in selftest.txt.
            Action<string> log = delegate(string s) { sb.AppendLine(s); };
            // code ends up holding the number of the last failed check, because each later failure
            // overwrites it. 0 means every check passed and 99 marks an exception that stopped the
            // run.
            int code = 0;
            try
            {
                log("== 1. 版本清单（BMCLAPI） ==");
                List<McVersion> versions = Vanilla.GetVersions(System.Threading.CancellationToken.None);
                log("版本总数：" + versions.Count);
                foreach (McVersion v in versions.Take(5))
                    log("  " + v.Id + "  " + v.TypeText + "  " + v.ReleaseTime);
                // Fewer than ten versions is taken as a broken or truncated manifest.
                if (versions.Count < 10) code = 1;

                log("== 2. 光影搜索（MCIM / Modrinth） ==");
                List<ModProject> shaders = Modrinth.Search("complementary", "shader", 3);
                foreach (ModProject m in shaders)
                    log("  " + m.Title + " / " + m.Author + " / 下载 " + m.DownloadText);
                if (shaders.Count == 0) code = 2;

                log("== 3. 资源包搜索 ==");
                // An empty query lists the top projects of the type, so the check is only that
                // something came back.
                List<ModProject> packs = Modrinth.Search("", "resourcepack", 3);
                foreach (ModProject m in packs)
                    log("  " + m.Title + " / " + m.Author);
                if (packs.Count == 0) code = 3;

                log("== 4. 整合包搜索 ==");
                List<ModProject> modpacks = Modrinth.Search("", "modpack", 3);
                foreach (ModProject m in modpacks)
                    log("  " + m.Title + " / " + m.Author);
                if (modpacks.Count == 0) code = 4;

                // Steps 5 and 6 depend on the first shader hit; with no hits they are skipped and
                // code stays 2.
                if (shaders.Count > 0)
                {
                    log("== 5. 光影文件列表 ==");
                    List<ModFile> files = Modrinth.GetFiles(shaders[0].Id);
                    foreach (ModFile f in files.Take(3))
                        log("  " + f.VersionName + "  " + f.FileName + "  " + Http.FormatSize(f.Size));
                    if (files.Count == 0) code = 5;

                    if (files.Count > 0)
                    {
                        log("== 6. 实际下载测试（取第 1 个文件） ==");
                        ModFile f = files[0];
                        string dir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "_selftest_dl");
                        System.IO.Directory.CreateDirectory(dir);
                        // GetFileName strips any directory part from the server-supplied name, so
                        // the file lands directly in _selftest_dl.
                        string path = System.IO.Path.Combine(dir, System.IO.Path.GetFileName(f.FileName));
                        List<DlItem> one = new List<DlItem>();
                        one.Add(new DlItem(f.Url, path, null, f.Size, f.FileName));
                        // One item on one thread with no hash. Success is judged only by the
                        // failed count and by the on-disk length matching the reported size.
                        int fail = DownloadEngine.RunAsync(one, 1, log, delegate { }, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                        // -1 stands for a missing file.
                        long got = System.IO.File.Exists(path) ? new System.IO.FileInfo(path).Length : -1;
                        log("下载结果 failed=" + fail + "，文件大小=" + got + " 字节（期望 " + f.Size + "）");
                        if (fail != 0 || got != f.Size) code = 6;
                    }
                }

                log("== 7. 原版文件清单（仅支持库，1.21.4） ==");
                string mcDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "_selftest_mc");
                System.IO.Directory.CreateDirectory(mcDir);
                // Libraries on, assets off. This already fetches the version JSON over the network
                // and writes it under _selftest_mc.
                List<DlItem> vanilla = Vanilla.BuildFileList("1.21.4", mcDir, true, false, log, System.Threading.CancellationToken.None);
                log("需要下载：" + vanilla.Count + " 个文件");
                long vanillaBytes = 0;
                foreach (DlItem d in vanilla)
                    if (d.Size > 0) vanillaBytes += d.Size;
                log("预计体积：" + Http.FormatSize(vanillaBytes));
                // Fewer than 20 entries means the library list was not read.
                if (vanilla.Count < 20) code = 7;

                if (full)
                {
                    log("== 8. 原版实际下载（核心 + 支持库，1.21.4） ==");
                    System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                    // Progress is logged only at multiples of 20 finished items, e.g. 20/85 and
                    // 40/85. The final count appears only when the total is itself a multiple of
                    // 20.
                    int fail = DownloadEngine.RunAsync(vanilla, 16, log, delegate(int d, int total) { if (d % 20 == 0) log("  进度 " + d + "/" + total); }, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                    sw.Stop();
                    log("失败 " + fail + " 个，用时 " + sw.Elapsed.TotalSeconds.ToString("0.0") + " 秒");
                    int miss = 0;
                    foreach (DlItem d in vanilla)
                        if (!System.IO.File.Exists(d.Path)) miss++;
                    log("缺失文件：" + miss);
                    if (fail != 0 || miss != 0) code = 8;
                }
            }
            catch (Exception ex)
            {
                // Any exception ends all remaining steps, but the report is still written.
                log("异常：" + ex);
                code = 99;
            }
            log("== 结果代码：" + code + " ==");
            // UTF-8 without a byte order mark; each run overwrites the previous report.
            System.IO.File.WriteAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.txt"), sb.ToString(), new System.Text.UTF8Encoding(false));
            // The process ends here, so the return in Main after SelfTest is never reached and the
            // form never starts.
            Environment.Exit(code);
        }
    }
}

/*
 * Runs the program's data jobs against the StubServer that Stand starts before any test, which
 * every test class reaches through its OnStand base: reading the version list, building a
 * version's file list, the parallel download engine, and the Modrinth search and file lists. The
 * stub builds each file's bytes from its name, so the sha1 and size checks run over real content.
 * Stand.Hold delays a chosen stub answer past the client's 3-second timeout so that retries can be
 * tested. The last test runs the built program as a child process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PclPglDownloader.Tests
{
    /// <summary>The data jobs, through the program's own classes, against the stand-in mirror.</summary>
    public class JobTests : OnStand
    {
        [Fact]
        public void VersionList_ComesFromTheMirrorManifest()
        {
            // The list is read through the PGL_BMCLAPI root that Stand sets, so it comes from the
            // stub's version_manifest_v2.json; 13 entries are expected, with 1.21.4 first.
            List<McVersion> versions = Vanilla.GetVersions(CancellationToken.None);
            Assert.Equal(13, versions.Count);
            Assert.Equal("1.21.4", versions[0].Id);
            Assert.Equal("正式版", versions[0].TypeText);
            Assert.Equal("2024-12-03T10:12:57+00:00", versions[0].ReleaseTime);
            // Each of these three ids must map to its own type text; Single also fails if an id is
            // missing or listed twice.
            Assert.Equal(new[] { "快照", "远古 Beta", "远古 Alpha" },
                new[] { "24w46a", "b1.7.3", "a1.0.4" }.Select(id => versions.Single(v => v.Id == id).TypeText));
        }

        [Fact]
        public void FileList_HasCoreWindowsLibrariesBothNativesAndAssetObjects()
        {
            string mc = Stand.NewDir();
            List<DlItem> items = Vanilla.BuildFileList("1.21.4", mc, true, true, null, CancellationToken.None);

            // The client jar is expected first, and its piston-data URL is rewritten onto the
            // mirror root, where the stub stores the jar under /v1/objects/<sha1>/client.jar.
            Assert.Equal(Path.Combine(mc, "versions", "1.21.4", "1.21.4.jar"), items[0].Path);
            Assert.StartsWith(Http.Bmclapi + "/v1/objects/", items[0].Url);
            // Building the list already saves the version JSON beside the jar, before anything is
            // downloaded.
            Assert.True(File.Exists(Path.Combine(mc, "versions", "1.21.4", "1.21.4.json")));

            string[] libs = items.Where(d => d.Path.Contains(Path.DirectorySeparatorChar + "libraries" + Path.DirectorySeparatorChar))
                .Select(d => Path.GetFileName(d.Path)).ToArray();
            Assert.Equal(24, libs.Length);
            Assert.Contains("lwjgl-3.3.3-natives-windows.jar", libs);
            Assert.Contains("lwjgl-platform-2.9.4-natives-windows.jar", libs);
            // The twitch natives name holds ${arch}, which must become the word size of the OS;
            // the stub serves both the 32 and 64 variants.
            Assert.Contains("twitch-platform-6.5-natives-windows-" + (Environment.Is64BitOperatingSystem ? "64" : "32") + ".jar", libs);
            Assert.DoesNotContain(libs, f => f.Contains("linux") || f.Contains("macos") || f.Contains("osx"));
            Assert.DoesNotContain(libs, f => f.StartsWith("java-objc-bridge") || f.StartsWith("demo-extras"));
            Assert.All(items.Where(d => d.Path.Contains("libraries")), d => Assert.StartsWith(Http.Bmclapi + "/maven/", d.Url));

            // The index is named by the catalogue's assetIndex id, 19, not the version id, and its
            // sha1 matches the copy on disk, so building the list saved the index it fetched.
            DlItem index = items.Single(d => d.Path == Path.Combine(mc, "assets", "indexes", "19.json"));
            Assert.Equal(DownloadEngine.Sha1Of(index.Path), index.Sha1);
            // The index label starts like the object labels, hence the d != index exclusion.
            List<DlItem> objects = items.Where(d => d.Label.StartsWith("资源 ") && d != index).ToList();
            Assert.Equal(6, objects.Count);
            Assert.All(objects, d =>
            {
                Assert.Equal(Path.Combine(mc, "assets", "objects", d.Sha1.Substring(0, 2), d.Sha1), d.Path);
                Assert.Equal(Http.Bmclapi + "/assets/" + d.Sha1.Substring(0, 2) + "/" + d.Sha1, d.Url);
            });
            // 1 jar + 24 libraries + 1 index + 6 objects = 32 items.
            Assert.Equal(1 + 24 + 1 + 6, items.Count);
        }

        [Fact]
        public void FileList_WithoutLibrariesAndAssets_IsTheClientJarAlone()
        {
            List<DlItem> items = Vanilla.BuildFileList("1.21.4", Stand.NewDir(), false, false, null, CancellationToken.None);
            Assert.Equal("1.21.4.jar", Assert.Single(items).Label);
        }

        [Fact]
        public void UnknownVersion_FailsTheFileList()
        {
            // The stub answers 404 for any path it never stored, and that is expected to surface
            // as HttpRequestException rather than as a shorter list.
            Assert.Throws<HttpRequestException>(() => Vanilla.BuildFileList("9.9.9", Stand.NewDir(), true, true, null, CancellationToken.None));
        }

        [Fact]
        public async Task ParallelDownload_ChecksSha1_SkipsValidFiles_ReplacesStaleOnes()
        {
            string mc = Stand.NewDir();
            List<DlItem> items = Vanilla.BuildFileList("1.21.4", mc, true, true, null, CancellationToken.None);
            // A valid file already in place is skipped: its time stays as set.
            DlItem core = items[0];
            Directory.CreateDirectory(Path.GetDirectoryName(core.Path));
            File.WriteAllBytes(core.Path, await Http.Client.GetByteArrayAsync(core.Url));
            DateTime old = new DateTime(2001, 1, 1);
            // A fixed old write time shows later whether the file was rewritten.
            File.SetLastWriteTime(core.Path, old);
            // A stale file of the wrong length is downloaded again.
            DlItem stale = items[1];
            Directory.CreateDirectory(Path.GetDirectoryName(stale.Path));
            // Five bytes can never match a stub file, whose length is at least 1024, so the size
            // check alone flags it.
            File.WriteAllText(stale.Path, "stale");
            // A wrong sha1 fails its item and leaves no file; so does a path the mirror lacks.
            string bad = Path.Combine(mc, "bad.jar");
            string missing = Path.Combine(mc, "missing.jar");
            // items is copied, so the two extra jobs stay out of the list that is checked
            // afterwards.
            List<DlItem> jobs = new List<DlItem>(items)
            {
                new DlItem(items[2].Url, bad, new string('0', 40), items[2].Size, "bad"),
                new DlItem(Http.Bmclapi + "/maven/no/such/1/such-1.jar", missing, null, -1, "missing")
            };
            List<string> log = new List<string>();
            int calls = 0;

            // Up to 16 downloads at once; the log callback locks and the progress callback uses
            // Interlocked because both are called from several tasks.
            int failed = await DownloadEngine.RunAsync(jobs, 16, s => { lock (log) log.Add(s); }, (d, t) => Interlocked.Increment(ref calls), CancellationToken.None);

            Assert.Equal(2, failed);
            // Progress is reported once for every job, skipped and failed ones included: 32 + 2 =
            // 34.
            Assert.Equal(jobs.Count, calls);
            Assert.False(File.Exists(bad) || File.Exists(bad + ".pgltmp") || File.Exists(missing));
            Assert.Contains(log, s => s.StartsWith("失败：bad") && s.Contains("SHA1"));
            Assert.Equal(old, File.GetLastWriteTime(core.Path));
            Assert.All(items.Where(d => !string.IsNullOrEmpty(d.Sha1)), d => Assert.Equal(d.Sha1, DownloadEngine.Sha1Of(d.Path)));
            // FileInfo.Length throws for an absent file, so this also checks that every item,
            // including those without a sha1, exists.
            Assert.All(items, d => Assert.True(new FileInfo(d.Path).Length > 0, d.Path));
        }

        [Fact]
        public async Task ATimedOutAnswer_IsTriedAgain_NotTakenForCancellation()
        {
            // The first manifest answer is held for up to 20 seconds, far past the 3-second
            // timeout, so the list loads only if the program retries after a timeout instead of
            // treating it as a cancellation.
            ManualResetEventSlim held = Stand.Hold("/mc/game/version_manifest_v2.json");
            try { Assert.Equal(13, Vanilla.GetVersions(CancellationToken.None).Count); }
            finally { held.Set(); }

            string jar = Path.Combine(Stand.NewDir(), "client.jar");
            held = Stand.Hold("/version/1.21.4/client");
            // The same check for the engine: one job, one worker, no callbacks; zero failures
            // means the retry succeeded.
            try { Assert.Equal(0, await DownloadEngine.RunAsync(new[] { new DlItem(Http.Bmclapi + "/version/1.21.4/client", jar) }, 1, null, null, CancellationToken.None)); }
            finally { held.Set(); }
            Assert.True(File.Exists(jar));
        }

        [Fact]
        public void Search_FiltersByTypeAndKeyword_MostDownloadedFirst()
        {
            Assert.Equal(new[] { "Complementary Glow", "Soft Lite" },
                Modrinth.Search("complementary", "shader", 40).Select(m => m.Title));
            Assert.Empty(Modrinth.Search("complementary", "resourcepack", 40));
            // A non-ASCII query must reach the stub intact through query-string encoding.
            Assert.Equal("Pixel Plus 32x", Assert.Single(Modrinth.Search("像素", "resourcepack", 40)).Title);
            // An empty query with limit 1 keeps only the most downloaded modpack.
            ModProject top = Assert.Single(Modrinth.Search("", "modpack", 1));
            Assert.Equal("skyPck07", top.Id);
            Assert.Equal("cloudkeep", top.Author);
            Assert.Equal(312000, top.Downloads);
        }

        [Fact]
        public async Task ProjectFiles_ChoosePrimaryFile_OnTheMirrorRoot_SkipEmptyVersions()
        {
            List<ModFile> files = Modrinth.GetFiles("cmpGlow1");
            Assert.Equal(new[] { "r5.2", "r5.1" }, files.Select(f => f.VersionName));
            ModFile f0 = files[0];
            Assert.Equal("ComplementaryGlow_r5.2.zip", f0.FileName);
            // cdn.modrinth.com maps to no prefix, so file URLs sit directly under the MCIM root.
            Assert.Equal(Http.Mcim + "/data/cmpGlow1/versions/cgR52a01/ComplementaryGlow_r5.2.zip", f0.Url);
            Assert.Equal("1.21.4, 1.21.3", f0.GameVersions);
            Assert.Equal("iris, optifine", f0.Loaders);
            // The reported size must equal the number of bytes actually served.
            Assert.Equal(f0.Size, (await Http.Client.GetByteArrayAsync(f0.Url)).Length);
            Assert.Throws<HttpRequestException>(() => Modrinth.GetFiles("no-such-project"));
        }

        [Fact]
        public void SelfTestFull_AsAProcess_ExitsZero()
        {
            string exe = Path.Combine(Stand.Dir, "PclPglDownloader.exe");
            // With UseShellExecute false, the child inherits this process's environment, including
            // the roots Stand set, so the self-test also runs against the stub.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" --selftest --full") { UseShellExecute = false };
            using (Process p = Process.Start(psi))
            {
                Assert.True(p.WaitForExit(180000), "selftest timed out");
                string report = File.ReadAllText(Path.Combine(Stand.Dir, "selftest.txt"));
                // The report is the assertion message, so a failing run shows what the self-test
                // wrote.
                Assert.True(p.ExitCode == 0, report);
                Assert.Contains("Complementary Glow", report);
                Assert.Contains("缺失文件：0", report);
            }
        }
    }
}

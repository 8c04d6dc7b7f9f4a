/*
 * Drives MainForm end to end. Each test builds a form on one shared WinForms UI thread and finds
 * controls by type, dock, anchor, column header or button text. It then sets or clicks them and
 * polls until labels and lists change, while the program talks to the StubServer through the roots
 * Stand sets. An exception in a script is carried back to the xUnit thread and rethrown there.
 * Stand.Hold delays chosen stub answers to test timeouts and answers that arrive late.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace PclPglDownloader.Tests
{
    /// <summary>The window's tabs as MainForm builds them, driven through the Controls tree under Xvfb.</summary>
    public class WindowTests : OnStand
    {
        [Fact]
        public void VanillaTab_LoadsTheList_AndTheTypeFilterChangesItsRows()
        {
            OnForm(new string[0], async form =>
            {
                VanillaPanel panel = All<VanillaPanel>(form).Single();
                ListView list = All<ListView>(panel).Single();
                await Until(() => list.Items.Count > 0, "the version list");
                // The default filter shows six of the 13 versions; index 1 narrows the list to
                // three and index 2 shows all of them.
                Assert.Equal(new[] { "1.21.4", "1.21.3", "1.20.1", "1.16.5", "1.12.2", "1.8.9" }, Ids(list));
                ComboBox filter = All<ComboBox>(panel).Single();
                // Setting SelectedIndex raises the change event at once, so the rows are checked
                // without polling.
                filter.SelectedIndex = 1;
                Assert.Equal(new[] { "24w46a", "24w14potato", "23w31a" }, Ids(list));
                filter.SelectedIndex = 2;
                Assert.Equal(13, list.Items.Count);
                Assert.True(list.Items[0].Selected);
            });
        }

        [Fact]
        public void VanillaTab_DownloadsAVersionWithLibrariesAndAssets()
        {
            string mc = Stand.NewDir();
            OnForm(new string[0], async form =>
            {
                VanillaPanel panel = All<VanillaPanel>(form).Single();
                ListView list = All<ListView>(panel).Single();
                await Until(() => list.Items.Count > 0, "the version list");
                All<TextBox>(panel).Single().Text = mc;
                // The status label is the one docked to the top.
                Label status = All<Label>(panel).Single(l => l.Dock == DockStyle.Top);
                Button(panel, "开始下载所选版本").PerformClick();
                await Until(() => status.Text.StartsWith("下载完成"), "the download");
                Assert.Contains("用时", status.Text);
            });
            // Rebuilding the list after the window closes gives the 32 paths to check; each of
            // them must now exist.
            List<DlItem> listed = Vanilla.BuildFileList("1.21.4", mc, true, true, null, CancellationToken.None);
            Assert.Equal(32, listed.Count);
            Assert.All(listed, d => Assert.True(File.Exists(d.Path), d.Path));
        }

        [Fact]
        public void ResourceTab_SearchesListsFilesAndDownloadsTheSelectedFile()
        {
            string dir = Stand.NewDir();
            OnForm(new string[0], async form =>
            {
                All<TabControl>(form).Single().SelectedIndex = 2;
                // Tab index 2 holds the second ResourcePanel in tree order.
                ResourcePanel panel = All<ResourcePanel>(form).ElementAt(1);
                // The query box has no right anchor and the folder box has one; that is how the
                // two are told apart.
                All<TextBox>(panel).Single(t => (t.Anchor & AnchorStyles.Right) == 0).Text = "glass";
                All<TextBox>(panel).Single(t => (t.Anchor & AnchorStyles.Right) != 0).Text = dir;
                Button(panel, "搜索资源包").PerformClick();
                ListView results = All<ListView>(panel).Single(l => l.Columns[0].Text == "名称");
                ListView files = All<ListView>(panel).Single(l => l.Columns[0].Text == "版本");
                // Files appear without a click on a result, so the panel is expected to select the
                // first hit by itself.
                await Until(() => files.Items.Count > 0, "the file list");
                Assert.Equal("Clear Glass", Assert.Single(results.Items.Cast<ListViewItem>()).Text);
                Assert.Equal("ClearGlass-2.2.zip", files.Items[0].SubItems[1].Text);
                Label status = All<Label>(panel).Single(l => l.Dock == DockStyle.Top);
                Button(panel, "下载选中文件").PerformClick();
                await Until(() => status.Text == "下载完成", "the download");
            });
            ModFile file = Modrinth.GetFiles("clrRes05")[0];
            Assert.Equal(file.Size, new FileInfo(Path.Combine(dir, "ClearGlass-2.2.zip")).Length);
        }

        [Fact]
        public void VanillaTab_TimedOutVersionJson_IsShownAsAFailure()
        {
            OnForm(new string[0], async form =>
            {
                VanillaPanel panel = All<VanillaPanel>(form).Single();
                await Until(() => All<ListView>(panel).Single().Items.Count > 0, "the version list");
                All<TextBox>(panel).Single().Text = Stand.NewDir();
                Label status = All<Label>(panel).Single(l => l.Dock == DockStyle.Top);
                // The first three requests for the version JSON are held, so each of them times
                // out at 3 seconds; the download must end as a failure, not a cancellation, within
                // the 30-second poll.
                ManualResetEventSlim held = Stand.Hold("/version/1.21.4/json", 3);
                try
                {
                    Button(panel, "开始下载所选版本").PerformClick();
                    await Until(() => status.Text == "下载失败" || status.Text == "已取消", "the download's end");
                }
                finally { held.Set(); }
                Assert.Equal("下载失败", status.Text);
            });
        }

        [Fact]
        public void ResourceTab_DropsAFileListThatArrivesAfterAnotherSelectionOrANewSearch()
        {
            OnForm(new string[0], async form =>
            {
                All<TabControl>(form).Single().SelectedIndex = 1;
                ResourcePanel panel = All<ResourcePanel>(form).First();
                TextBox query = All<TextBox>(panel).Single(t => (t.Anchor & AnchorStyles.Right) == 0);
                ListView results = All<ListView>(panel).Single(l => l.Columns[0].Text == "名称");
                ListView files = All<ListView>(panel).Single(l => l.Columns[0].Text == "版本");
                query.Text = "complementary";
                // Searching auto-selects the first hit, whose file list is held, so that request
                // is still pending when the second hit is picked.
                ManualResetEventSlim held = Stand.Hold("/modrinth/v2/project/cmpGlow1/version");
                try
                {
                    Button(panel, "搜索光影").PerformClick();
                    await Until(() => results.Items.Count == 2, "the results");
                    results.Items[1].Selected = true;
                    await Until(() => files.Items.Count > 0, "the second project's files");
                }
                finally { held.Set(); }
                // The held answer is released and given a second to arrive; it must not replace
                // the second project's single version.
                await Task.Delay(1000);
                Assert.Equal(new[] { "1.3" }, Ids(files));

                held = Stand.Hold("/modrinth/v2/project/cmpGlow1/version");
                try
                {
                    // Reselecting the first hit requests its held list again, and a search with no
                    // hits starts before that list returns.
                    results.Items[0].Selected = true;
                    query.Text = "no such shader";
                    Button(panel, "搜索光影").PerformClick();
                    await Until(() => Button(panel, "搜索光影").Enabled, "the new search");
                }
                finally { held.Set(); }
                await Task.Delay(1000);
                // The late list must not refill the file list that the new search emptied.
                Assert.Empty(files.Items);
            });
        }

        [Fact]
        public void BrowseButtons_ShowAtTheRightEndOfTheirRows_AfterTheirTextBoxes()
        {
            OnForm(new string[0], async form =>
            {
                TabControl tabs = All<TabControl>(form).Single();
                for (int i = 0; i < tabs.TabCount; i++)
                {
                    tabs.SelectedIndex = i;
                    // A short pause lets the newly shown page lay out before positions are read.
                    await Task.Delay(100);
                    Button browse = Button(tabs.TabPages[i], "浏览…");
                    TextBox dir = All<TextBox>(browse.Parent).Single();
                    // Each browse button must end within 20 pixels of its row's right edge, and
                    // its folder box must end before the button starts.
                    Assert.InRange(browse.Right, browse.Parent.ClientSize.Width - 20, browse.Parent.ClientSize.Width);
                    Assert.InRange(dir.Right, 0, browse.Left);
                }
            });
        }

        [Fact]
        public void UiTestMode_DemoFillsShaderResultsAndFiles()
        {
            OnForm(new[] { "--uitest" }, async form =>
            {
                Assert.Equal(1, All<TabControl>(form).Single().SelectedIndex);
                ResourcePanel shader = All<ResourcePanel>(form).First();
                ListView files = All<ListView>(shader).Single(l => l.Columns[0].Text == "版本");
                await Until(() => files.Items.Count == 2, "the demo's file list");
                ListView results = All<ListView>(shader).Single(l => l.Columns[0].Text == "名称");
                Assert.Equal("Complementary Glow", results.Items[0].Text);
                Assert.Equal("complementary", All<TextBox>(shader).First(t => (t.Anchor & AnchorStyles.Right) == 0).Text);
            });
        }

        /// <summary>
        /// One STA thread runs every window of the tests: Mono's WinForms serves one GUI thread.
        /// </summary>
        private static readonly Lazy<Control> UiThread = new Lazy<Control>(delegate
        {
            Control host = null;
            ManualResetEventSlim ready = new ManualResetEventSlim();
            Thread ui = new Thread(delegate ()
            {
                // The control and its Handle are created on this thread, so BeginInvoke later
                // posts to this thread's loop; ready keeps Lazy from returning before then.
                host = new Control();
                IntPtr handle = host.Handle;
                ready.Set();
                // Run without a form keeps the message loop alive for every later test.
                Application.Run();
            }) { IsBackground = true };
            // The apartment has to be set before Start, since it cannot change once the thread
            // runs.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.Wait();
            return host;
        });

        /// <summary>Shows a MainForm made with args on the UI thread and runs the script once it is shown.</summary>
        private static void OnForm(string[] args, Func<Form, Task> script)
        {
            Exception error = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            UiThread.Value.BeginInvoke(new Action(delegate
            {
                MainForm form = new MainForm(args);
                // The script starts in Shown, so the form is up; its awaits resume on the UI
                // thread through the loop's synchronization context, which keeps all control
                // access on that thread.
                form.Shown += async delegate
                {
                    try { await script(form); }
                    catch (Exception ex) { error = ex; }
                    // The form is closed and done is set whether the script passed or threw.
                    form.Close();
                    done.Set();
                };
                form.Show();
            }));
            Assert.True(done.Wait(TimeSpan.FromMinutes(2)), "the window test timed out");
            // ExceptionDispatchInfo rethrows with the original stack trace.
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        private static async Task Until(Func<bool> done, string what)
        {
            // Polls every 100 ms up to 300 times, about 30 seconds, then checks once more so that
            // a late success still passes.
            for (int i = 0; i < 300 && !done(); i++) await Task.Delay(100);
            Assert.True(done(), "waited in vain for " + what);
        }

        private static IEnumerable<T> All<T>(Control root) where T : Control
        {
            // Depth first, parent before its children; a match is still searched inside, so nested
            // controls of the same type are found too.
            foreach (Control c in root.Controls)
            {
                if (c is T) yield return (T)c;
                foreach (T inner in All<T>(c)) yield return inner;
            }
        }

        private static Button Button(Control root, string text)
        {
            // Single throws when no button, or more than one, has this text.
            return All<Button>(root).Single(b => b.Text == text);
        }

        private static string[] Ids(ListView list)
        {
            return list.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
        }
    }
}

/*
 * Lets the user search a remote catalogue for one kind of project, list the chosen project's files
 * and download one file into a folder. The panel shows progress and a timestamped log. BuildUi
 * wires every control to three async flows. SearchAsync fills the results list and selects the
 * first row. That selection triggers LoadFilesAsync, which fills the file list.
 * DownloadSelectedAsync then saves the selected file. Search and download share the busy flag, so
 * only one of them runs at a time. loadedProjectId stops the same project's file list from being
 * fetched again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PclPglDownloader
{
    // 资源浏览下载面板：按项目类型共用
    public class ResourcePanel : UserControl
    {
        /// <summary>
        /// Passed unchanged to every search; noun only appears in the search button caption, log
        /// lines and the default save folder name.
        /// </summary>
        private readonly string projectType;
        private readonly string noun;

        private readonly TextBox txtQuery = new TextBox();
        private readonly Button btnSearch = new Button();
        private readonly ListView lvResults = new ListView();
        private readonly ListView lvFiles = new ListView();
        private readonly TextBox txtDir = new TextBox();
        private readonly Button btnDownload = new Button();
        private readonly Button btnOpen = new Button();
        private readonly ProgressBar pb = new ProgressBar();
        private readonly Label lblStatus = new Label();
        private readonly RichTextBox txtLog = new RichTextBox();

        /// <summary>
        /// Set by SearchAsync and DownloadSelectedAsync and checked at their start; LoadFilesAsync
        /// neither checks nor sets it.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Holds the same ModFile objects as the rows of lvFiles and is cleared whenever that list
        /// is, though downloads read the row Tag instead.
        /// </summary>
        private readonly List<ModFile> currentFiles = new List<ModFile>();
        /// <summary>
        /// For example, clicking the already loaded project again raises SelectedIndexChanged but
        /// finds the same id, so no new request is made.
        /// </summary>
        private string loadedProjectId = "";  // 已加载文件列表的项目 id，用于避免重复请求
        /// <summary>Counts file-list loads, so a load that a later one replaced drops its result.</summary>
        private int filesLoad;

        public ResourcePanel(string projectType, string noun)
        {
            this.projectType = projectType;
            this.noun = noun;
            Dock = DockStyle.Fill;
            BackColor = Color.White;
            BuildUi();
        }

        private void BuildUi()
        {
            // ── 顶部搜索栏 ──
            Panel top = new Panel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8, 9, 8, 4) };
            top.Controls.Add(Ui.Label("下载源：MCIM 镜像（Modrinth）", new Point(8, 15), true));
            txtQuery.SetBounds(212, 11, 380, 24);
            // SuppressKeyPress stops the Enter key from reaching the single-line box, which would
            // otherwise beep.
            txtQuery.KeyDown += async (s, e) =>
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; await SearchAsync(); }
            };
            btnSearch.Text = "搜索" + noun;
            btnSearch.SetBounds(600, 9, 100, 27);
            btnSearch.Click += async (s, e) => await SearchAsync();
            top.Controls.AddRange(new Control[] {
                txtQuery, btnSearch,
                Ui.Label("支持中文关键词，留空则按热度浏览", new Point(712, 15), true)
            });

            // ── 底部日志 ──
            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 150, Padding = new Padding(8, 0, 8, 8) };
            pb.Dock = DockStyle.Top; pb.Height = 14; pb.Style = ProgressBarStyle.Continuous;
            lblStatus.Dock = DockStyle.Top; lblStatus.Height = 22; lblStatus.Text = "就绪"; lblStatus.ForeColor = Ui.SubText;
            txtLog.Dock = DockStyle.Fill; txtLog.ReadOnly = true; txtLog.BorderStyle = BorderStyle.FixedSingle;
            txtLog.BackColor = Color.FromArgb(250, 250, 250); txtLog.Font = new Font("Consolas", 8.5f);
            bottom.Controls.Add(txtLog); bottom.Controls.Add(lblStatus); bottom.Controls.Add(pb);

            // ── 结果列表 ──
            lvResults.Dock = DockStyle.Fill; lvResults.View = View.Details; lvResults.FullRowSelect = true;
            lvResults.HideSelection = false; lvResults.MultiSelect = false; lvResults.BorderStyle = BorderStyle.FixedSingle;
            lvResults.Columns.Add("名称", 240); lvResults.Columns.Add("作者", 100);
            lvResults.Columns.Add("下载量", 76); lvResults.Columns.Add("简介", 320);
            // This event also fires when the old row is deselected, with zero selected items, so
            // that pass returns early.
            lvResults.SelectedIndexChanged += async (s, e) =>
            {
                if (lvResults.SelectedItems.Count == 0) return;
                var p = lvResults.SelectedItems[0].Tag as ModProject;
                if (p != null && p.Id != loadedProjectId) await LoadFilesAsync(p);
            };

            // ── 右侧：文件列表 + 下载设置 ──
            lvFiles.Dock = DockStyle.Fill; lvFiles.View = View.Details; lvFiles.FullRowSelect = true;
            lvFiles.HideSelection = false; lvFiles.BorderStyle = BorderStyle.FixedSingle;
            lvFiles.Columns.Add("版本", 120); lvFiles.Columns.Add("文件名", 300);
            lvFiles.Columns.Add("大小", 80); lvFiles.Columns.Add("适用游戏版本", 150);
            lvFiles.DoubleClick += async (s, e) => await DownloadSelectedAsync();

            TableLayoutPanel right = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3,
                Margin = new Padding(8, 4, 8, 4)
            };
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
            right.Controls.Add(Ui.Label("可用文件（双击直接下载）", new Point(0, 0), false), 0, 0);
            right.Controls.Add(lvFiles, 0, 1);

            // Width is the one the row below is laid out for, so the right anchors keep the browse
            // button at the right end when the panel fills its cell.
            Panel dir = new Panel { Dock = DockStyle.Fill, Width = 444 };
            dir.Controls.Add(Ui.Label("保存到：", new Point(0, 14), false));
            txtDir.SetBounds(60, 10, 300, 24);
            txtDir.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Defaults to a subfolder named after noun under the program's base directory; it need
            // not exist until a download or the open button creates it.
            txtDir.Text = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "下载", noun);
            Button btnBrowse = Ui.Button("浏览…", new Point(366, 8), new Size(70, 26));
            btnBrowse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnBrowse.Click += (s, e) =>
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "选择保存目录";
                    // The dialog starts at the current folder only if it exists; otherwise it
                    // opens at its own default.
                    if (Directory.Exists(txtDir.Text)) dlg.SelectedPath = txtDir.Text;
                    if (dlg.ShowDialog() == DialogResult.OK) txtDir.Text = dlg.SelectedPath;
                }
            };
            btnDownload.Text = "下载选中文件";
            btnDownload.SetBounds(60, 42, 130, 28);
            btnDownload.BackColor = Ui.Accent; btnDownload.ForeColor = Color.White; btnDownload.FlatStyle = FlatStyle.Flat;
            btnDownload.Click += async (s, e) => await DownloadSelectedAsync();
            btnOpen.Text = "打开文件夹";
            btnOpen.SetBounds(198, 42, 100, 28);
            btnOpen.Click += (s, e) =>
            {
                // The folder is created first so Explorer opens a real location; any failure here
                // is silently ignored.
                try { Directory.CreateDirectory(txtDir.Text); System.Diagnostics.Process.Start("explorer.exe", txtDir.Text); }
                catch { }
            };
            dir.Controls.AddRange(new Control[] { txtDir, btnBrowse, btnDownload, btnOpen });
            right.Controls.Add(dir, 0, 2);

            // ── 中部：结果列表和文件列表横向并排 ──
            TableLayoutPanel mid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
            mid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56));
            mid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44));
            lvResults.Margin = new Padding(8, 4, 4, 4);
            mid.Controls.Add(lvResults, 0, 0);
            mid.Controls.Add(right, 1, 0);

            // Docking order follows the reverse of adding, so mid is added first to be docked last
            // and fill only the space left by the top and bottom panels.
            Controls.Add(mid);
            Controls.Add(bottom);
            Controls.Add(top);
        }

        // 自动演示：按关键词搜索并选中第一个结果
        public async Task DemoAsync(string keyword)
        {
            // Runs the same path a user would: fill the box, search, then select the first row,
            // which starts the file load through SelectedIndexChanged.
            txtQuery.Text = keyword;
            await SearchAsync();
            if (lvResults.Items.Count > 0)
            {
                lvResults.Items[0].Selected = true;
                // The file load is not awaited here, so a fixed delay stands in for waiting on it.
                await Task.Delay(1500);   // 稍等片刻，让加载文件的异步动作完成
            }
        }

        // ── 搜索 ──
        private async Task SearchAsync()
        {
            // A second search or download request while one is running is simply dropped, not
            // queued.
            if (busy) return;
            busy = true; btnSearch.Enabled = false;
            txtLog.Clear();
            // loadedProjectId is reset so the project of the new first row always loads, even if
            // it has the same id as before.
            lvResults.Items.Clear(); lvFiles.Items.Clear(); currentFiles.Clear(); loadedProjectId = "";
            Log("正在搜索" + noun + "：" + (txtQuery.Text.Trim() == "" ? "（空关键词，按热度）" : txtQuery.Text.Trim()));
            try
            {
                string q = txtQuery.Text.Trim();
                // The query runs on a pool thread; the await resumes on the UI thread, so the
                // ListView updates below need no Invoke.
                List<ModProject> list = await Task.Run(() => Modrinth.Search(q, projectType, 40));
                foreach (ModProject p in list)
                {
                    ListViewItem it = new ListViewItem(p.Title);
                    it.SubItems.Add(p.Author);
                    it.SubItems.Add(p.DownloadText);
                    it.SubItems.Add(p.Description);
                    it.Tag = p;
                    lvResults.Items.Add(it);
                }
                Log("找到 " + list.Count + " 个结果。");
                lblStatus.Text = "共 " + list.Count + " 个结果";
                // Selecting here starts LoadFilesAsync through the event, but this method does not
                // wait for it, and busy is cleared before the file list arrives.
                if (lvResults.Items.Count > 0) lvResults.Items[0].Selected = true;
            }
            catch (Exception ex)
            {
                Log("搜索失败：" + ex.Message);
                lblStatus.Text = "搜索失败";
            }
            finally { busy = false; btnSearch.Enabled = true; }
        }

        private async Task LoadFilesAsync(ModProject p)
        {
            // The id is recorded before the await, so selection events raised while the request is
            // pending do not start a second load of the same project.
            loadedProjectId = p.Id;
            int load = ++filesLoad;
            lvFiles.Items.Clear(); currentFiles.Clear();
            try
            {
                Log("读取 " + p.Title + " 的文件列表…");
                List<ModFile> files = await Task.Run(() => Modrinth.GetFiles(p.Id));
                // Another selection or a new search since the request began owns the list now.
                if (load != filesLoad || loadedProjectId != p.Id) return;
                currentFiles.AddRange(files);
                foreach (ModFile f in files)
                {
                    ListViewItem it = new ListViewItem(f.VersionName);
                    it.SubItems.Add(f.FileName);
                    it.SubItems.Add(Http.FormatSize(f.Size));
                    it.SubItems.Add(f.GameVersions);
                    it.Tag = f;
                    lvFiles.Items.Add(it);
                }
                if (lvFiles.Items.Count > 0) lvFiles.Items[0].Selected = true;
                Log("共 " + files.Count + " 个文件。");
            }
            catch (Exception ex)
            {
                // The id stays set after a failure, so selecting the same project again does not
                // retry; another project or a new search is needed first.
                Log("读取文件列表失败：" + ex.Message);
            }
        }

        private async Task DownloadSelectedAsync()
        {
            // Checked before the selection test, so a click during a search or download shows no
            // message.
            if (busy) return;
            if (lvFiles.SelectedItems.Count == 0)
            {
                MessageBox.Show("请先在右侧选择一个文件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            ModFile f = lvFiles.SelectedItems[0].Tag as ModFile;
            string dir = txtDir.Text.Trim();
            // The folder is created before busy is set, so this early return leaves the panel's
            // state untouched.
            try { Directory.CreateDirectory(dir); }
            catch (Exception ex) { MessageBox.Show("无法创建目录：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            busy = true; btnDownload.Enabled = false;
            // Per-file progress is not shown (the progress callback below is empty), so the bar
            // only animates until the finally block resets it.
            pb.Style = ProgressBarStyle.Marquee;
            lblStatus.Text = "正在下载 " + f.FileName;
            Log("开始下载：" + f.FileName + "（" + Http.FormatSize(f.Size) + "）");
            try
            {
                string target = Path.Combine(dir, f.FileName);
                // Path.Combine returns the file name alone if it is rooted, and GetFullPath
                // resolves "..", so a name like "..\x.jar" or "C:\x.jar" fails this check and
                // nothing is downloaded.
                if (!IsInsideDir(dir, target))
                {
                    Log("下载失败：文件名无效 " + f.FileName);
                    lblStatus.Text = "下载失败";
                    return;
                }
                List<DlItem> items = new List<DlItem>();
                items.Add(new DlItem(f.Url, target, null, f.Size, f.FileName));
                // RunAsync returns the number of failed items, so with one item 0 means success;
                // Log is passed as its message callback and may be called off the UI thread.
                int failed = await DownloadEngine.RunAsync(items, 1, Log, delegate(int d, int t) { }, CancellationToken.None);
                if (failed == 0)
                {
                    Log("✔ 已保存到 " + target);
                    lblStatus.Text = "下载完成";
                }
                else lblStatus.Text = "下载失败";
            }
            catch (Exception ex)
            {
                Log("下载失败：" + ex.Message);
                lblStatus.Text = "下载失败";
            }
            finally
            {
                busy = false; btnDownload.Enabled = true;
                pb.Style = ProgressBarStyle.Continuous; pb.Value = 0;
            }
        }

        private static bool IsInsideDir(string dir, string path)
        {
            // A trailing separator is appended so that, for example, "D:\dl2\a.jar" does not count
            // as inside "D:\dl" just because the text starts with it.
            string baseFull = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            // The comparison ignores case, matching how Windows treats paths.
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        public void Log(string msg)
        {
            if (txtLog.IsDisposed) return;
            // Calls from other threads are re-posted to the UI thread; errors from BeginInvoke,
            // such as a handle not yet created or already destroyed, are swallowed and the message
            // is dropped.
            if (txtLog.InvokeRequired) { try { txtLog.BeginInvoke(new Action<string>(Log), msg); } catch { } return; }
            txtLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg + Environment.NewLine);
            txtLog.ScrollToCaret();
        }
    }
}

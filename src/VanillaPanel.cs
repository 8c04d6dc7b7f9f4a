/*
 * The vanilla-game tab. It fetches the full version list on a worker thread, keeps it in
 * allVersions and rebuilds the ListView from it whenever the type filter changes. Downloading a
 * version has two steps: Vanilla.BuildFileList gathers the file list on a worker thread, then
 * DownloadEngine.RunAsync fetches the files with 16 running at once. Progress goes to the bar and
 * the status label. A single busy flag, set through SetBusy, stops a refresh and a download from
 * overlapping. Log is the one sink for messages and can be called from any thread.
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
    /// <summary>「原版游戏」标签页：从 BMCLAPI 拉取版本列表并下载原版。</summary>
    public class VanillaPanel : UserControl
    {
        /// <summary>
        /// A new source is made for each download, and its token is passed to both the file-list
        /// step and the engine.
        /// </summary>
        CancellationTokenSource cts;
        /// <summary>
        /// Both LoadVersionsAsync and DownloadAsync quietly return while this is true. It is only
        /// changed through SetBusy, on the UI thread.
        /// </summary>
        bool busy;

        readonly ComboBox cmbFilter = new ComboBox();
        readonly Button btnRefresh = new Button();
        readonly ListView lvVersions = new ListView();
        readonly TextBox txtDir = new TextBox();
        readonly CheckBox chkLibs = new CheckBox();
        readonly CheckBox chkAssets = new CheckBox();
        readonly Button btnDownload = new Button();
        readonly ProgressBar pb = new ProgressBar();
        readonly Label lblStatus = new Label();
        readonly RichTextBox txtLog = new RichTextBox();
        /// <summary>
        /// Holds the complete, unfiltered list. It is replaced as a whole after each successful
        /// fetch and kept unchanged when a fetch fails.
        /// </summary>
        List<McVersion> allVersions = new List<McVersion>();

        public VanillaPanel()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.White;
            BuildUi();
        }

        void BuildUi()
        {
            // 顶部工具条
            Panel top = new Panel { Dock = DockStyle.Top, Height = 42, Padding = new Padding(8, 8, 8, 4) };
            top.Controls.Add(Ui.Label("版本类型：", new Point(8, 13)));
            cmbFilter.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbFilter.Items.AddRange(new object[] { "正式版", "快照版", "全部" });
            cmbFilter.SelectedIndex = 0;
            cmbFilter.SetBounds(80, 10, 100, 24);
            // Changing the filter redraws from the cached list and makes no network request.
            cmbFilter.SelectedIndexChanged += delegate { FillVersions(); };
            btnRefresh.Text = "刷新列表";
            btnRefresh.SetBounds(192, 9, 90, 26);
            btnRefresh.Click += async delegate { await LoadVersionsAsync(); };
            Label hint = Ui.Label("下载源：BMCLAPI（Mojang 官方镜像）", new Point(296, 14), true);
            top.Controls.AddRange(new Control[] { cmbFilter, btnRefresh, hint });

            // 底部日志区
            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 168, Padding = new Padding(8, 0, 8, 8) };
            pb.Dock = DockStyle.Top;
            pb.Height = 14;
            pb.Style = ProgressBarStyle.Continuous;
            lblStatus.Dock = DockStyle.Top;
            lblStatus.Height = 22;
            lblStatus.Text = "就绪";
            lblStatus.ForeColor = Ui.SubText;
            txtLog.Dock = DockStyle.Fill;
            txtLog.ReadOnly = true;
            txtLog.BorderStyle = BorderStyle.FixedSingle;
            txtLog.BackColor = Color.FromArgb(250, 250, 250);
            txtLog.Font = new Font("Consolas", 8.5F);
            bottom.Controls.Add(txtLog);
            bottom.Controls.Add(lblStatus);
            bottom.Controls.Add(pb);

            // 中部版本列表
            lvVersions.Dock = DockStyle.Fill;
            lvVersions.View = View.Details;
            lvVersions.FullRowSelect = true;
            lvVersions.HideSelection = false;
            lvVersions.MultiSelect = false;
            lvVersions.BorderStyle = BorderStyle.FixedSingle;
            lvVersions.Columns.Add("版本", 220);
            lvVersions.Columns.Add("类型", 90);
            lvVersions.Columns.Add("发布时间", 200);
            // A double-click goes through the same DownloadAsync checks as the download button.
            lvVersions.DoubleClick += async delegate { await DownloadAsync(); };

            TableLayoutPanel center = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            center.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The options row has a fixed height of 138 pixels, and the version list takes the
            // rest.
            center.RowStyles.Add(new RowStyle(SizeType.Absolute, 138));
            lvVersions.Margin = new Padding(8, 4, 8, 4);
            center.Controls.Add(lvVersions, 0, 0);

            // Width is the one the row below is laid out for, so the right anchors keep the browse
            // button at the right end when the panel fills its cell.
            Panel optionsPanel = new Panel { Dock = DockStyle.Fill, Margin = new Padding(8, 0, 8, 4), Width = 612 };
            optionsPanel.Controls.Add(Ui.Label("下载到：", new Point(2, 16)));
            txtDir.SetBounds(66, 12, 460, 24);
            txtDir.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // By default the target is a .minecraft folder next to the executable.
            txtDir.Text = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".minecraft");
            Button btnBrowse = Ui.Button("浏览…", new Point(534, 10), new Size(70, 26));
            btnBrowse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnBrowse.Click += delegate
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "选择 .minecraft 目录（原版游戏文件会下载到这里）";
                    // The folder dialog starts at the current path only if that folder already
                    // exists.
                    if (Directory.Exists(txtDir.Text)) dlg.SelectedPath = txtDir.Text;
                    if (dlg.ShowDialog() == DialogResult.OK) txtDir.Text = dlg.SelectedPath;
                }
            };
            chkLibs.Text = "下载支持库（libraries）";
            chkLibs.Checked = true;
            chkLibs.AutoSize = true;
            chkLibs.Location = new Point(66, 48);
            chkAssets.Text = "下载资源文件（assets，游戏必需）";
            chkAssets.Checked = true;
            chkAssets.AutoSize = true;
            chkAssets.Location = new Point(250, 48);
            btnDownload.Text = "开始下载所选版本";
            btnDownload.SetBounds(64, 76, 170, 34);
            btnDownload.BackColor = Ui.Accent;
            btnDownload.ForeColor = Color.White;
            btnDownload.FlatStyle = FlatStyle.Flat;
            btnDownload.Click += async delegate { await DownloadAsync(); };
            Label tip = new Label
            {
                AutoSize = false,
                Location = new Point(248, 74),
                Size = new Size(520, 56),
                ForeColor = Ui.SubText,
                Text = "只下载游戏文件，不包含 Java。下载完成后该 .minecraft 目录可直接被启动器识别。\r\n双击列表中的版本也可以开始下载。"
            };
            optionsPanel.Controls.AddRange(new Control[] { txtDir, btnBrowse, chkLibs, chkAssets, btnDownload, tip });

            center.Controls.Add(optionsPanel, 0, 1);

            // The Fill-docked center panel is added first so that it is docked last, after the
            // bottom log area and the top bar have taken their space.
            Controls.Add(center);
            Controls.Add(bottom);
            Controls.Add(top);
        }

        /// <summary>
        /// The list is fetched with a default token, so it can't be cancelled. The blocking call
        /// runs through Task.Run so the UI thread stays responsive. On failure the list keeps
        /// showing whatever was there before.
        /// </summary>
        public async Task LoadVersionsAsync()
        {
            if (busy) return;
            SetBusy(true);
            Log("正在从 BMCLAPI 获取版本列表…");
            try
            {
                var versions = await Task.Run(() => Vanilla.GetVersions(default(CancellationToken)));
                allVersions = versions;
                FillVersions();
                Log("获取成功，共 " + versions.Count + " 个版本。");
                lblStatus.Text = "版本列表已更新：" + versions.Count + " 个";
            }
            catch (Exception ex)
            {
                Log("获取版本列表失败：" + ex.Message);
                lblStatus.Text = "获取失败";
            }
            finally { SetBusy(false); }
        }

        void FillVersions()
        {
            // If called off the UI thread, it posts itself to the UI thread and returns.
            if (InvokeRequired) { BeginInvoke(new Action(FillVersions)); return; }
            // Filter index 0 keeps Type "release", index 1 keeps "snapshot", and index 2 gives
            // null, which shows every version.
            string filter = cmbFilter.SelectedIndex == 0 ? "release"
                            : (cmbFilter.SelectedIndex == 1 ? "snapshot" : null);
            // BeginUpdate and EndUpdate stop the list from redrawing once for every added item.
            lvVersions.BeginUpdate();
            lvVersions.Items.Clear();
            foreach (McVersion v in allVersions)
            {
                // This is an exact, case-sensitive string match against the version's Type.
                if (filter != null && v.Type != filter) continue;
                ListViewItem it = new ListViewItem(v.Id);
                it.SubItems.Add(v.TypeText);
                it.SubItems.Add(Ui.PrettyTime(v.ReleaseTime));
                // The McVersion is stored in Tag so that DownloadAsync can read back the selected
                // version.
                it.Tag = v;
                lvVersions.Items.Add(it);
            }
            lvVersions.EndUpdate();
            // The first row is selected automatically so that a download can start right away. If
            // the list is empty, nothing is selected and DownloadAsync shows its "select a
            // version" prompt.
            if (lvVersions.Items.Count > 0) lvVersions.Items[0].Selected = true;
        }

        /// <summary>
        /// Checks are made in order before anything starts: busy, then a selected row, then a
        /// non-blank trimmed directory, then that the directory can be created. Any failed check
        /// shows a message box and returns without touching the log.
        /// </summary>
        async Task DownloadAsync()
        {
            if (busy) return;
            if (lvVersions.SelectedItems.Count == 0)
            {
                MessageBox.Show("请先选择一个版本。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            McVersion ver = lvVersions.SelectedItems[0].Tag as McVersion;
            string dir = txtDir.Text.Trim();
            if (dir == "")
            {
                MessageBox.Show("请先选择下载目录。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // CreateDirectory does nothing if the folder already exists, so it only fails for a
            // bad path or when access is denied.
            try { Directory.CreateDirectory(dir); }
            catch (Exception ex)
            {
                MessageBox.Show("无法创建下载目录：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            cts = new CancellationTokenSource();
            SetBusy(true);
            txtLog.Clear();
            Log("开始下载 " + ver.Id + " → " + dir);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Log can be called from any thread, so it is passed straight in as the progress
                // callback for building the file list.
                var files = await Task.Run(() => Vanilla.BuildFileList(ver.Id, dir, chkLibs.Checked, chkAssets.Checked, Log, cts.Token), cts.Token);
                long knownBytes = 0;
                // Files with a size of zero or less are left out. For example, sizes 100, 0 and 50
                // give 150, which is why the log describes the total as approximate.
                foreach (var f in files) if (f.Size > 0) knownBytes += f.Size;
                Log("共 " + files.Count + " 个文件，总计约 " + Http.FormatSize(knownBytes) + "，开始并发下载…");
                lblStatus.Text = "准备下载 " + files.Count + " 个文件";
                // The progress callback may arrive on worker threads, so each update is posted to
                // the UI thread with BeginInvoke.
                int failed = await DownloadEngine.RunAsync(files, 16, Log,
                    (done, total) =>
                    {
                        BeginInvoke(new Action(delegate
                        {
                            // Maximum is set before Value, and Math.Min keeps Value within range.
                            // For example, done 5 with total 4 sets Value to 4 rather than
                            // throwing.
                            pb.Maximum = total;
                            pb.Value = Math.Min(total, done);
                            lblStatus.Text = "已完成 " + done + " / " + total + " 个文件";
                        }));
                    },
                    cts.Token);
                sw.Stop();
                Log("下载结束：失败 " + failed + " 个，用时 " + sw.Elapsed.TotalSeconds.ToString("0.0") + " 秒。");
                lblStatus.Text = failed == 0
                    ? ("下载完成，用时 " + sw.Elapsed.TotalSeconds.ToString("0.0") + " 秒")
                    : ("下载完成，但有 " + failed + " 个文件失败");
                if (failed == 0)
                {
                    Log("✔ 可以直接用启动器打开该 .minecraft 目录了。");
                }
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                Log("已取消。");
                lblStatus.Text = "已取消";
            }
            catch (Exception ex)
            {
                Log("下载失败：" + ex.Message);
                lblStatus.Text = "下载失败";
            }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// The version list stays enabled, but a double-click does nothing while busy because
        /// DownloadAsync checks the flag.
        /// </summary>
        void SetBusy(bool value)
        {
            busy = value;
            btnDownload.Enabled = !value;
            btnRefresh.Enabled = !value;
            cmbFilter.Enabled = !value;
            txtDir.Enabled = !value;
            chkLibs.Enabled = !value;
            chkAssets.Enabled = !value;
        }

        public void Log(string msg)
        {
            // Messages that arrive after the log box has been disposed are dropped.
            if (txtLog.IsDisposed) return;
            if (txtLog.InvokeRequired)
            {
                // Off the UI thread, the call is posted to the log box's thread. Any exception
                // from BeginInvoke, such as when the control has no window handle, is swallowed so
                // that logging never throws into a worker.
                try { txtLog.BeginInvoke(new Action<string>(Log), msg); } catch { }
                return;
            }
            // Each line gets a 24-hour HH:mm:ss timestamp from local time.
            txtLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg + Environment.NewLine);
            // The log scrolls so the newest line stays in view.
            txtLog.ScrollToCaret();
        }
    }
}

/*
 * Builds the main window: a blue header banner, a tab control holding one VanillaPanel and three
 * ResourcePanel tabs (shaders, resource packs, modpacks), and a status strip naming the download
 * sources. Each ResourcePanel gets a category key and a display label. The form makes no network
 * calls itself. It waits for the Shown event and then calls one panel: in normal runs the vanilla
 * panel loads its version list, and with the UI-test switch the shader tab is selected and run in
 * demo mode.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace PclPglDownloader
{
    public class MainForm : Form
    {
        public MainForm(string[] args = null)
        {
            // The test mode turns on only when the exact argument "--uitest" is present; the
            // default null args means a normal start.
            bool uiTest = args != null && Array.IndexOf(args, "--uitest") >= 0;

            this.Text = "我的世界 PCL PGL 特别版下载器";
            Font = Ui.FontMain;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1060, 700);
            MinimumSize = new Size(900, 600);
            this.BackColor = Color.White;

            StatusStrip status = new StatusStrip { SizingGrip = false };
            status.Items.Add(new ToolStripStatusLabel("国内源：BMCLAPI（原版）· MCIM 镜像（光影 / 资源包 / 整合包）  |  仅供个人使用，请支持正版 Minecraft"));
            // This empty Spring label takes up all the spare width, which pushes the next label to
            // the right edge of the strip.
            status.Items.Add(new ToolStripStatusLabel { Spring = true, Text = "" });
            status.Items.Add(new ToolStripStatusLabel("v1.0 · devuser"));

            Panel header = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = Ui.Accent };
            Label title = new Label
            {
                Text = "我的世界 PCL PGL 特别版下载器",
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 15F, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(16, 9)
            };
            Label subtitle = new Label
            {
                Text = "原版游戏 · 光影 · 资源包 · 整合包　国内镜像加速下载",
                ForeColor = Color.FromArgb(220, 236, 255),
                Font = Ui.FontMain,
                AutoSize = true,
                Location = new Point(19, 40)
            };
            header.Controls.Add(title);
            header.Controls.Add(subtitle);

            TabControl tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(18, 6) };

            VanillaPanel vanilla = new VanillaPanel();
            TabPage tpVanilla = new TabPage("原版游戏") { BackColor = Color.White };
            tpVanilla.Controls.Add(vanilla);
            tabs.TabPages.Add(tpVanilla);

            ResourcePanel shader = new ResourcePanel("shader", "光影");
            TabPage tpShader = new TabPage("光影") { BackColor = Color.White };
            tpShader.Controls.Add(shader);
            tabs.TabPages.Add(tpShader);

            ResourcePanel pack = new ResourcePanel("resourcepack", "资源包");
            TabPage tpPack = new TabPage("资源包") { BackColor = Color.White };
            tpPack.Controls.Add(pack);
            tabs.TabPages.Add(tpPack);

            ResourcePanel mod = new ResourcePanel("modpack", "整合包");
            TabPage tpMod = new TabPage("整合包") { BackColor = Color.White };
            tpMod.Controls.Add(mod);
            tabs.TabPages.Add(tpMod);

            // The Fill-docked tab control is added first, so it is docked last and gets only the
            // space left after the status strip and header have taken the bottom and top.
            Controls.Add(tabs);
            Controls.Add(header);
            Controls.Add(status);

            // This runs only once the window is visible, so the window appears before any network
            // wait. Errors during the version load are caught and logged inside LoadVersionsAsync.
            Shown += async delegate
            {
                if (uiTest)
                {
                    // Index 1 is the shader tab, the second page added above, and it is shown
                    // before DemoAsync runs with a fixed argument.
                    tabs.SelectedIndex = 1;
                    await shader.DemoAsync("complementary");
                }
                else
                {
                    await vanilla.LoadVersionsAsync();
                }
            };
        }
    }
}

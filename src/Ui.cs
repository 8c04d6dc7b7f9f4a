/*
 * Holds the shared style values (main font, accent blue, grey secondary text) and small factory
 * methods that build labels and buttons in that style. It also has PrettyTime, which turns a
 * timestamp string into short local-time text for display. The panels call these helpers so that
 * every tab looks the same.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PclPglDownloader
{
    /// <summary>界面样式常量（白蓝配色）。</summary>
    public static class Ui
    {
        public static readonly Font FontMain = new Font("Microsoft YaHei UI", 9F);
        public static readonly Color Accent = Color.FromArgb(0, 120, 215);
        public static readonly Color SubText = Color.FromArgb(90, 90, 90);

        /// <summary>
        /// When sub is true the label uses the grey SubText colour for hints, and otherwise it uses
        /// black.
        /// </summary>
        public static Label Label(string text, Point p, bool sub = false)
        {
            return new Label { Text = text, AutoSize = true, Location = p,
                ForeColor = sub ? SubText : Color.Black };
        }

        public static Button Button(string text, Point p, Size size)
        {
            return new Button { Text = text, Location = p, Size = size,
                UseVisualStyleBackColor = true };
        }

        /// <summary>
        /// The flat style is what lets the accent BackColor and white text actually show on the
        /// button.
        /// </summary>
        public static Button PrimaryButton(string text, Point p, Size size)
        {
            return new Button { Text = text, Location = p, Size = size,
                BackColor = Accent, ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat };
        }

        /// <summary>
        /// RoundtripKind keeps any UTC or offset marker in the string, so ToLocalTime converts it
        /// correctly. A string with no zone information is treated as UTC by ToLocalTime. Input
        /// that can't be parsed, including null, is returned unchanged.
        /// </summary>
        public static string PrettyTime(string iso)
        {
            DateTime t;
            if (DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out t))
            {
                return t.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            }
            return iso;
        }
    }
}

using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrileVik {
    /// <summary>
    /// Zajednički izgled formi: boje statusa, fontovi, kontrole i ručno
    /// skaliranje veličina (forme koriste AutoScaleMode.None).
    /// </summary>
    internal static class Ui {
        public static readonly Color Ok = Color.FromArgb(0, 128, 0);
        public static readonly Color Warn = Color.FromArgb(204, 102, 0);
        public static readonly Color Muted = Color.Gray;

        private static float scale;

        // Veličina zadana za 96 DPI, preračunata na DPI ekrana.
        public static int S(int size) {
            if (scale == 0) {
                using (var g = Graphics.FromHwnd(IntPtr.Zero))
                    scale = g.DpiX / 96f;
            }
            return (int)Math.Round(size * scale);
        }

        public static Padding P(int left, int top, int right, int bottom) {
            return new Padding(S(left), S(top), S(right), S(bottom));
        }

        public static Font BaseFont() {
            return new Font("Segoe UI", 9f);
        }

        // Ikona same .exe (nema posebnog fajla s ikonom).
        public static Icon AppIcon() {
            try { return Icon.ExtractAssociatedIcon(AppPaths.CurrentExe); }
            catch { return null; }
        }

        public static System.Windows.Forms.Label Header(string text, float size, int height) {
            return new System.Windows.Forms.Label {
                Text = text,
                Font = new Font(BaseFont().FontFamily, size, FontStyle.Bold),
                AutoSize = false,
                Height = S(height),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = Padding.Empty
            };
        }

        public static System.Windows.Forms.Label Label(string text = "", Color? color = null) {
            var label = new System.Windows.Forms.Label { Text = text, AutoSize = true };
            if (color.HasValue) label.ForeColor = color.Value;
            return label;
        }

        public static Button Button(string text, bool primary) {
            var button = new Button {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = P(10, 2, 10, 2)
            };
            if (primary) button.Font = new Font(BaseFont(), FontStyle.Bold);
            return button;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace HizliAjan
{
    /// <summary>
    /// Uzak destek pencerelerinin ortak görünümü: renkler, yazılar, düğmeler, logo.
    /// </summary>
    internal static class UzakTema
    {
        /// <summary>Program tek başına (ERP sayfası olmadan) çalışıyor.</summary>
        public static bool Bagimsiz;
        public static Icon Simge;

        public static readonly Color Mor = Color.FromArgb(91, 75, 219);
        public static readonly Color MorKoyu = Color.FromArgb(38, 30, 110);
        public static readonly Color Silik = Color.FromArgb(104, 102, 128);
        public static readonly Color Kirmizi = Color.FromArgb(214, 48, 49);

        /// <summary>
        /// Fonts are cached by size and style, because some callers ask for one on every paint.
        /// </summary>
        private static readonly Dictionary<string, Font> yazilar = new Dictionary<string, Font>();

        [DllImport("user32.dll")]
        private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);

        public static Font Yazi(float boy, FontStyle stil)
        {
            string k = boy + "|" + stil;
            lock (yazilar)
            {
                Font f;
                if (!yazilar.TryGetValue(k, out f))
                {
                    f = new Font("Segoe UI", boy, stil);
                    yazilar[k] = f;
                }
                return f;
            }
        }

        public static Button Dugme(string metin, Color zemin, Color yazi)
        {
            Button b = new Button();
            b.Text = metin;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = zemin;
            b.ForeColor = yazi;
            b.Font = Yazi(9.5f, FontStyle.Bold);
            b.Cursor = Cursors.Hand;
            b.UseVisualStyleBackColor = false;
            return b;
        }

        /// <summary>
        /// The logo scaled to the given height, with its width following the image's aspect
        /// ratio. Null when the resource is missing or unreadable.
        /// </summary>
        public static PictureBox LogoKutu(bool beyaz, int x, int y, int yukseklik)
        {
            try
            {
                Stream st = typeof(UzakTema).Assembly.GetManifestResourceStream(beyaz ? "hb_logo_beyaz.png" : "hb_logo.png");
                if (st == null) return null;
                Image logo = Image.FromStream(st);
                PictureBox p = new PictureBox();
                p.Image = logo;
                p.SizeMode = PictureBoxSizeMode.Zoom;
                p.BackColor = Color.Transparent;
                p.SetBounds(x, y, Math.Max(1, logo.Width * yukseklik / Math.Max(1, logo.Height)), yukseklik);
                return p;
            }
            catch { return null; }
        }

        /// <summary>
        /// Keeps the window out of screen capture (WDA_EXCLUDEFROMCAPTURE). Where user32 is not
        /// there or refuses, the window is simply captured.
        /// </summary>
        public static void GoruntudenCikar(IntPtr pencere)
        {
            try { SetWindowDisplayAffinity(pencere, 0x11); }
            catch { }
        }
    }
}

/*
 * Draws a visible border around a screen rectangle with four borderless, always-on-top forms, one
 * for each edge. The constructor computes the edge rectangles and creates the forms without
 * showing them. Goster then shows them, and Kapat closes and disposes all four.
 */
using System.Drawing;
using System.Windows.Forms;

namespace HizliAjan
{
    /// <summary>Uzak destek sınırı: ekranın çevresini işaret eden dört ince çizgi.</summary>
    class Cerceve
    {
        private readonly Form[] parca = new Form[4];

        public Cerceve(Rectangle ekran, int kalinlik)
        {
            // Order is top, bottom, left, right. For ekran (0,0,1920,1080) and kalinlik 4 this
            // gives (0,0,1920,4), (0,1076,1920,4), (0,0,4,1080) and (1916,0,4,1080), so the
            // corners overlap.
            Rectangle[] yerler =
            {
                new Rectangle(ekran.Left,         ekran.Top,          ekran.Width,  kalinlik),
                new Rectangle(ekran.Left,         ekran.Bottom - kalinlik, ekran.Width,  kalinlik),
                new Rectangle(ekran.Left,         ekran.Top,          kalinlik, ekran.Height),
                new Rectangle(ekran.Right - kalinlik, ekran.Top,      kalinlik, ekran.Height)
            };
            for (int i = 0; i < 4; i++)
            {
                CerceveParca p = new CerceveParca();
                p.Bounds = yerler[i];
                parca[i] = p;
            }
        }

        public void Goster() { foreach (Form f in parca) f.Show(); }
        public void Kapat()
        {
            foreach (Form f in parca)
            {
                // Exceptions are swallowed so that one part failing to close does not stop the
                // remaining parts from being closed.
                try { f.Close(); f.Dispose(); } catch { }
            }
        }

        /// <summary>Hiç etkileşim kabul etmeyen, kuşatan düz çubuk.</summary>
        class CerceveParca : Form
        {
            public CerceveParca()
            {
                FormBorderStyle = FormBorderStyle.None;
                TopMost = true;
                ShowInTaskbar = false;
                BackColor = UzakTema.Mor;
                // Manual placement keeps the Bounds set by the owner from being replaced by the
                // default start position when the form is shown.
                StartPosition = FormStartPosition.Manual;
                Opacity = 0.85;
            }
            protected override bool ShowWithoutActivation { get { return true; } }
            protected override CreateParams CreateParams
            {
                // These extended styles keep the bar from taking focus and out of the task
                // switcher. With the layered window that Opacity below 1 creates, they also let
                // mouse clicks pass through to the windows beneath.
                get { CreateParams cp = base.CreateParams; cp.ExStyle |= 0x08000000 /*NOACTIVATE*/ | 0x00000080 /*TOOLWINDOW*/ | 0x00000020 /*TRANSPARENT*/; return cp; }
            }
        }
    }
}

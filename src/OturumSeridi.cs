// Paylaşım oturumu sırasında ekranın üstünde kalan şerit. Bu uygulamanın
// kendi penceresidir — alıcı tek tıkla durdurabilir; ekranı gören kimlik
// listelenir.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace HizliAjan
{
    // Tek satırlık etiket: zeminini kendisi boyar, sığmayan metni üç
    // noktayla keser.
    internal class TekSatir : Label
    {
        /// <summary>
        /// Replaces the Label's default painting entirely, since base.OnPaint is not called.
        /// NoPrefix keeps an '&amp;' in a name as a literal character instead of an access-key
        /// underline. SingleLine with VerticalCenter centers the text across the full client
        /// height.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);   // Clear boyanan alanın
                                           // tamamını kaplar.
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle,
                ForeColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
    }

    // Şerit küçültülünce ekranın sağ kenarında duran küçük düğme: süreyi
    // gösterir, tıklanınca şeridi açar, sürüklenebilir.
    internal class KoseDugmesi : Form
    {
        /// <summary>
        /// Each left-button press raises at most one of these events when it is released: Ac if the
        /// pointer stayed put, Tasindi if the press became a drag.
        /// </summary>
        public event EventHandler Ac;
        public event EventHandler Tasindi;

        /// <summary>
        /// Last time text handed in through Sure. Any paint before the first Sure call shows this
        /// zero value.
        /// </summary>
        private string sure = "00:00";
        /// <summary>
        /// basNokta is the press point in client coordinates. basili is true only between a
        /// left-button press and its release, and suruklendi becomes true once the movement
        /// threshold is crossed.
        /// </summary>
        private Point basNokta;
        private bool basili, suruklendi;
        /// <summary>
        /// Set by Yerles. OturumSeridi.Kucult reads it so that only the first minimize places the
        /// button, and later minimizes keep any position the user dragged it to.
        /// </summary>
        public bool Yerlesti;
        /// <summary>
        /// Static, so it is shared by all instances. It stays null if the resource is missing or
        /// fails to load, and OnPaint then draws without the icon.
        /// </summary>
        private static Image isaret;

        public KoseDugmesi()
        {
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            BackColor = UzakTema.MorKoyu;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(116, 32);
            Cursor = Cursors.Hand;
            AccessibleName = "NorriRo destek bağlantısı — şeridi aç";
            AccessibleRole = AccessibleRole.PushButton;
            // A failed load leaves isaret null, so the next constructed instance tries to load it
            // again.
            if (isaret == null)
            {
                try
                {
                    Stream st = typeof(KoseDugmesi).Assembly
                        .GetManifestResourceStream("hb_isaret_beyaz.png");
                    if (st != null) isaret = Image.FromStream(st);
                }
                catch { }
            }
            // All drawing happens in OnPaint through an off-screen buffer, with no separate
            // background erase, which avoids flicker when Sure invalidates the button.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
        }
        /// <summary>
        /// Puts the button flush against the right edge of a, 64 px below its top. For example, a =
        /// (0, 0, 1920, 1080) and Width 116 give Location (1804, 64).
        /// </summary>
        public void Yerles(Rectangle a)
        {
            Location = new Point(a.Right - Width, a.Top + 64);
            Yerlesti = true;
        }
        /// <summary>
        /// Identical text is ignored, so repeating a value causes no repaint. A hidden button is
        /// not invalidated because it paints fresh when shown.
        /// </summary>
        public void Sure(string s)
        {
            if (s == sure) return;
            sure = s;
            if (Visible) Invalidate();
        }
        /// <summary>
        /// Horizontal layout: with the icon, the icon sits at 10–28, the dot at x 34 and the text
        /// from 48, leaving 116−48−4 = 64 px of text width. Without the icon, the dot is at 10 and
        /// the text starts at 24.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.Clear(BackColor);                // zemin tüm karede boyanır
            int x = 10;
            if (isaret != null)
            {
                g.DrawImage(isaret, x, 7, 18, 18);
                x += 24;
            }
            using (SolidBrush nokta = new SolidBrush(Color.FromArgb(34, 211, 238)))
                g.FillEllipse(nokta, x, 12, 8, 8);
            x += 14;
            // The text rectangle spans the full client height so that VerticalCenter centers it,
            // and it stops 4 px short of the right edge.
            TextRenderer.DrawText(g, sure + "  ▾", UzakTema.Yazi(9.5f, FontStyle.Bold),
                new Rectangle(x, 0, ClientSize.Width - x - 4, ClientSize.Height),
                Color.White,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.VerticalCenter);
        }
        /// <summary>
        /// Only the left button starts a press. suruklendi is reset so every new press starts out
        /// as a potential click.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            basili = true; suruklendi = false; basNokta = e.Location;
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!basili) return;
            // The threshold is a Manhattan distance of 4 px from the press point. For example, 2
            // px right and 1 px down (sum 3) is still a click, while 3 px right and 1 px down (sum
            // 4) starts a drag. Once dragging, the threshold is no longer checked.
            if (!suruklendi && Math.Abs(e.X - basNokta.X) + Math.Abs(e.Y - basNokta.Y) < 4) return;
            suruklendi = true;
            // e is relative to the window, which moves along with the cursor, so shifting by (e −
            // basNokta) keeps the grabbed point under the pointer.
            Location = new Point(Left + e.X - basNokta.X, Top + e.Y - basNokta.Y);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // A release with no recorded left press, such as a right-button press, raises nothing.
            if (!basili) return;
            basili = false;
            if (suruklendi)
            {
                if (Tasindi != null) Tasindi(this, EventArgs.Empty);
            }
            else if (Ac != null) Ac(this, EventArgs.Empty);
        }
        // Düğme ekran görüntüsüne ve paylaşıma girmesin.
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            UzakTema.GoruntudenCikar(Handle);
        }
        /// <summary>
        /// Show() then displays the window without taking focus from the window the user is working
        /// in.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x00000080 | 0x08000000;   // araç penceresi + etkinleşmez
                return cp;
            }
        }
    }

    // Üstteki ince şerit: sayaç, kimin izlediği bilgisi, "Fare/klavye" izni,
    // mesajlaşma, "Dosya gönder", "Bağlantıyı kes" ve küçültme.
    internal class OturumSeridi : Form
    {
        /// <summary>
        /// All four are raised with this strip as sender. KontrolDegisti fires on every change to
        /// the checkbox after construction.
        /// </summary>
        public event EventHandler Kes, Mesaj, Dosya, KontrolDegisti;

        /// <summary>
        /// Read by Kucult for the first placement of the corner button, and replaced by
        /// EkranDegisti.
        /// </summary>
        private Rectangle ekranAlan;     // yeniden konum için ekran alanı
        private readonly TekSatir yazi;
        private readonly CheckBox kontrol;
        private readonly KoseDugmesi kose;
        /// <summary>
        /// Viewer text without the timer part. Sure appends the time to it, and Izleyenler replaces
        /// it.
        /// </summary>
        private string kimMetni;
        /// <summary>
        /// Press X inside yazi's own coordinates. Because yazi moves with the form, e.X − surukX on
        /// each move is the horizontal delta.
        /// </summary>
        private int surukX = -1;          // şerit elle sürükleniyor (-1 = değil)
        /// <summary>
        /// Kept so that Izleyenler can rebuild the label with the current time instead of waiting
        /// for the next Sure call.
        /// </summary>
        private int sonSure;
        /// <summary>
        /// Also chooses which rectangle KorunanYaz publishes, and suppresses the Move handler while
        /// the strip is hidden.
        /// </summary>
        private bool kucuk;             // şerit küçültülmüş → köşe düğmesi
                                        // görünür
        public OturumSeridi(string ad, string kurum, bool kontrolIzni,
            Rectangle ekran)
        {
            ekranAlan = ekran;
            PictureBox logo = UzakTema.LogoKutu(true, 12, 14, 16);
            // When a logo exists, every control shifts right by its width plus 16 and the strip
            // widens by the same amount. For example, a 40 px logo adds 56 px, giving a 976 px
            // strip.
            int logoPayi = logo != null ? logo.Width + 16 : 0;  // logo payı
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            BackColor = UzakTema.MorKoyu;
            // The 920 px budget: label 12–392, checkbox 396–500, Mesaj 504–584, Dosya 590–720, Kes
            // 726–872, and the minimize button 878–912.
            ClientSize = new Size(920 + logoPayi, 44);
            StartPosition = FormStartPosition.Manual;
            // Centered horizontally, 6 px below the area's top. For example, a 1920 px wide area
            // at x 0 and a 920 px strip give Left 500.
            Location = new Point(ekran.Left + (ekran.Width - Width) / 2, ekran.Top + 6);
            // A null or empty name falls back to "Destek".
            kimMetni = (string.IsNullOrEmpty(ad) ? "Destek" : ad) + " ekranınızı görüyor";

            if (logo != null) Controls.Add(logo);

            yazi = new TekSatir();
            yazi.Text = "● " + kimMetni;
            yazi.ForeColor = Color.White;
            yazi.BackColor = UzakTema.MorKoyu;
            yazi.Font = UzakTema.Yazi(9.5f, FontStyle.Bold);
            yazi.SetBounds(12 + logoPayi, 0, 380, 44);
            // Şerit etiketten tutularak yatayda sürüklenebilir.
            yazi.MouseDown += delegate(object s, MouseEventArgs e) { surukX = e.X; };
            // Ending a drag clears surukX and republishes the strip's bounds. Dragging is
            // horizontal only; Top never changes here.
            yazi.MouseUp += delegate { surukX = -1; KorunanYaz(); };
            yazi.MouseMove += delegate(object s, MouseEventArgs e)
            { if (surukX >= 0) Left += e.X - surukX; };

            kontrol = new CheckBox();
            kontrol.Text = "Fare/klavye";
            // Checked is set before CheckedChanged is subscribed, so the initial permission value
            // does not raise KontrolDegisti.
            kontrol.Checked = kontrolIzni;
            kontrol.ForeColor = Color.White;
            kontrol.Font = UzakTema.Yazi(9, FontStyle.Bold);
            kontrol.SetBounds(396 + logoPayi, 10, 104, 24);
            kontrol.CheckedChanged += delegate
            { if (KontrolDegisti != null) KontrolDegisti(this, EventArgs.Empty); };

            // Mesaj / Dosya gönder / Bağlantıyı kes
            Button msj = UzakTema.Dugme("Mesaj", Color.FromArgb(58, 48, 160), Color.White);
            msj.SetBounds(504 + logoPayi, 6, 80, 32);
            msj.Height = 32;
            msj.Click += delegate { if (Mesaj != null) Mesaj(this, EventArgs.Empty); };
            Button dsy = UzakTema.Dugme("Dosya gönder", Color.FromArgb(58, 48, 160), Color.White);
            dsy.SetBounds(590 + logoPayi, 6, 130, 32);
            dsy.Height = 32;
            dsy.Click += delegate { if (Dosya != null) Dosya(this, EventArgs.Empty); };
            Button kes = UzakTema.Dugme("Bağlantıyı kes", UzakTema.Kirmizi, Color.White);
            kes.SetBounds(726 + logoPayi, 6, 146, 32);
            kes.Height = 32;
            kes.Click += delegate { if (Kes != null) Kes(this, EventArgs.Empty); };
            // Küçültme: şerit köşe düğmesine dönüşür.
            Button kucult = UzakTema.Dugme("▴", Color.FromArgb(58, 48, 160), Color.White);
            kucult.SetBounds(878 + logoPayi, 6, 34, 32);
            kucult.Height = 32;
            kucult.AccessibleName = "Şeridi küçült";
            kucult.Click += delegate { Kucult(); };

            Controls.AddRange(new Control[] { yazi, kontrol, msj, dsy, kes, kucult });

            // The corner button is a separate top-level window owned by this strip. It is not put
            // in Controls, and it is closed and disposed in OnFormClosed.
            kose = new KoseDugmesi();
            // A click on the corner button restores the strip. A drag republishes the button's new
            // bounds, because they are the published rectangle while minimized.
            kose.Ac += delegate { Ac(); };
            kose.Tasindi += delegate { KorunanYaz(); };
            // Every move of the visible strip, whether a drag or EkranDegisti, republishes its
            // bounds. While minimized, this is skipped because the corner button's rectangle is
            // the one in use.
            Move += delegate { if (!kucuk) KorunanYaz(); };
        }

        public bool KontrolIzni { get { return kontrol.Checked; } }

        /// <summary>
        /// Converts seconds to mm:ss. For example, 125 gives "02:05". Minutes are not capped, so
        /// 3725 gives "62:05".
        /// </summary>
        public void Sure(int sn)
        {
            sonSure = sn;
            string dk = (sn / 60).ToString("00"), saniye = (sn % 60).ToString("00");
            yazi.Text = "● " + kimMetni + " · " + dk + ":" + saniye;
            kose.Sure(dk + ":" + saniye);
        }
        /// <summary>
        /// Null or empty input keeps the previous viewer text. Otherwise, Sure(sonSure) redraws the
        /// label with the last known time, which is "00:00" if Sure has not run yet.
        /// </summary>
        public void Izleyenler(string metin)
        {
            if (string.IsNullOrEmpty(metin)) return;
            kimMetni = metin + " ekranınızı görüyor";
            Sure(sonSure);
        }

        // Küçültülünce şerit gizlenir, köşe düğmesi görünür; Ac ile şerit
        // geri gelir, köşe düğmesi gizlenir.
        public void Kucult()
        {
            // Makes repeated calls no-ops and keeps a disposed strip from being touched.
            if (kucuk || IsDisposed) return;
            kucuk = true;
            if (!kose.Yerlesti) kose.Yerles(ekranAlan);   // ilk küçültme — sonraki
                                                  // küçültmelerde aynı konum
            kose.Show();                          // önce göster, sonra
            Hide();                               // şeridi gizle
            // kucuk is already true here, so the corner button's bounds are published.
            KorunanYaz();
        }
        public void Ac()
        {
            // Mirror of Kucult. After kucuk is cleared, the strip's own bounds are published.
            if (!kucuk || IsDisposed) return;
            kucuk = false;
            Show();
            kose.Hide();
            KorunanYaz();
        }

        /// <summary>
        /// Re-centers the strip on the new area. It always repositions the corner button,
        /// overriding any user drag, and the explicit KorunanYaz also covers the minimized case,
        /// where the Move handler does nothing.
        /// </summary>
        public void EkranDegisti(Rectangle a)
        {
            ekranAlan = a;
            Location = new Point(a.Left + (a.Width - Width) / 2, a.Top + 6);
            kose.Yerles(a);
            KorunanYaz();
        }

        // Korunan alan: şerit, küçültülmüşken köşe düğmesi.
        private void KorunanYaz()
        {
            // Once disposed, an empty array is published instead of stale bounds.
            if (IsDisposed) { Girdi.Korunan = new Rectangle[0]; return; }
            Girdi.Korunan = kucuk ? new Rectangle[] { kose.Bounds }
                                  : new Rectangle[] { Bounds };
        }
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // First publication of the strip's bounds once it is actually on screen.
            KorunanYaz();
        }
        // Şerit ekran görüntüsüne ve paylaşıma girmesin.
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            UzakTema.GoruntudenCikar(Handle);
        }
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Clears the published rectangles before the corner button goes away. Errors from
            // closing an already disposed button are swallowed so that closing the strip still
            // completes.
            Girdi.Korunan = new Rectangle[0];
            try { kose.Close(); kose.Dispose(); }
            catch { }
        }
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x00000080 | 0x08000000;   // araç penceresi + etkinleşmez
                return cp;
            }
        }
    }

    // Gelen dosya kendiliğinden kaydedilmez — pencere sorar.
    internal class DosyaPenceresi : Form
    {
        /// <summary>
        /// Raised once per window. The bitti flag lets only the first of Bitir or OnFormClosed
        /// report.
        /// </summary>
        public event SonucIsleyici Sonuc;
        public delegate void SonucIsleyici(bool kaydet);
        private bool bitti;

        /// <summary>
        /// genel defaults to false, which gives the normal explanatory text.
        /// </summary>
        public DosyaPenceresi(string kim, string ad, long boy) : this(kim, ad, boy, false) { }
        public DosyaPenceresi(string kim, string ad, long boy, bool genel)
        {
            Text = "NorriRo · Dosya geldi";
            if (UzakTema.Simge != null) Icon = UzakTema.Simge;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            ShowInTaskbar = true;
            ClientSize = new Size(460, 210);
            BackColor = Color.White;
            StartPosition = FormStartPosition.CenterScreen;

            Label baslik = new Label();
            baslik.Text = (string.IsNullOrEmpty(kim) ? "Destek" : kim) + " size dosya gönderdi";
            baslik.Font = UzakTema.Yazi(13, FontStyle.Bold);
            baslik.ForeColor = UzakTema.MorKoyu;
            baslik.SetBounds(20, 16, 420, 28);
            Label dosyaYazi = new Label();
            dosyaYazi.Text = ad + "  (" + BoyMetin(boy) + ")";
            dosyaYazi.AutoEllipsis = true;
            dosyaYazi.Font = UzakTema.Yazi(11, FontStyle.Bold);
            dosyaYazi.ForeColor = UzakTema.Mor;
            dosyaYazi.SetBounds(20, 52, 420, 24);
            Label bilgi = new Label();
            bilgi.Text = "Kaydet derseniz İndirilenler ▸ NorriRo Destek klasörüne iner ve klasör açılır."
                + " Tanımıyorsanız Reddet deyin.";
            bilgi.Font = UzakTema.Yazi(9, FontStyle.Regular);
            bilgi.ForeColor = UzakTema.Silik;
            bilgi.SetBounds(20, 84, 420, 38);
            // The warning replaces the text, font and colors, and sits in a slightly taller box
            // (82–132) that still ends above the buttons at 146.
            if (genel)
            {
                // Gönderen destek çalışanı değilse uyarı gösterilir.
                bilgi.Text = "⚠ Gönderen NorriRo çalışanı DEĞİL. Tanımıyorsanız"
                    + " ya da beklemediğiniz bir dosyaysa Reddet'e basın.";
                bilgi.Font = UzakTema.Yazi(9, FontStyle.Bold);
                bilgi.ForeColor = Color.FromArgb(154, 52, 18);
                bilgi.BackColor = Color.FromArgb(255, 244, 229);
                bilgi.Padding = new Padding(8, 5, 8, 5);
                bilgi.SetBounds(20, 82, 420, 50);
            }
            Button red = UzakTema.Dugme("Reddet", Color.FromArgb(241, 240, 246), UzakTema.MorKoyu);
            red.SetBounds(20, 146, 200, 42);
            red.Click += delegate { Bitir(false); };
            Button kaydet = UzakTema.Dugme("Kaydet", UzakTema.Mor, Color.White);
            kaydet.SetBounds(240, 146, 200, 42);
            kaydet.Click += delegate { Bitir(true); };

            Controls.AddRange(new Control[] { baslik, dosyaYazi, bilgi, red, kaydet });
            // Esc triggers the Reddet button, which goes through Bitir(false).
            CancelButton = red;
        }

        /// <summary>
        /// Below 1 MiB, it shows whole KB rounded down with a minimum of 1: 500 bytes gives "1 KB"
        /// and 5000 gives "4 KB". Zero or negative sizes also give "1 KB". From 1 MiB up, it shows
        /// one decimal with the tr-TR comma, so 1572864 gives "1,5 MB".
        /// </summary>
        public static string BoyMetin(long b)
        {
            if (b < 1024 * 1024) return Math.Max(1L, b / 1024) + " KB";
            return (b / 1048576.0).ToString("0.0",
                new System.Globalization.CultureInfo("tr-TR")) + " MB";
        }

        private void Bitir(bool kaydet)
        {
            if (bitti) return;
            // bitti is set before Sonuc and Close, so the OnFormClosed triggered by Close does not
            // report a second time.
            bitti = true;
            if (Sonuc != null) Sonuc(kaydet);
            Close();
        }
        // Pencere yanıtsız kapatılırsa dosya reddedilmiş sayılır.
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Covers every other way of closing, such as the title-bar close box.
            if (!bitti)
            {
                bitti = true;
                if (Sonuc != null) Sonuc(false);
            }
        }
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Brings the dialog to the foreground as it appears, then plays the system Asterisk
            // sound.
            Activate();
            System.Media.SystemSounds.Asterisk.Play();
        }
    }

    // Destek ↔ müşteri mesajlaşması için ayrı küçük pencere: sağ alt köşede,
    // sohbet geçmişi okunabilir, boyutlandırılabilir, hep üstte (TopMost).
    // Kapatma düğmesi pencereyi kapatmaz, gizler (tekrar açılabilsin diye).
    internal class MesajPenceresi : Form
    {
        /// <summary>
        /// akis is the read-only history that only Ekle writes to; yaz is the input line.
        /// </summary>
        private readonly TextBox akis;
        private readonly TextBox yaz;
        public event GonderIsleyici Gonder;
        public delegate void GonderIsleyici(string metin);

        public MesajPenceresi()
        {
            Text = "NorriRo · Destek mesajı";
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            TopMost = true;
            ShowInTaskbar = false;
            ClientSize = new Size(360, 320);
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.White;
            Rectangle a = Screen.PrimaryScreen.WorkingArea;
            // Bottom-right of the primary screen's working area with a 16 px margin. Width and
            // Height include the window frame, because ClientSize was set first.
            Location = new Point(a.Right - Width - 16, a.Bottom - Height - 16);

            akis = new TextBox();
            akis.Multiline = true;
            akis.ReadOnly = true;
            akis.ScrollBars = ScrollBars.Vertical;
            akis.BackColor = Color.White;
            akis.Font = UzakTema.Yazi(9.5f, FontStyle.Regular);
            akis.Dock = DockStyle.Fill;
            akis.BorderStyle = BorderStyle.None;

            Panel alt = new Panel();
            alt.Dock = DockStyle.Bottom;
            alt.Height = 44;
            alt.Padding = new Padding(6);
            yaz = new TextBox();
            yaz.Font = UzakTema.Yazi(10, FontStyle.Regular);
            yaz.Dock = DockStyle.Fill;
            yaz.MaxLength = 1000;
            Button gonder = UzakTema.Dugme("Gönder", UzakTema.Mor, Color.White);
            gonder.Dock = DockStyle.Right;
            gonder.Width = 84;
            gonder.Click += delegate { YaziGonder(); };
            // KeyCode ignores modifiers, so Shift+Enter also sends. SuppressKeyPress stops the
            // Enter key from being processed further by the text box.
            yaz.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                { e.SuppressKeyPress = true; YaziGonder(); }
            };
            alt.Controls.Add(yaz);
            alt.Controls.Add(gonder);

            // The Fill control comes first in the collection, so the Bottom panel is docked before
            // it and the history takes the remaining space. Inside alt, yaz and gonder follow the
            // same pattern.
            Controls.Add(akis);
            Controls.Add(alt);
        }

        private void YaziGonder()
        {
            // Whitespace-only input is dropped, and the trimmed text is what Gonder receives.
            string m = yaz.Text.Trim();
            if (m.Length == 0) return;
            yaz.Text = "";        // metin önce temizlenir, iki kez
                                  // gönderilmesin diye
            if (Gonder != null) Gonder(m);
        }

        /// <summary>
        /// Entries are separated by a blank line, and the first entry gets no leading separator.
        /// Each entry reads "kim · zaman" on one line and the message on the next.
        /// </summary>
        public void Ekle(string kim, string zaman, string metin)
        {
            akis.AppendText((akis.TextLength > 0 ? "\r\n\r\n" : "")
                + kim + " · " + zaman + "\r\n" + metin);
        }

        // Kapatma düğmesi pencereyi yok etmesin — sadece gizlesin.
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user-initiated close is turned into Hide, so the history survives later Show
            // calls. Other close reasons, such as application exit, go through base and really
            // close the window.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }
    }
}

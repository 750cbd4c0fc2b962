using System;
using System.Drawing;
using System.Media;
using System.Windows.Forms;

namespace HizliAjan
{
    /// <summary>
    /// Destek kodunu gösteren pencere; bağımsız kipte ad ve telefon da toplar.
    /// </summary>
    internal class KodPenceresi : Form
    {
        public delegate void BilgiIsleyici(string ad, string tel);

        /// <summary>
        /// These static fields outlive each window. A later window prefills its boxes from them and
        /// sends them again once it is shown.
        /// </summary>
        private static string sonAd = "";
        /// <summary>
        /// Holds the trimmed phone number from the last send. It starts empty, so a first window
        /// has nothing to resend.
        /// </summary>
        private static string sonTel = "";

        private Label kodYazi;
        private Label sureYazi;
        private Label durumYazi;
        private bool iptalBildirildi;
        private TextBox adKutu;
        private TextBox telKutu;
        private System.Windows.Forms.Timer bilgiSayac;
        /// <summary>
        /// Holds the last sent "name\nphone" pair for this window only. It starts empty, so
        /// prefilled values from an earlier window still count as new when the window is shown.
        /// </summary>
        private string sonBilgi = "";

        public event EventHandler Iptal;
        public event BilgiIsleyici Bilgi;

        public KodPenceresi(string kod)
        {
            if (UzakTema.Bagimsiz)
            {
                BagimsizKur(kod);
                return;
            }

            Text = "NorriRo · Uzaktan Yardım";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            TopMost = true;
            ShowInTaskbar = false;
            ClientSize = new Size(380, 236);
            BackColor = Color.White;
            StartPosition = FormStartPosition.Manual;
            // Places the window in the bottom-right corner of the primary screen's working area,
            // 16 px from each edge, so it stays clear of the taskbar.
            Rectangle calismaAlani = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(calismaAlani.Right - Width - 16, calismaAlani.Bottom - Height - 16);

            var baslik = new Label();
            baslik.Text = "Destek kodunuz";
            baslik.Font = UzakTema.Yazi(10f, FontStyle.Bold);
            baslik.ForeColor = UzakTema.Silik;
            baslik.SetBounds(18, 14, 340, 22);

            kodYazi = new Label();
            // A 9-character code is shown in groups of three, so "123456789" becomes "123 456
            // 789". Any other length is shown unchanged.
            kodYazi.Text = kod.Length == 9 ? kod.Substring(0, 3) + " " + kod.Substring(3, 3) + " " + kod.Substring(6) : kod;
            kodYazi.Font = UzakTema.Yazi(28f, FontStyle.Bold);
            kodYazi.ForeColor = UzakTema.MorKoyu;
            kodYazi.SetBounds(14, 36, 352, 54);

            var aciklama = new Label();
            aciklama.Text = "Bu kodu NorriRo destek ekibine ya da bayinize telefonda söyleyin. Siz İzin ver demeden kimse ekranınızı göremez.";
            aciklama.Font = UzakTema.Yazi(9f, FontStyle.Regular);
            aciklama.ForeColor = UzakTema.Silik;
            aciklama.SetBounds(18, 92, 344, 36);

            sureYazi = new Label();
            sureYazi.Font = UzakTema.Yazi(9f, FontStyle.Regular);
            sureYazi.ForeColor = UzakTema.Silik;
            sureYazi.SetBounds(18, 132, 344, 18);

            durumYazi = new Label();
            durumYazi.Text = "● Bağlantı bekleniyor";
            durumYazi.Font = UzakTema.Yazi(9.5f, FontStyle.Bold);
            durumYazi.ForeColor = UzakTema.MorKoyu;
            durumYazi.SetBounds(18, 152, 344, 20);

            Button kopya = UzakTema.Dugme("Kopyala", Color.FromArgb(246, 245, 254), UzakTema.Mor);
            kopya.SetBounds(18, 184, 120, 36);
            kopya.Click += (s, e) =>
            {
                // Clipboard.SetText can throw, for example when another process holds the
                // clipboard. A failed copy only leaves the button text unchanged.
                try
                {
                    Clipboard.SetText(kod);
                    kopya.Text = "Kopyalandı";
                }
                catch { }
            };

            Button iptal = UzakTema.Dugme("Kodu iptal et", Color.FromArgb(241, 240, 246), UzakTema.MorKoyu);
            iptal.SetBounds(222, 184, 140, 36);
            iptal.Click += (s, e) => Close();

            Controls.AddRange(new Control[] { baslik, kodYazi, aciklama, sureYazi, durumYazi, kopya, iptal });

            PictureBox logo = UzakTema.LogoKutu(false, 0, 16, 16);
            if (logo != null)
            {
                logo.Left = ClientSize.Width - logo.Width - 18;
                Controls.Add(logo);
                logo.BringToFront();
            }
        }

        private void BagimsizKur(string kod)
        {
            Text = "NorriRo Destek";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = true;
            ShowInTaskbar = true;
            TopMost = false;
            ClientSize = new Size(440, 470);
            BackColor = Color.White;
            StartPosition = FormStartPosition.CenterScreen;
            if (UzakTema.Simge != null) Icon = UzakTema.Simge;

            PictureBox logo = UzakTema.LogoKutu(false, 22, 20, 28);
            // With a logo, the content starts at 64 instead of 20. Every control below is placed
            // relative to ust.
            int ust = logo != null ? 64 : 20;

            var baslik = new Label();
            baslik.Text = "Destek kodunuz — bağlanacak kişiye söyleyin:";
            baslik.Font = UzakTema.Yazi(10f, FontStyle.Bold);
            baslik.ForeColor = UzakTema.Silik;
            baslik.SetBounds(22, ust, 400, 22);

            kodYazi = new Label();
            kodYazi.Text = kod.Length == 9 ? kod.Substring(0, 3) + " " + kod.Substring(3, 3) + " " + kod.Substring(6) : kod;
            kodYazi.Font = UzakTema.Yazi(30f, FontStyle.Bold);
            kodYazi.ForeColor = UzakTema.MorKoyu;
            kodYazi.TextAlign = ContentAlignment.MiddleCenter;
            kodYazi.BackColor = Color.FromArgb(246, 245, 254);
            kodYazi.SetBounds(22, ust + 26, 396, 66);

            sureYazi = new Label();
            sureYazi.Font = UzakTema.Yazi(9f, FontStyle.Regular);
            sureYazi.ForeColor = UzakTema.Silik;
            sureYazi.TextAlign = ContentAlignment.MiddleCenter;
            sureYazi.SetBounds(22, ust + 96, 396, 18);

            durumYazi = new Label();
            durumYazi.Text = "● Bağlantı bekleniyor";
            durumYazi.Font = UzakTema.Yazi(9.5f, FontStyle.Bold);
            durumYazi.ForeColor = UzakTema.MorKoyu;
            durumYazi.TextAlign = ContentAlignment.MiddleCenter;
            durumYazi.SetBounds(22, ust + 116, 396, 20);

            var adEtiket = new Label();
            adEtiket.Text = "Adınız / firmanız (isteğe bağlı)";
            adEtiket.Font = UzakTema.Yazi(9f, FontStyle.Regular);
            adEtiket.ForeColor = UzakTema.Silik;
            adEtiket.SetBounds(22, ust + 146, 396, 18);

            adKutu = new TextBox();
            adKutu.Font = UzakTema.Yazi(10.5f, FontStyle.Regular);
            adKutu.MaxLength = 150;
            adKutu.SetBounds(22, ust + 165, 396, 26);
            adKutu.AccessibleName = "Adınız / firmanız";

            var telEtiket = new Label();
            telEtiket.Text = "Telefon (isteğe bağlı)";
            telEtiket.Font = UzakTema.Yazi(9f, FontStyle.Regular);
            telEtiket.ForeColor = UzakTema.Silik;
            telEtiket.SetBounds(22, ust + 198, 396, 18);

            telKutu = new TextBox();
            telKutu.Font = UzakTema.Yazi(10.5f, FontStyle.Regular);
            telKutu.MaxLength = 20;
            telKutu.SetBounds(22, ust + 217, 200, 26);
            telKutu.AccessibleName = "Telefon";

            adKutu.Text = sonAd;
            telKutu.Text = sonTel;
            Shown += (s, e) =>
            {
                if (sonAd != "" || sonTel != "") BilgiBildir();
            };

            bilgiSayac = new System.Windows.Forms.Timer();
            // This is a 1.2 second debounce. Every keystroke restarts the timer, so the info goes
            // out only after typing pauses, or sooner when focus leaves a box.
            bilgiSayac.Interval = 1200;
            bilgiSayac.Tick += (s, e) =>
            {
                bilgiSayac.Stop();
                BilgiBildir();
            };
            EventHandler yenidenBaslat = (s, e) =>
            {
                bilgiSayac.Stop();
                bilgiSayac.Start();
            };
            adKutu.TextChanged += yenidenBaslat;
            telKutu.TextChanged += yenidenBaslat;
            adKutu.Leave += (s, e) => BilgiBildir();
            telKutu.Leave += (s, e) => BilgiBildir();

            var uyari = new Label();
            uyari.Text = "Sizi arayıp bu programı indirten kişiyi tanımıyorsanız kodu vermeyin. NorriRo sizden para ya da banka bilgisi istemez. Siz İzin ver demeden kimse ekranınızı göremez.";
            uyari.Font = UzakTema.Yazi(8.5f, FontStyle.Regular);
            uyari.ForeColor = Color.FromArgb(154, 52, 18);
            uyari.BackColor = Color.FromArgb(255, 247, 237);
            uyari.Padding = new Padding(8, 6, 8, 6);
            uyari.SetBounds(22, ust + 254, 396, 58);

            Button kopya = UzakTema.Dugme("Kodu kopyala", Color.FromArgb(246, 245, 254), UzakTema.Mor);
            kopya.SetBounds(22, ust + 322, 160, 38);
            kopya.Click += (s, e) =>
            {
                try
                {
                    Clipboard.SetText(kod);
                    kopya.Text = "Kopyalandı";
                }
                catch { }
            };

            Button kapat = UzakTema.Dugme("Kapat", Color.FromArgb(241, 240, 246), UzakTema.MorKoyu);
            kapat.SetBounds(278, ust + 322, 140, 38);
            kapat.Click += (s, e) => Close();

            // The window height follows ust, so the buttons stay 16 px above the bottom edge
            // whether or not there is a logo.
            ClientSize = new Size(440, ust + 378);
            if (logo != null) Controls.Add(logo);
            Controls.AddRange(new Control[] { baslik, kodYazi, sureYazi, durumYazi, adEtiket, adKutu, telEtiket, telKutu, uyari, kopya, kapat });
        }

        private void BilgiBildir()
        {
            // The boxes exist only in standalone mode. In the other layout this method does
            // nothing.
            if (adKutu == null) return;
            string bilgi = adKutu.Text.Trim() + "\n" + telKutu.Text.Trim();
            // Skips the send when nothing changed. The timer, leaving a box and closing can all
            // call this for the same text, and the handler should see it only once.
            if (bilgi == sonBilgi) return;
            sonBilgi = bilgi;
            sonAd = adKutu.Text.Trim();
            sonTel = telKutu.Text.Trim();
            // The handler is copied to a local first, so one that unsubscribes between the check
            // and the call cannot cause a null call.
            BilgiIsleyici isleyici = Bilgi;
            if (isleyici != null) isleyici(adKutu.Text.Trim(), telKutu.Text.Trim());
        }

        public void Guncelle(int kalanSn, string durum)
        {
            // The remaining seconds are shown as m:ss, so 125 becomes "2:05". Zero or a negative
            // value shows the expired message instead.
            sureYazi.Text = kalanSn > 0
                ? "Kod " + (kalanSn / 60) + ":" + (kalanSn % 60).ToString("00") + " daha geçerli · tek kullanımlık"
                : "Kodun süresi doldu";
            // A null status leaves the current status text as it is, so only the countdown
            // changes.
            if (durum != null) durumYazi.Text = "● " + durum;
        }

        public void SessizKapat()
        {
            iptalBildirildi = true;
            Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // bilgiSayac is created only in standalone mode. Stopping it and flushing here sends
            // any text still waiting on the debounce before the window goes away. This happens
            // before Iptal is raised.
            if (bilgiSayac != null)
            {
                bilgiSayac.Stop();
                BilgiBildir();
            }
            // SessizKapat sets this flag first, so a silent close never raises Iptal. The flag
            // also keeps Iptal from being raised more than once.
            if (!iptalBildirildi)
            {
                iptalBildirildi = true;
                EventHandler isleyici = Iptal;
                if (isleyici != null) isleyici(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Bağlantı ya da katılma isteğini kullanıcıya onaylatan pencere; 30 saniyede yanıt yoksa reddeder.
    /// </summary>
    internal class OnayPenceresi : Form
    {
        public delegate void SonucIsleyici(bool kabul, bool kontrol);

        private readonly CheckBox kontrolKutu;
        private readonly Button izin;
        private readonly System.Windows.Forms.Timer sayac;
        private bool bitti;
        private int kalan = 30;

        public event SonucIsleyici Sonuc;

        public OnayPenceresi(string ad, string kurum) : this(ad, kurum, false, false)
        {
        }

        public OnayPenceresi(string ad, string kurum, bool katilim) : this(ad, kurum, katilim, false)
        {
        }

        public OnayPenceresi(string ad, string kurum, bool katilim, bool genel)
        {
            Text = katilim ? "NorriRo · Katılma isteği" : "NorriRo · Bağlantı isteği";
            if (UzakTema.Simge != null) Icon = UzakTema.Simge;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            ShowInTaskbar = true;
            ClientSize = new Size(470, 250);
            BackColor = Color.White;
            StartPosition = FormStartPosition.CenterScreen;

            var baslik = new Label();
            baslik.Text = "Bağlantı isteği";
            baslik.Font = UzakTema.Yazi(15f, FontStyle.Bold);
            baslik.ForeColor = UzakTema.MorKoyu;
            baslik.SetBounds(20, 16, 420, 30);

            var istek = new Label();
            istek.Text = (string.IsNullOrEmpty(ad) ? "Destek" : ad) + " (" + (string.IsNullOrEmpty(kurum) ? "NorriRo Destek" : kurum) + ") ekranınıza bağlanmak istiyor.";
            istek.Font = UzakTema.Yazi(11f, FontStyle.Bold);
            istek.ForeColor = UzakTema.MorKoyu;
            istek.SetBounds(20, 52, 430, 46);

            kontrolKutu = new CheckBox();
            kontrolKutu.Text = "Fare ve klavyemi kullanabilsin (işaretlemezseniz yalnız izler)";
            // Mouse and keyboard control is ticked by default only outside standalone mode. A
            // standalone user has to opt in.
            kontrolKutu.Checked = !UzakTema.Bagimsiz;
            kontrolKutu.Font = UzakTema.Yazi(9.5f, FontStyle.Regular);
            kontrolKutu.ForeColor = UzakTema.MorKoyu;
            kontrolKutu.SetBounds(20, 104, 430, 24);

            var bilgi = new Label();
            bilgi.Text = "Bağlantıyı istediğiniz an ekranın üstündeki \"Bağlantıyı kes\" düğmesiyle kesebilirsiniz.";
            bilgi.Font = UzakTema.Yazi(9f, FontStyle.Regular);
            bilgi.ForeColor = UzakTema.Silik;
            bilgi.SetBounds(20, 134, 430, 34);
            // The "not a NorriRo employee" warning appears only for a general connection request.
            // A join request replaces this text further down anyway.
            if (genel && !katilim)
            {
                bilgi.Text = "⚠ Bu kişi NorriRo çalışanı DEĞİL. Tanımıyorsanız Reddet'e basın. NorriRo sizden para ya da banka bilgisi istemez.";
                bilgi.Font = UzakTema.Yazi(9f, FontStyle.Bold);
                bilgi.ForeColor = Color.FromArgb(154, 52, 18);
                bilgi.BackColor = Color.FromArgb(255, 244, 229);
                bilgi.Padding = new Padding(8, 5, 8, 5);
                bilgi.SetBounds(20, 130, 430, 50);
            }

            Button reddet = UzakTema.Dugme("Reddet", Color.FromArgb(241, 240, 246), UzakTema.MorKoyu);
            reddet.SetBounds(20, 190, 200, 42);
            reddet.Click += (s, e) => Bitir(false);

            izin = UzakTema.Dugme("İzin ver (30)", UzakTema.Mor, Color.White);
            izin.SetBounds(250, 190, 200, 42);
            izin.Click += (s, e) => Bitir(true);

            Controls.AddRange(new Control[] { baslik, istek, kontrolKutu, bilgi, reddet, izin });

            PictureBox logo = UzakTema.LogoKutu(false, 0, 22, 18);
            if (logo != null)
            {
                logo.Left = ClientSize.Width - logo.Width - 20;
                Controls.Add(logo);
                logo.BringToFront();
            }

            // A join request hides the control box. Because the box stays unchecked in standalone
            // mode and keeps its default otherwise, Sonuc's second argument still follows that
            // default.
            if (katilim)
            {
                baslik.Text = "Katılma isteği";
                istek.Text = (string.IsNullOrEmpty(ad) ? "Destek" : ad) + " (" + (string.IsNullOrEmpty(kurum) ? "NorriRo Destek" : kurum) + ") de ekranınızı görmek istiyor.";
                kontrolKutu.Visible = false;
                bilgi.Text = "Şu an bağlı olan destekçinin ekip arkadaşıdır. İzin verirseniz o da ekranınızı görür; istediğiniz an kesebilirsiniz.";
            }

            // With no AcceptButton, pressing Enter cannot grant access by accident. With reddet as
            // CancelButton, pressing Esc refuses.
            AcceptButton = null;
            CancelButton = reddet;

            sayac = new System.Windows.Forms.Timer();
            sayac.Interval = 1000;
            // The counter starts at 30 and drops by one each second. At zero the dialog refuses by
            // itself, about 30 seconds after construction, because the timer starts here and not
            // when the dialog is shown.
            sayac.Tick += (s, e) =>
            {
                kalan--;
                izin.Text = "İzin ver (" + kalan + ")";
                if (kalan <= 0) Bitir(false);
            };
            sayac.Start();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Activate pulls the dialog to the front so the request is not left behind other
            // windows. The system sound draws the user's attention to it.
            Activate();
            SystemSounds.Asterisk.Play();
        }

        private void Bitir(bool kabul)
        {
            Bitir(kabul, true);
        }

        private void Bitir(bool kabul, bool kapat)
        {
            // Sonuc is raised at most once. A button click, a timeout and closing the window can
            // each reach this method.
            if (bitti) return;
            bitti = true;
            sayac.Stop();
            SonucIsleyici isleyici = Sonuc;
            // Control is reported only when access is granted. A refusal always reports false,
            // whatever the checkbox shows.
            if (isleyici != null) isleyici(kabul, kabul && kontrolKutu.Checked);
            // OnFormClosed passes false here because the window is already closing.
            if (kapat) Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Closing the window any other way, such as the title bar X, counts as a refusal
            // unless a result was already given.
            Bitir(false, false);
        }

        /// <summary>
        /// SessizKapat closes the dialog without raising Sonuc, because it sets bitti before Close.
        /// </summary>
        public void SessizKapat()
        {
            bitti = true;
            sayac.Stop();
            Close();
        }
    }
}

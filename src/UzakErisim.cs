using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace HizliAjan
{
    /// <summary>
    /// Şifreyle erişim: bu bilgisayarın ID'si ve şifresiyle, onay penceresi olmadan bağlanma.
    /// Şifre yalnız tuzlu özet olarak saklanır; doğruluğunu program denetler.
    /// </summary>
    static class UzakErisim
    {
        /// <summary>Erişim açıkken program Windows ile arka planda başlar.</summary>
        public static bool BaslangicDestekli;

        const string CALISTIR = @"Software\Microsoft\Windows\CurrentVersion\Run", DEGER = "NorriRo Destek";
        static readonly object kilit = new object();
        static string no = "", anahtar = "", tuz = "", ozet = "";
        static volatile bool acik;
        static Thread dinleyici;
        static ErisimPenceresi pencere;

        public static bool Acik { get { return acik; } }

        /// <summary>"123456789" → "123 456 789".</summary>
        public static string NoBicimli
        {
            get { return no.Length == 9 ? no.Substring(0, 3) + " " + no.Substring(3, 3) + " " + no.Substring(6) : no; }
        }

        static string Dosya { get { return Path.Combine(Gunluk.Klasor, "sifreli_erisim.json"); } }

        public static void Yukle()
        {
            try
            {
                if (!File.Exists(Dosya)) return;
                Dictionary<string, object> d = Json.Oku(File.ReadAllText(Dosya, Encoding.UTF8));
                lock (kilit)
                {
                    no = Json.Metin(d, "no");
                    anahtar = Json.Metin(d, "anahtar");
                    tuz = Json.Metin(d, "tuz");
                    ozet = Json.Metin(d, "ozet");
                    acik = Json.Evet(d, "acik") && no != "" && ozet != "";
                }
            }
            catch (Exception e) { Gunluk.Yaz("Şifreyle erişim ayarları okunamadı — " + e.Message); }
        }

        static void Kaydet()
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["no"] = no;
            d["anahtar"] = anahtar;
            d["tuz"] = tuz;
            d["ozet"] = ozet;
            d["acik"] = acik;
            Directory.CreateDirectory(Gunluk.Klasor);
            File.WriteAllText(Dosya, Json.Yaz(d), Encoding.UTF8);
        }

        /// <summary>Arka planda, erişim açıkken şifreyle bağlanma isteklerini bekler.</summary>
        public static void Basla()
        {
            if (dinleyici != null) return;
            dinleyici = new Thread(Dinle);
            dinleyici.IsBackground = true;
            dinleyici.Name = "UzakErisim";
            dinleyici.Start();
        }

        static void Dinle()
        {
            string sonHata = null;
            while (true)
            {
                if (acik)
                {
                    try
                    {
                        Dictionary<string, object> r = UzakAg.Get("erisim", UzakAg.Form("no", no, "anahtar", anahtar), 30000);
                        if (Json.Metin(r, "durum") != "tamam") throw new Exception(Json.Metin(r, "mesaj"));
                        Dictionary<string, object> istek = Json.Alt(r, "istek");
                        if (istek != null) Istek(istek);
                        sonHata = null;
                    }
                    catch (Exception e)
                    {
                        if (sonHata != e.Message) Gunluk.Yaz("Şifreyle erişim: sunucuya ulaşılamadı — " + e.Message);
                        sonHata = e.Message;
                        Thread.Sleep(5000);
                    }
                }
                Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// The right password starts a connected session at once; a wrong one, or a session
        /// already running, is refused.
        /// </summary>
        static void Istek(Dictionary<string, object> istek)
        {
            string o = Json.Metin(istek, "o"), an = Json.Metin(istek, "anahtar");
            bool kabul = SifreDogru(Json.Metin(istek, "sifre"));
            if (kabul)
            {
                Dictionary<string, object> d = new Dictionary<string, object>();
                d["o"] = o;
                d["anahtar"] = an;
                d["ad"] = Json.Metin(istek, "ad");
                d["kurum"] = Json.Metin(istek, "kurum");
                d["kontrol"] = true;
                d["sifreli"] = true;
                kabul = UzakOturum.Devral(d);
            }
            Gunluk.Yaz("Şifreyle erişim: " + Json.Metin(istek, "ad") + " — " + (kabul ? "bağlandı" : "reddedildi"));
            try { UzakAg.Post("yanit", UzakAg.Form("o", o, "anahtar", an), UzakAg.Form("kabul", kabul ? "1" : "0", "kontrol", kabul ? "1" : "0"), 15000); }
            catch (Exception e) { Gunluk.Yaz("Şifreyle erişim: yanıt gönderilemedi — " + e.Message); }
        }

        static string Ozet(string sifre, string tuzu)
        {
            using (Rfc2898DeriveBytes k = new Rfc2898DeriveBytes(sifre, Convert.FromBase64String(tuzu), 10000))
                return Convert.ToBase64String(k.GetBytes(32));
        }

        static bool SifreDogru(string sifre)
        {
            lock (kilit) return ozet != "" && sifre != "" && Ozet(sifre, tuz) == ozet;
        }

        /// <summary>
        /// Sets the password (empty boxes keep the stored one) and turns access on or off. Returns
        /// null or the text to show in the window.
        /// </summary>
        static string Ayarla(string sifre, string tekrar, bool ac)
        {
            if (sifre != tekrar) return "Şifreler aynı değil.";
            if (ac && no == "") return "Bu bilgisayarın ID'si henüz alınamadı.";
            if (ac && sifre == "" && ozet == "") return "Şifre boş olamaz.";
            lock (kilit)
            {
                if (sifre != "")
                {
                    byte[] t = new byte[16];
                    using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(t);
                    tuz = Convert.ToBase64String(t);
                    ozet = Ozet(sifre, tuz);
                }
                acik = ac;
                Kaydet();
            }
            if (BaslangicDestekli)
            {
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey(CALISTIR))
                    {
                        if (ac) k.SetValue(DEGER, "\"" + Application.ExecutablePath + "\" --arkaplan");
                        else k.DeleteValue(DEGER, false);
                    }
                }
                catch (Exception e) { Gunluk.Yaz("Şifreyle erişim: Windows ile başlatma ayarlanamadı — " + e.Message); }
            }
            Gunluk.Yaz("Şifreyle erişim " + (ac ? "açıldı" : "kapatıldı") + " (ID " + NoBicimli + ")");
            return null;
        }

        /// <summary>Bu bilgisayarın ID'sini sunucudan bir kez alır; hata yoksa null.</summary>
        static string NoAl()
        {
            if (no != "") return null;
            try
            {
                Dictionary<string, object> r = UzakAg.Post("cihaz", null, UzakAg.Form("ad", Environment.MachineName), 15000);
                if (Json.Metin(r, "durum") != "tamam") return Json.Metin(r, "mesaj");
                lock (kilit)
                {
                    no = Json.Metin(r, "no");
                    anahtar = Json.Metin(r, "anahtar");
                    Kaydet();
                }
                return null;
            }
            catch (Exception e) { return "Sunucuya ulaşılamadı: " + e.Message; }
        }

        public static void PencereAc()
        {
            // Tek pencere: açıksa öne getirilir.
            if (pencere != null && !pencere.IsDisposed)
            {
                pencere.WindowState = FormWindowState.Normal;
                pencere.Activate();
                return;
            }
            pencere = new ErisimPenceresi();
            pencere.Show();
            ErisimPenceresi p = pencere;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string hata = NoAl();
                UzakOturum.UiDe(delegate { if (!p.IsDisposed) p.NoGoster(hata); });
            });
        }

        class ErisimPenceresi : Form
        {
            private readonly Label noYazi, durum;
            private readonly TextBox sifre, tekrar;
            private readonly CheckBox acKutu;

            public ErisimPenceresi()
            {
                Text = "NorriRo · Şifreyle erişim";
                if (UzakTema.Simge != null) Icon = UzakTema.Simge;
                FormBorderStyle = FormBorderStyle.FixedSingle;
                MaximizeBox = false;
                ShowInTaskbar = true;
                ClientSize = new Size(420, 330);
                BackColor = Color.White;
                StartPosition = FormStartPosition.CenterScreen;

                Label baslik = new Label();
                baslik.Text = "Bu bilgisayarın ID'si";
                baslik.Font = UzakTema.Yazi(10f, FontStyle.Bold);
                baslik.ForeColor = UzakTema.Silik;
                baslik.SetBounds(22, 18, 376, 22);
                noYazi = new Label();
                noYazi.Text = NoBicimli != "" ? NoBicimli : "alınıyor…";
                noYazi.Font = UzakTema.Yazi(24f, FontStyle.Bold);
                noYazi.ForeColor = UzakTema.MorKoyu;
                noYazi.SetBounds(22, 42, 376, 46);

                Label e1 = new Label();
                e1.Text = "Şifre";
                e1.Font = UzakTema.Yazi(9f, FontStyle.Regular);
                e1.ForeColor = UzakTema.Silik;
                e1.SetBounds(22, 98, 376, 18);
                sifre = new TextBox();
                sifre.UseSystemPasswordChar = true;
                sifre.Font = UzakTema.Yazi(10.5f, FontStyle.Regular);
                sifre.SetBounds(22, 117, 376, 26);
                Label e2 = new Label();
                e2.Text = "Şifre (tekrar)";
                e2.Font = UzakTema.Yazi(9f, FontStyle.Regular);
                e2.ForeColor = UzakTema.Silik;
                e2.SetBounds(22, 150, 376, 18);
                tekrar = new TextBox();
                tekrar.UseSystemPasswordChar = true;
                tekrar.Font = UzakTema.Yazi(10.5f, FontStyle.Regular);
                tekrar.SetBounds(22, 169, 376, 26);

                acKutu = new CheckBox();
                acKutu.Text = "Şifreyle erişim açık" + (BaslangicDestekli ? " (Windows ile arka planda başlar)" : "");
                acKutu.Checked = acik;
                acKutu.Font = UzakTema.Yazi(9.5f, FontStyle.Regular);
                acKutu.ForeColor = UzakTema.MorKoyu;
                acKutu.SetBounds(22, 206, 376, 24);

                durum = new Label();
                durum.Font = UzakTema.Yazi(9f, FontStyle.Bold);
                durum.ForeColor = UzakTema.Kirmizi;
                durum.SetBounds(22, 234, 376, 36);

                Button kaydet = UzakTema.Dugme("Kaydet", UzakTema.Mor, Color.White);
                kaydet.SetBounds(258, 274, 140, 38);
                kaydet.Click += delegate
                {
                    string hata = Ayarla(sifre.Text, tekrar.Text, acKutu.Checked);
                    durum.ForeColor = hata == null ? UzakTema.MorKoyu : UzakTema.Kirmizi;
                    durum.Text = hata ?? (acik ? "Kaydedildi: ID " + NoBicimli + " ve şifreyle bağlanılabilir." : "Kaydedildi: şifreyle erişim kapalı.");
                    if (hata == null) { sifre.Text = ""; tekrar.Text = ""; }
                };
                AcceptButton = kaydet;

                Controls.AddRange(new Control[] { baslik, noYazi, e1, sifre, e2, tekrar, acKutu, durum, kaydet });
            }

            public void NoGoster(string hata)
            {
                noYazi.Text = NoBicimli != "" ? NoBicimli : "—";
                if (hata != null) durum.Text = hata;
            }
        }
    }
}

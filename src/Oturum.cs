using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace HizliAjan
{
    /// <summary>
    /// Bir uzak destek oturumu: kod, onay, bağlı kalma (kareler ve olaylar) ve bitiş.
    /// Ağ işleri oturumun kendi iş parçacığında döner; pencereler UzakOturum.UiDe ile açılır.
    /// </summary>
    class Oturum
    {
        /// <summary>
        /// "yeni" → "kod" (code shown) → "onay" (request on screen) → "bagli" → "bitti". A session
        /// taken over or started by password begins at "bagli".
        /// </summary>
        public volatile string Asama = "yeni";
        public readonly bool Sifreli;

        readonly object kilit = new object();
        string o = "", anahtar = "", kod = "", ad = "", kurum = "", izleyenler = "";
        DateTime kodBitis, baglanma;
        Rectangle ekran;
        byte[] sonKare;
        volatile bool kontrol, duraklat, durdu;
        string sonHata;

        // Yalnız UI iş parçacığında kullanılır.
        KodPenceresi kodP;
        OnayPenceresi onayP;
        OturumSeridi serit;
        Cerceve cerceve;
        MesajPenceresi mesajP;
        System.Windows.Forms.Timer sayac;
        readonly List<Form> pencereler = new List<Form>();

        public Oturum() { }

        /// <summary>
        /// Continues a session that the server has already connected: a handoff (DevirHazirla's
        /// dictionary) or a password connection.
        /// </summary>
        public Oturum(Dictionary<string, object> d)
        {
            o = Json.Metin(d, "o");
            anahtar = Json.Metin(d, "anahtar");
            ad = Json.Metin(d, "ad");
            kurum = Json.Metin(d, "kurum");
            kontrol = Json.Evet(d, "kontrol");
            Sifreli = Json.Evet(d, "sifreli");
            long t;
            if (long.TryParse(Json.Metin(d, "baslangic"), out t)) baglanma = new DateTime(t);
            Asama = "bagli";
        }

        string Sorgu() { return UzakAg.Form("o", o, "anahtar", anahtar); }

        int Kalan() { return Math.Max(0, (int)Math.Ceiling((kodBitis - DateTime.Now).TotalSeconds)); }

        static void Arkada(ThreadStart isle)
        {
            ThreadPool.QueueUserWorkItem(delegate { isle(); });
        }

        /// <summary>Sunucudan yeni kod ister; hata yoksa null döner.</summary>
        public string KodAl(string kaynak, string erpKullanici)
        {
            Dictionary<string, object> r;
            try { r = UzakAg.Post("kod", null, UzakAg.Form("kaynak", kaynak, "erp_kullanici", erpKullanici), 15000); }
            catch (Exception e)
            {
                Gunluk.Yaz("Uzaktan Yardım: kod alınamadı — " + e.Message);
                return "Sunucuya ulaşılamadı: " + e.Message;
            }
            if (Json.Metin(r, "durum") != "tamam")
                return Json.Metin(r, "mesaj") != "" ? Json.Metin(r, "mesaj") : "Sunucu kod vermedi.";
            o = Json.Metin(r, "o");
            anahtar = Json.Metin(r, "anahtar");
            kod = Json.Metin(r, "kod");
            kodBitis = DateTime.Now.AddSeconds((double)Json.Sayi(r, "kalan"));
            Asama = "kod";
            Gunluk.Yaz("Uzaktan Yardım: kod alındı (oturum " + o + ")");
            return null;
        }

        public void Baslat()
        {
            UzakOturum.UiDe(Asama == "kod" ? (MethodInvoker)KodGoster : Baglan);
            Thread t = new Thread(Dongu);
            t.IsBackground = true;
            t.Name = "UzakOturum " + o;
            t.Start();
        }

        public Dictionary<string, object> Sozluk()
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["durum"] = "tamam";
            d["asama"] = Asama;
            d["kod"] = kod;
            d["kalan"] = Kalan();
            return d;
        }

        // --- sunucu döngüsü ---
        void Dongu()
        {
            while (Asama != "bitti")
            {
                // DevirHazirla waits for durdu, so no request is under way while the state is
                // handed over.
                if (duraklat) { durdu = true; Thread.Sleep(100); continue; }
                durdu = false;
                try
                {
                    if (Asama == "kod") Bekle();
                    else if (Asama == "bagli") KareGonder();
                    sonHata = null;
                }
                catch (Exception e)
                {
                    if (sonHata != e.Message) Gunluk.Yaz("Uzaktan Yardım: sunucuya ulaşılamadı — " + e.Message);
                    sonHata = e.Message;
                    Thread.Sleep(2000);
                }
                Thread.Sleep(Asama == "bagli" ? 250 : 1000);
            }
        }

        /// <summary>A reply with durum "hata" ends the session with its message.</summary>
        bool Tamam(Dictionary<string, object> r)
        {
            if (Json.Metin(r, "durum") == "tamam") return true;
            Bitir(Json.Metin(r, "mesaj") != "" ? Json.Metin(r, "mesaj") : "Sunucu oturumu bitirdi.", false);
            return false;
        }

        bool Gonder(string islem, params string[] kv)
        {
            try { return Tamam(UzakAg.Post(islem, Sorgu(), UzakAg.Form(kv), 15000)); }
            catch (Exception e)
            {
                Gunluk.Yaz("Uzaktan Yardım: " + islem + " gönderilemedi — " + e.Message);
                return false;
            }
        }

        void Bekle()
        {
            Dictionary<string, object> r = UzakAg.Get("bekle", Sorgu(), 20000);
            if (!Tamam(r)) return;
            if (r.ContainsKey("kalan")) kodBitis = DateTime.Now.AddSeconds((double)Json.Sayi(r, "kalan"));
            Dictionary<string, object> istek = Json.Alt(r, "istek");
            if (istek == null || Asama != "kod") return;
            Asama = "onay";
            ad = Json.Metin(istek, "ad");
            kurum = Json.Metin(istek, "kurum");
            bool genel = Json.Evet(istek, "genel");
            UzakOturum.UiDe(delegate { OnayGoster(genel); });
        }

        void KareGonder()
        {
            byte[] kare = EkranAl(), paket = null;
            if (kare != null && !Esit(kare, sonKare)) paket = kare;
            Dictionary<string, object> r = UzakAg.Kare(Sorgu(), paket, 15000);
            if (!Tamam(r)) return;
            if (paket != null) sonKare = paket;
            string iz = Json.Metin(r, "izleyenler");
            if (iz != izleyenler)
            {
                izleyenler = iz;
                UzakOturum.UiDe(delegate { if (serit != null && !serit.IsDisposed) serit.Izleyenler(iz); });
            }
            foreach (Dictionary<string, object> olay in Json.Liste(r, "olaylar")) Isle(olay);
        }

        byte[] EkranAl()
        {
            Rectangle e = ekran;
            if (e.Width <= 0 || e.Height <= 0) return null;
            try
            {
                using (Bitmap b = new Bitmap(e.Width, e.Height))
                using (MemoryStream m = new MemoryStream())
                {
                    using (Graphics g = Graphics.FromImage(b)) g.CopyFromScreen(e.Location, Point.Empty, e.Size);
                    b.Save(m, ImageFormat.Jpeg);
                    return m.ToArray();
                }
            }
            catch (Exception x)
            {
                if (sonHata != x.Message) Gunluk.Yaz("Uzaktan Yardım: ekran alınamadı — " + x.Message);
                sonHata = x.Message;
                return null;
            }
        }

        static bool Esit(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        void Isle(Dictionary<string, object> olay)
        {
            switch (Json.Metin(olay, "tur"))
            {
                case "fare":
                case "tus":
                    // Mouse and keyboard only while the bar's "Fare/klavye" box is ticked.
                    if (kontrol) Girdi.Uygula(olay, ekran);
                    break;
                case "mesaj":
                    UzakOturum.UiDe(delegate
                    {
                        if (!MesajAc()) return;
                        mesajP.Ekle(Json.Metin(olay, "kim"), Json.Metin(olay, "zaman"), Json.Metin(olay, "metin"));
                    });
                    break;
                case "dosya":
                    UzakOturum.UiDe(delegate { DosyaSor(olay); });
                    break;
                case "katil":
                    UzakOturum.UiDe(delegate { KatilSor(olay); });
                    break;
                case "yonetici":
                    if (UzakOturum.YoneticiDestekli) UzakOturum.YoneticiIste();
                    else Gunluk.Yaz("Uzaktan Yardım: yönetici isteği geldi; program zaten yönetici olarak çalışıyor");
                    break;
                case "bitti":
                    Bitir(Json.Metin(olay, "neden") != "" ? Json.Metin(olay, "neden") : "Destek bağlantıyı kesti.", false);
                    break;
            }
        }

        // --- pencereler (UI iş parçacığı) ---
        void KodGoster()
        {
            if (Asama == "bitti") return;
            kodP = new KodPenceresi(kod);
            kodP.Iptal += delegate { Bitir(UzakOturum.IPTAL_NEDEN, true); };
            kodP.Bilgi += delegate(string a, string t) { Arkada(delegate { Gonder("bilgi", "ad", a, "tel", t); }); };
            kodP.Guncelle(Kalan(), null);
            kodP.Show();
            SayacKur();
        }

        void SayacKur()
        {
            if (sayac != null) return;
            sayac = new System.Windows.Forms.Timer();
            sayac.Interval = 1000;
            sayac.Tick += delegate
            {
                if (Asama == "bagli" && serit != null) serit.Sure((int)(DateTime.Now - baglanma).TotalSeconds);
                else if (kodP != null && (Asama == "kod" || Asama == "onay"))
                {
                    kodP.Guncelle(Kalan(), null);
                    if (Asama == "kod" && Kalan() <= 0) Bitir("Kodun süresi doldu.", false);
                }
            };
            sayac.Start();
        }

        void OnayGoster(bool genel)
        {
            if (Asama != "onay") return;
            if (kodP != null) kodP.Guncelle(Kalan(), "Bağlantı isteği geldi");
            onayP = new OnayPenceresi(ad, kurum, false, genel);
            onayP.Sonuc += delegate(bool kabul, bool k)
            {
                Arkada(delegate
                {
                    if (!Gonder("yanit", "kabul", kabul ? "1" : "0", "kontrol", k ? "1" : "0")) return;
                    if (!kabul) { Bitir("Bağlantı isteğini reddettiniz.", false); return; }
                    kontrol = k;
                    Asama = "bagli";
                    UzakOturum.UiDe(Baglan);
                });
            };
            onayP.Show();
        }

        void Baglan()
        {
            if (Asama != "bagli") return;
            if (kodP != null) { kodP.SessizKapat(); kodP = null; }
            if (baglanma == DateTime.MinValue) baglanma = DateTime.Now;
            ekran = Screen.PrimaryScreen.Bounds;
            serit = new OturumSeridi(ad, kurum, kontrol, ekran);
            serit.Kes += delegate { Bitir("Bağlantıyı siz kestiniz.", true); };
            serit.Mesaj += delegate { MesajAc(); };
            serit.Dosya += delegate { DosyaSec(); };
            serit.KontrolDegisti += delegate
            {
                bool k = serit.KontrolIzni;
                kontrol = k;
                Arkada(delegate { Gonder("kontrol", "kontrol", k ? "1" : "0"); });
            };
            cerceve = new Cerceve(ekran, 4);
            cerceve.Goster();
            serit.Show();
            serit.Sure((int)(DateTime.Now - baglanma).TotalSeconds);
            SystemEvents.DisplaySettingsChanged += EkranDegisti;
            SayacKur();
            Gunluk.Yaz("Uzaktan Yardım: bağlandı (oturum " + o + ")");
        }

        void EkranDegisti(object s, EventArgs e)
        {
            UzakOturum.UiDe(delegate
            {
                if (Asama != "bagli" || serit == null) return;
                ekran = Screen.PrimaryScreen.Bounds;
                sonKare = null;
                serit.EkranDegisti(ekran);
                cerceve.Kapat();
                cerceve = new Cerceve(ekran, 4);
                cerceve.Goster();
            });
        }

        /// <summary>Creates the message window on first use and shows it; false once the session is over.</summary>
        bool MesajAc()
        {
            if (Asama == "bitti") return false;
            if (mesajP == null)
            {
                mesajP = new MesajPenceresi();
                mesajP.Gonder += delegate(string m)
                {
                    mesajP.Ekle("Siz", DateTime.Now.ToString("HH:mm"), m);
                    Arkada(delegate { Gonder("mesaj", "metin", m); });
                };
            }
            mesajP.Show();
            return true;
        }

        void DosyaSor(Dictionary<string, object> olay)
        {
            if (Asama == "bitti") return;
            string no = Json.Metin(olay, "no"), dosyaAd = Json.Metin(olay, "ad");
            DosyaPenceresi p = new DosyaPenceresi(Json.Metin(olay, "kim"), dosyaAd, (long)Json.Sayi(olay, "boy"), Json.Evet(olay, "genel"));
            p.Sonuc += delegate(bool kaydet)
            {
                pencereler.Remove(p);
                if (kaydet) Arkada(delegate { DosyaIndir(no, dosyaAd); });
            };
            pencereler.Add(p);
            p.Show();
        }

        void DosyaIndir(string no, string dosyaAd)
        {
            try
            {
                long toplam;
                byte[] veri = UzakAg.Bayt("dosya_al", Sorgu() + "&" + UzakAg.Form("no", no), 120000, out toplam);
                string klasor = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"), "NorriRo Destek");
                Directory.CreateDirectory(klasor);
                // An existing file is kept: the new one becomes "ad (2).uzantı" and so on.
                string kok = Path.GetFileNameWithoutExtension(Path.GetFileName(dosyaAd)), uzanti = Path.GetExtension(dosyaAd);
                if (kok == "") kok = "dosya";
                string yol = Path.Combine(klasor, kok + uzanti);
                for (int i = 2; File.Exists(yol); i++) yol = Path.Combine(klasor, kok + " (" + i + ")" + uzanti);
                File.WriteAllBytes(yol, veri);
                Gunluk.Yaz("Uzaktan Yardım: dosya kaydedildi — " + yol + " (" + toplam + " bayt)");
                try { Process.Start(klasor); }
                catch (Exception e) { Gunluk.Yaz("Uzaktan Yardım: klasör açılamadı — " + e.Message); }
            }
            catch (Exception e) { Gunluk.Yaz("Uzaktan Yardım: dosya alınamadı — " + e.Message); }
        }

        void DosyaSec()
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Title = "Desteğe gönderilecek dosya";
                if (d.ShowDialog() != DialogResult.OK) return;
                string yol = d.FileName;
                Arkada(delegate { DosyaGonder(yol); });
            }
        }

        void DosyaGonder(string yol)
        {
            string dosyaAdi = Path.GetFileName(yol), hata = null;
            try
            {
                Dictionary<string, object> r = UzakAg.Dosyali("dosya", "d", Sorgu() + "&" + UzakAg.Form("ad", dosyaAdi), File.ReadAllBytes(yol), 120000);
                if (Json.Metin(r, "durum") != "tamam") hata = Json.Metin(r, "mesaj");
            }
            catch (Exception e) { hata = e.Message; }
            Gunluk.Yaz("Uzaktan Yardım: dosya " + dosyaAdi + (hata == null ? " gönderildi" : " gönderilemedi — " + hata));
            UzakOturum.UiDe(delegate
            {
                if (UzakOturum.Simge == null) return;
                if (hata == null) UzakOturum.Simge.ShowBalloonTip(4000, "Dosya gönderildi", dosyaAdi, ToolTipIcon.Info);
                else UzakOturum.Simge.ShowBalloonTip(6000, "Dosya gönderilemedi", dosyaAdi + ": " + hata, ToolTipIcon.Warning);
            });
        }

        void KatilSor(Dictionary<string, object> olay)
        {
            if (Asama == "bitti") return;
            string no = Json.Metin(olay, "no");
            OnayPenceresi p = new OnayPenceresi(Json.Metin(olay, "ad"), Json.Metin(olay, "kurum"), true);
            p.Sonuc += delegate(bool kabul, bool k)
            {
                pencereler.Remove(p);
                Arkada(delegate { Gonder("katil_yanit", "no", no, "kabul", kabul ? "1" : "0"); });
            };
            pencereler.Add(p);
            p.Show();
        }

        static void Kapat(Form f)
        {
            try
            {
                if (f == null || f.IsDisposed) return;
                if (f is OnayPenceresi) ((OnayPenceresi)f).SessizKapat();
                else if (f is KodPenceresi) ((KodPenceresi)f).SessizKapat();
                else { f.Close(); f.Dispose(); }
            }
            catch (Exception e) { Gunluk.Yaz("Uzaktan Yardım: pencere kapatılamadı — " + e.Message); }
        }

        void PencereleriKapat()
        {
            if (sayac != null) { sayac.Stop(); sayac.Dispose(); sayac = null; }
            SystemEvents.DisplaySettingsChanged -= EkranDegisti;
            Kapat(kodP);
            Kapat(onayP);
            Kapat(serit);
            Kapat(mesajP);
            foreach (Form f in pencereler.ToArray()) Kapat(f);
            if (cerceve != null) cerceve.Kapat();
        }

        // --- bitiş ve devir ---
        /// <summary>
        /// Ends the session once: closes its windows, tells the server when bildir, then reports
        /// to UzakOturum.
        /// </summary>
        public void Bitir(string neden, bool bildir)
        {
            lock (kilit)
            {
                if (Asama == "bitti") return;
                Asama = "bitti";
            }
            Gunluk.Yaz("Uzaktan Yardım: oturum bitti (" + o + ") — " + neden);
            UzakOturum.UiDe(PencereleriKapat);
            if (bildir)
                Arkada(delegate
                {
                    try { UzakAg.Post("kapat", Sorgu(), UzakAg.Form("neden", neden), 10000); }
                    catch (Exception e) { Gunluk.Yaz("Uzaktan Yardım: kapatma bildirilemedi — " + e.Message); }
                });
            UzakOturum.Bitti(this, neden);
        }

        /// <summary>Stops the loop and closes the windows without telling anyone (handoff).</summary>
        public void Birak()
        {
            lock (kilit) Asama = "bitti";
            UzakOturum.UiDe(PencereleriKapat);
        }

        /// <summary>Pauses the loop and waits up to 20 s for the request under way to finish.</summary>
        public void Duraklat()
        {
            duraklat = true;
            for (int i = 0; i < 200 && !durdu && Asama == "bagli"; i++) Thread.Sleep(100);
        }

        public void Surdur() { duraklat = false; }

        public Dictionary<string, object> DevirSozluk()
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["o"] = o;
            d["anahtar"] = anahtar;
            d["ad"] = ad;
            d["kurum"] = kurum;
            d["kontrol"] = kontrol;
            d["sifreli"] = Sifreli;
            d["baslangic"] = baglanma.Ticks.ToString();
            return d;
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static HizliAjan.Tests.Ortam;

namespace HizliAjan.Tests
{
    /// <summary>Jobs 1–6: start, the code, name and phone, cancel, expiry, approval.</summary>
    public class KodTestleri : IDisposable
    {
        public void Dispose() { Temizle(); }

        static string OturumNo(string kod)
        {
            // The session id is the word after " o=", e.g. "... kod o=ab12 tamam kod=123456789"
            // gives "ab12". First throws if no such line exists yet.
            lock (Sunucu.Satirlar)
            {
                string s = Sunucu.Satirlar.First(x => x.Contains("kod=" + kod));
                return s.Substring(s.IndexOf(" o=") + 3).Split(' ')[0];
            }
        }

        [Fact]
        public void Program_baslayinca_kod_alir_arkaplanda_erisim_kapaliyken_kapanir()
        {
            // Without a settings file access is off, so --arkaplan must exit on its own within 30
            // s.
            File.Delete(Path.Combine(Gunluk.Klasor, "sifreli_erisim.json"));
            // Only server lines written after this point count.
            int once = Sunucu.Satirlar.Count;
            using (Process p = Program(""))
            {
                try { Bekle(() => Sunucu.Satirlar.Skip(once).Any(s => s.Contains(" kod o=") && s.Contains("tamam kod=")), "programın kod isteği"); }
                finally { p.Kill(); }
            }
            using (Process p = Program("--arkaplan"))
                Assert.True(p.WaitForExit(30000), "--arkaplan, erişim kapalıyken kapanmalı");
        }

        [Fact]
        public void Kod_penceresi_sunucunun_kodunu_ve_geri_sayimi_gosterir()
        {
            string kod = KodAl();
            Assert.Matches("^[0-9]{9}$", kod);
            KodPenceresi p = Pencere<KodPenceresi>();
            // For example, "123456789" is shown as "123 456 789".
            string bicimli = kod.Substring(0, 3) + " " + kod.Substring(3, 3) + " " + kod.Substring(6);
            Assert.True(Ui(() => Denetimler(p).Any(c => c.Text == bicimli)));
            // The default lifetime is 600 s (10:00), so after the first tick the countdown reads
            // 9:5x.
            Bekle(() => Ui(() => Denetimler(p).Any(c => c.Text.StartsWith("Kod 9:5"))), "geri sayım");
            // A second request while the code is open returns the same session.
            Assert.Equal(kod, Json.Metin(UzakOturum.Baslat("", ""), "kod"));
        }

        [Fact]
        public void Sunucuya_ulasilamazsa_hata_mesaji_doner_ve_oturum_acilmaz()
        {
            // The server is restarted in finally so later tests have it again.
            Sunucu.Durdur();
            try
            {
                var r = UzakOturum.Baslat("", "");
                Assert.Equal("hata", Json.Metin(r, "durum"));
                Assert.StartsWith("Sunucuya ulaşılamadı", Json.Metin(r, "mesaj"));
                Assert.Equal("yok", Json.Metin(UzakOturum.DurumSozluk(), "asama"));
            }
            finally { Sunucu.Baslat(Port); }
        }

        [Fact]
        public void Yazilan_ad_ve_telefon_sunucuya_ulasir()
        {
            string kod = KodAl();
            KodPenceresi p = Pencere<KodPenceresi>();
            TextBox[] kutular = Ui(() => Denetimler(p).OfType<TextBox>().ToArray());
            Ui(() => { kutular[0].Text = "Deniz Yılmaz"; kutular[1].Text = "0555 111 22 33"; });
            string o = OturumNo(kod);
            // The name and phone reach the server with no button pressed.
            Bekle(() => { var d = Destek("destek_durum", "o", o); return Json.Metin(d, "ad") == "Deniz Yılmaz" && Json.Metin(d, "tel") == "0555 111 22 33"; }, "ad ve telefon");
        }

        [Fact]
        public void Kod_penceresini_kapatmak_kodu_iptal_eder_ve_sunucuya_bildirir()
        {
            int once = Bitenler.Count;
            string kod = KodAl();
            string o = OturumNo(kod);
            KodPenceresi p = Pencere<KodPenceresi>();
            Ui(() => p.Close());
            Assert.Equal(UzakOturum.IPTAL_NEDEN, Bitis(once));
            Bekle(() => Json.Metin(Destek("destek_durum", "o", o), "neden") == UzakOturum.IPTAL_NEDEN, "kapat bildirimi");
            // After cancelling, the code can no longer be used to connect.
            Assert.Equal("hata", Json.Metin(Destek("destek_baglan", "kod", kod, "ad", "X"), "durum"));
        }

        [Fact]
        public void Suresi_dolan_kod_oturumu_bitirir()
        {
            int once = Bitenler.Count;
            // The code is issued with a 2 s lifetime. Restoring 600 right after still lets this
            // code run out, and no other test keeps the short value.
            Sunucu.KodSuresi = 2;
            try { KodAl(); }
            finally { Sunucu.KodSuresi = 600; }
            Assert.Equal("Kodun süresi doldu.", Bitis(once));
            Bekle(() => !Acik<KodPenceresi>(), "kod penceresi kapansın");
        }

        [Fact]
        public void Baglanti_istegi_genel_uyariyla_sorulur_reddedilirse_oturum_biter()
        {
            int once = Bitenler.Count;
            // With "genel" set to "1" the approval window must carry the outside-party warning
            // checked below.
            string o = Json.Metin(Destek("destek_baglan", "kod", KodAl(), "ad", "Can", "kurum", "Dış firma", "genel", "1"), "o");
            OnayPenceresi onay = Pencere<OnayPenceresi>();
            Assert.True(Ui(() => Denetimler(onay).Any(c => c.Text.Contains("Can (Dış firma)"))));
            Assert.True(Ui(() => Denetimler(onay).Any(c => c.Text.Contains("NorriRo çalışanı DEĞİL"))));
            Tikla(onay, "Reddet");
            Assert.Equal("Bağlantı isteğini reddettiniz.", Bitis(once));
            Assert.Equal("reddedildi", Json.Metin(Destek("destek_durum", "o", o), "asama"));
            Assert.False(Acik<OturumSeridi>());
        }
    }
}

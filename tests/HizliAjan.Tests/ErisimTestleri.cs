using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static HizliAjan.Tests.Ortam;

namespace HizliAjan.Tests
{
    /// <summary>Jobs 14–16: password access, the background start, the admin handoff.</summary>
    public class ErisimTestleri : IDisposable
    {
        /// <summary>
        /// Per-user autostart key.
        /// </summary>
        const string RUN = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public void Dispose() { Temizle(); }

        /// <summary>
        /// Relies on control order: the first text box is the password, the second the repeat. The
        /// last label holds the result message.
        /// </summary>
        static string Kaydet(Form p, string sifre, string tekrar, bool acik)
        {
            TextBox[] k = Ui(() => Denetimler(p).OfType<TextBox>().ToArray());
            CheckBox ac = Bul<CheckBox>(p, "Şifreyle erişim açık");
            Ui(() => { k[0].Text = sifre; k[1].Text = tekrar; ac.Checked = acik; });
            Tikla(p, "Kaydet");
            return Ui(() => Denetimler(p).OfType<Label>().Last().Text);
        }

        static object RunDegeri()
        {
            // Null when either the key or the value is absent.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RUN)) return k == null ? null : k.GetValue("NorriRo Destek");
        }

        static string SifreyleBaglan(string no, string sifre)
        {
            return Json.Metin(Destek("destek_sifre", "no", no, "sifre", sifre, "ad", "Uzman", "kurum", "NorriRo", "genel", "0"), "o");
        }

        [Fact]
        public void Sifreyle_erisim_penceresi_sifreyi_ozet_olarak_saklar_dogru_sifre_onaysiz_baglanir()
        {
            string ayarlar = Path.Combine(Gunluk.Klasor, "sifreli_erisim.json");
            UzakErisim.BaslangicDestekli = true;
            UzakErisim.Yukle();
            UzakErisim.Basla();
            Ui(() => UzakErisim.PencereAc());
            Form p = Pencere<Form>(f => f.Text == "NorriRo · Şifreyle erişim");
            try
            {
                Label no = Bekle(() => Ui(() => Denetimler(p).OfType<Label>().FirstOrDefault(l => Regex.IsMatch(l.Text, @"^\d{3} \d{3} \d{3}$"))), "ID");
                Assert.Equal(UzakErisim.NoBicimli, Ui(() => no.Text));
                string cihaz = UzakErisim.NoBicimli.Replace(" ", "");
                // Opening the window again must not create a second one.
                Ui(() => UzakErisim.PencereAc());
                Assert.Equal(1, Ui(() => Application.OpenForms.Cast<Form>().Count(f => f.Text == p.Text)));

                Assert.Equal("Şifreler aynı değil.", Kaydet(p, "gizli-1", "gizli-2", true));
                Assert.Equal("Şifre boş olamaz.", Kaydet(p, "", "", true));
                // Failed validation leaves access off.
                Assert.False(UzakErisim.Acik);
                Kaydet(p, "gizli-1", "gizli-1", true);
                Assert.True(UzakErisim.Acik);
                Assert.DoesNotContain("gizli-1", File.ReadAllText(ayarlar));
                // The path is quoted so spaces survive, and the program starts with --arkaplan.
                Assert.Equal("\"" + Application.ExecutablePath + "\" --arkaplan", RunDegeri());

                // A wrong password is refused; the right one connects with no approval window.
                int once = Bitenler.Count;
                string o = SifreyleBaglan(cihaz, "yanlis");
                Bekle(() => Json.Metin(Destek("destek_durum", "o", o), "asama") == "reddedildi", "yanlış şifre reddi");
                o = SifreyleBaglan(cihaz, "gizli-1");
                Bekle(() => Json.Metin(Destek("destek_durum", "o", o), "asama") == "bagli", "doğru şifre");
                Pencere<OturumSeridi>();
                Assert.False(Acik<OnayPenceresi>());
                Tikla(Pencere<OturumSeridi>(), "Bağlantıyı kes");
                Assert.Equal("Bağlantıyı siz kestiniz.", Bitis(once));
                Assert.True(UzakOturum.SonSifreli);

                // Started again in the background, the program itself answers the same way.
                string acikAyar = File.ReadAllText(ayarlar);
                Kaydet(p, "", "", false);
                Assert.False(UzakErisim.Acik);
                Assert.Null(RunDegeri());
                File.WriteAllText(ayarlar, acikAyar);
                using (Process arka = Program("--arkaplan"))
                {
                    try
                    {
                        o = SifreyleBaglan(cihaz, "yanlis");
                        Bekle(() => Json.Metin(Destek("destek_durum", "o", o), "asama") == "reddedildi", "arka plan: yanlış şifre");
                        o = SifreyleBaglan(cihaz, "gizli-1");
                        Bekle(() => Json.Metin(Destek("destek_durum", "o", o), "asama") == "bagli", "arka plan: doğru şifre");
                        // Frames under the new session id show that the background process is
                        // serving the session.
                        Bekle(() => Satir(s => s.Contains(" kare o=" + o + " ")), "arka plan: kareler");
                        Assert.False(arka.HasExited);
                    }
                    finally { arka.Kill(); }
                }
            }
            finally
            {
                // Deleting the settings and reloading leaves access off for later tests.
                File.Delete(ayarlar);
                UzakErisim.Yukle();
                Ui(() => p.Close());
            }
        }

        [Fact]
        public void Yonetici_istegi_devir_ve_devralan_kopya_ayni_oturumu_surdurur()
        {
            bool istendi = false;
            Action h = delegate { istendi = true; };
            UzakOturum.YoneticiDestekli = true;
            UzakOturum.YoneticiIstendi += h;
            try
            {
                string o = Bagla(true);
                Destek("destek_olay", "o", o, "tur", "yonetici");
                Bekle(() => istendi, "YoneticiIstendi");

                // Preparing a handoff pauses frames: the count must not move for 1.5 s, and it
                // resumes only after cancelling.
                var devir = UzakOturum.DevirHazirla();
                Assert.Equal(o, Json.Metin(devir, "o"));
                int kare = Sunucu.Satirlar.Count(s => s.Contains(" kare o=" + o + " "));
                System.Threading.Thread.Sleep(1500);
                Assert.Equal(kare, Sunucu.Satirlar.Count(s => s.Contains(" kare o=" + o + " ")));
                UzakOturum.DevirIptal();
                Bekle(() => Sunucu.Satirlar.Count(s => s.Contains(" kare o=" + o + " ")) > kare, "devir iptalinden sonra kareler");

                int once = Bitenler.Count;
                devir = UzakOturum.DevirHazirla();
                string dosya = Path.Combine(Gunluk.Klasor, "devir_test.json");
                File.WriteAllText(dosya, Json.Yaz(devir));
                // Handing off closes the local session without ending it. The end list stays
                // unchanged and the server still reports "bagli".
                UzakOturum.Devret();
                Bekle(() => !Acik<OturumSeridi>(), "şerit kapansın");
                Assert.Equal("yok", Json.Metin(UzakOturum.DurumSozluk(), "asama"));
                int simdi = Sunucu.Satirlar.Count;
                using (Process kopya = Program("--devral \"" + dosya + "\""))
                {
                    // Only lines after the launch count, so frames sent before the handoff cannot
                    // satisfy the wait.
                    try { Bekle(() => Sunucu.Satirlar.Skip(simdi).Any(s => s.Contains(" kare o=" + o + " → tamam")), "devralan kopyanın kareleri"); }
                    finally { kopya.Kill(); }
                }
                // The taking-over copy consumes the handoff file.
                Assert.False(File.Exists(dosya));
                Assert.Equal(once, Bitenler.Count);
                Assert.Equal("bagli", Json.Metin(Destek("destek_durum", "o", o), "asama"));
                // An empty session id must be refused.
                Assert.False(UzakOturum.Devral(Json.Oku("{\"o\":\"\"}")));
            }
            finally { UzakOturum.YoneticiIstendi -= h; }
        }
    }
}

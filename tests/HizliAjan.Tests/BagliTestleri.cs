using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;
using static HizliAjan.Tests.Ortam;

namespace HizliAjan.Tests
{
    /// <summary>Jobs 7–13: a connected session, from the bar to the end.</summary>
    public class BagliTestleri : IDisposable
    {
        public void Dispose() { Temizle(); }

        /// <summary>
        /// The text is regex-escaped, so the parentheses in log messages such as "(fare bas)" are
        /// matched literally.
        /// </summary>
        static int Sayi(string metin) { return Regex.Matches(Gunluk.Metin(), Regex.Escape(metin)).Count; }

        /// <summary>
        /// Posts the raw bytes as one upload. Only the file name is URI-escaped; the session id is
        /// appended as it is.
        /// </summary>
        static byte[] DestekDosya(string o, string ad, byte[] veri)
        {
            using (WebClient w = new WebClient())
                return w.UploadData(Adres("destek_dosya") + "&o=" + o + "&ad=" + Uri.EscapeDataString(ad), veri);
        }

        [Fact]
        public void Baglaninca_serit_cerceve_ve_kareler_gelir_serit_kuculup_acilir()
        {
            string o = Bagla(true);
            OturumSeridi serit = Pencere<OturumSeridi>();
            Assert.False(Acik<KodPenceresi>());
            // The frame is counted as visible CerceveParca forms. It must be exactly four.
            Assert.Equal(4, Ui(() => Application.OpenForms.Cast<Form>().Count(f => f.GetType().Name == "CerceveParca" && f.Visible)));
            // Only the leading digits of the elapsed time are compared, so a tick between polls
            // does not break the match.
            Bekle(() => Ui(() => Denetimler(serit).Any(c => c.Text.StartsWith("● Ayşe ekranınızı görüyor · 00:0"))), "süre");
            // The stand-in answers JSON until the first frame has come, then the JPEG.
            Bekle(() => new WebClient().DownloadData(Adres("destek_kare") + "&o=" + o).Take(2).SequenceEqual(new byte[] { 0xFF, 0xD8 }), "JPEG kare");

            // Collapsing the bar swaps it for the corner button. The protected area must then hold
            // only the button's bounds, and after reopening only the bar's bounds.
            Tikla(serit, "▴");
            KoseDugmesi kose = Pencere<KoseDugmesi>();
            Assert.False(Ui(() => serit.Visible));
            Assert.Equal(new[] { Ui(() => kose.Bounds) }, Girdi.Korunan);
            Ui(() => serit.Ac());
            Assert.True(Ui(() => serit.Visible && !kose.Visible));
            Assert.Equal(new[] { Ui(() => serit.Bounds) }, Girdi.Korunan);
        }

        [Fact]
        public void Fare_ve_klavye_yalniz_izinliyken_ve_korunan_alan_disinda_uygulanir()
        {
            string o = Bagla(true);
            // Events are sent only after the protected area exists; otherwise the click on the bar
            // would not be dropped.
            Bekle(() => Girdi.Korunan.Length == 1, "korunan alan");
            Rectangle serit = Girdi.Korunan[0];
            // The log accumulates across tests, so failure counts are compared as differences from
            // these baselines.
            int fare = Sayi("Girdi uygulanamadı (fare bas)"), tus = Sayi("Girdi uygulanamadı (tus bas)");
            // Outside the bar the event reaches SendInput, which fails under Mono and is logged.
            Destek("destek_olay", "o", o, "tur", "fare", "x", "300", "y", "500", "eylem", "bas", "dugme", "sol");
            Bekle(() => Sayi("Girdi uygulanamadı (fare bas)") == fare + 1, "fare olayı");
            // A click on the bar is dropped; the key after it shows that it was handled.
            Destek("destek_olay", "o", o, "tur", "fare", "x", (serit.X + 10).ToString(), "y", (serit.Y + 10).ToString(), "eylem", "bas", "dugme", "sol");
            // Events are handled in order, so once this key is logged the earlier click on the bar
            // has been processed.
            Destek("destek_olay", "o", o, "tur", "tus", "vk", "65", "eylem", "bas");
            Bekle(() => Sayi("Girdi uygulanamadı (tus bas)") == tus + 1, "tuş olayı");
            Assert.Equal(fare + 1, Sayi("Girdi uygulanamadı (fare bas)"));

            // Unticking the bar's box tells the server and stops remote input.
            OturumSeridi s = Pencere<OturumSeridi>();
            CheckBox kutu = Bul<CheckBox>(s, "Fare");
            Ui(() => kutu.Checked = false);
            // Input is sent only after the server reports control off, so the key below cannot
            // slip in before the change.
            Bekle(() => !Json.Evet(Destek("destek_durum", "o", o), "kontrol"), "kontrol 0");
            Destek("destek_olay", "o", o, "tur", "tus", "vk", "65", "eylem", "bas");
            Destek("destek_olay", "o", o, "tur", "mesaj", "metin", "işaret");
            // The message window appearing shows that the key sent before it was processed, so the
            // count check below is not premature.
            Pencere<MesajPenceresi>();
            Assert.Equal(tus + 1, Sayi("Girdi uygulanamadı (tus bas)"));
        }

        [Fact]
        public void Mesajlar_iki_yonde_gider_ve_pencerede_gorunur()
        {
            string o = Bagla(true);
            Destek("destek_olay", "o", o, "tur", "mesaj", "metin", "Merhaba, ekranınızı görüyorum");
            MesajPenceresi m = Pencere<MesajPenceresi>();
            TextBox akis = Ui(() => Denetimler(m).OfType<TextBox>().First(t => t.ReadOnly));
            Bekle(() => Ui(() => akis.Text.StartsWith("Ayşe · ") && akis.Text.EndsWith("Merhaba, ekranınızı görüyorum")), "gelen mesaj");

            // Hiding the window makes the bar's "Mesaj" button responsible for bringing it back.
            Ui(() => m.Hide());
            Tikla(Pencere<OturumSeridi>(), "Mesaj");
            Pencere<MesajPenceresi>();
            TextBox yaz = Ui(() => Denetimler(m).OfType<TextBox>().First(t => !t.ReadOnly));
            Ui(() => yaz.Text = "Teşekkürler");
            Tikla(m, "Gönder");
            // The local echo appears at once, without waiting for the server.
            Assert.Contains("Siz · ", Ui(() => akis.Text));
            Bekle(() => Destek("destek_durum", "o", o)["mesajlar"] is object[] l && l.Cast<System.Collections.Generic.Dictionary<string, object>>()
                .Any(x => Json.Metin(x, "kim") == "müşteri" && Json.Metin(x, "metin") == "Teşekkürler"), "giden mesaj");
        }

        [Fact]
        public void Gelen_dosya_sorulur_kaydedilince_uzerine_yazilmadan_indirilir_reddedilince_kaydedilmez()
        {
            string o = Bagla(true);
            string klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "NorriRo Destek");
            // The fixed seeds give the same contents on every run.
            byte[] bir = new byte[70000], iki = new byte[3000];
            new Random(1).NextBytes(bir);
            new Random(2).NextBytes(iki);
            // The same name is received twice. The second copy must be saved as "rapor (2).bin"
            // and must not overwrite the first.
            foreach (byte[] veri in new[] { bir, iki })
            {
                DestekDosya(o, "rapor.bin", veri);
                DosyaPenceresi p = Pencere<DosyaPenceresi>();
                Assert.True(Ui(() => Denetimler(p).Any(c => c.Text == "Ayşe size dosya gönderdi")));
                Tikla(p, "Kaydet");
                Bekle(() => !Acik<DosyaPenceresi>(), "pencere kapansın");
            }
            Assert.Equal(bir, Bekle(() => File.Exists(Path.Combine(klasor, "rapor.bin")) ? File.ReadAllBytes(Path.Combine(klasor, "rapor.bin")) : null, "ilk dosya"));
            Assert.Equal(iki, Bekle(() => File.Exists(Path.Combine(klasor, "rapor (2).bin")) ? File.ReadAllBytes(Path.Combine(klasor, "rapor (2).bin")) : null, "ikinci dosya"));

            DestekDosya(o, "istenmeyen.exe", iki);
            Tikla(Pencere<DosyaPenceresi>(), "Reddet");
            DestekDosya(o, "kapatilan.exe", iki);
            DosyaPenceresi k = Pencere<DosyaPenceresi>();
            Ui(() => k.Close());
            // Gives a late write from the rejected or closed offer time to show up before the
            // folder is listed.
            System.Threading.Thread.Sleep(1500);
            // Exactly the two saved files may be in the folder; any file left by a reject or a
            // close fails this.
            Assert.Equal(new[] { "rapor (2).bin", "rapor.bin" }, Directory.GetFiles(klasor).Select(Path.GetFileName).OrderBy(x => x).ToArray());
        }

        [Fact]
        public void Dosya_gonder_secilen_dosyayi_yukler()
        {
            string o = Bagla(true);
            string yol = Path.Combine(Path.GetTempPath(), "hizliajan-gonder.txt");
            byte[] veri = System.Text.Encoding.UTF8.GetBytes("ekran görüntüsü yerine bir not");
            File.WriteAllBytes(yol, veri);
            // The file dialog is modal, so the bar's button is pressed without waiting for it.
            Button gonder = Bul<Button>(Pencere<OturumSeridi>(), "Dosya gönder");
            UzakOturum.Ui.BeginInvoke((Action)(() => gonder.PerformClick()));
            Form d = Pencere<Form>(f => f.Text == "Desteğe gönderilecek dosya");
            // The editable combo box is the dialog's file name field.
            ComboBox ad = Ui(() => Denetimler(d).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown));
            Ui(() => ad.Text = yol);
            Tikla(d, "Open");
            var dosya = Bekle(() => (Destek("destek_durum", "o", o)["dosyalar"] as object[])?.Cast<System.Collections.Generic.Dictionary<string, object>>().FirstOrDefault(), "yüklenen dosya");
            Assert.Equal("hizliajan-gonder.txt", Json.Metin(dosya, "ad"));
            using (WebClient w = new WebClient())
                Assert.Equal(veri, w.DownloadData(Adres("destek_dosya_al") + "&o=" + o + "&no=" + Json.Metin(dosya, "no")));
        }

        [Fact]
        public void Katilma_istegi_sorulur_izin_verilince_izleyenler_guncellenir()
        {
            string o = Bagla(true);
            Destek("destek_olay", "o", o, "tur", "katil", "ad", "Mehmet", "kurum", "NorriRo");
            OnayPenceresi k = Pencere<OnayPenceresi>();
            Assert.Equal("NorriRo · Katılma isteği", Ui(() => k.Text));
            Tikla(k, "İzin ver");
            // Watchers are listed joined by ", " in the order they were admitted.
            Bekle(() => Json.Metin(Destek("destek_durum", "o", o), "izleyenler") == "Ayşe, Mehmet", "izleyenler");
            OturumSeridi s = Pencere<OturumSeridi>();
            Bekle(() => Ui(() => Denetimler(s).Any(c => c.Text.StartsWith("● Ayşe, Mehmet ekranınızı görüyor"))), "şerit metni");
        }

        [Fact]
        public void Baglantiyi_kes_sunucuya_bildirir_destek_bitirince_bildirilmez()
        {
            // The end list keeps growing, so each session's end is read at its index: once, then
            // once + 1.
            int once = Bitenler.Count;
            string o = Bagla(true);
            Tikla(Pencere<OturumSeridi>(), "Bağlantıyı kes");
            Assert.Equal("Bağlantıyı siz kestiniz.", Bitis(once));
            Bekle(() => Json.Metin(Destek("destek_durum", "o", o), "neden") == "Bağlantıyı siz kestiniz.", "kapat bildirimi");
            Bekle(() => !Acik<OturumSeridi>(), "şerit kapansın");

            o = Bagla(true);
            // An open message window makes the server-side end also responsible for closing it.
            Destek("destek_olay", "o", o, "tur", "mesaj", "metin", "açık pencere");
            Pencere<MesajPenceresi>();
            Destek("destek_olay", "o", o, "tur", "bitti", "neden", "Destek oturumu bitirdi.");
            Assert.Equal("Destek oturumu bitirdi.", Bitis(once + 1));
            Bekle(() => !Acik<OturumSeridi>() && !Acik<MesajPenceresi>(), "pencereler kapansın");
            // After a server-side end the program must not send its own close. The pause lets a
            // late request reach the log before the check.
            System.Threading.Thread.Sleep(500);
            Assert.False(Satir(s => s.Contains(" kapat o=" + o + " ")));
        }
    }
}

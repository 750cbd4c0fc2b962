using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using HizliAjan;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HizliAjan.Tests
{
    /// <summary>
    /// One stand-in server and one UI thread for the whole run, set up the way Program sets up
    /// its own: the hidden control in UzakOturum.Ui, standalone theme, the development address
    /// in uzak_sunucu.txt. HOME and XDG_DATA_HOME point at a temporary folder (test.runsettings).
    /// </summary>
    static class Ortam
    {
        public static readonly UzakSunucu.Sunucu Sunucu = new UzakSunucu.Sunucu();
        public static readonly int Port;
        public static readonly List<string> Bitenler = new List<string>();

        static Ortam()
        {
            // The silent sound device of stubs/ses (the window sounds spin without one).
            string kok = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(new Uri(typeof(Ortam).Assembly.CodeBase).LocalPath), "../../../../.."));
            Assert.True(File.Exists(Path.Combine(kok, "stubs/ses/asound.conf")));
            Environment.SetEnvironmentVariable("ALSA_CONFIG_PATH", Path.Combine(kok, "stubs/ses/asound.conf"));
            foreach (string k in new[] { Gunluk.Klasor, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads") })
                if (Directory.Exists(k)) Directory.Delete(k, true);
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Sunucu.Baslat(Port);
            Directory.CreateDirectory(Gunluk.Klasor);
            File.WriteAllText(Path.Combine(Gunluk.Klasor, "uzak_sunucu.txt"), "http://127.0.0.1:" + Port);
            ManualResetEvent hazir = new ManualResetEvent(false);
            Thread t = new Thread(delegate ()
            {
                UzakTema.Bagimsiz = true;
                Control ui = new Control();
                ui.CreateControl();
                GC.KeepAlive(ui.Handle);
                UzakOturum.Ui = ui;
                UzakOturum.BittiOlay += delegate(string neden) { lock (Bitenler) Bitenler.Add(neden); };
                hazir.Set();
                Application.Run();
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            hazir.WaitOne();
        }

        public static T Ui<T>(Func<T> f) { return (T)UzakOturum.Ui.Invoke(f); }
        public static void Ui(Action a) { UzakOturum.Ui.Invoke(a); }

        /// <summary>Waits up to 40 s for a value other than null or false.</summary>
        public static T Bekle<T>(Func<T> f, string ne)
        {
            for (int i = 0; i < 400; i++)
            {
                T v = f();
                if (v != null && !v.Equals(false)) return v;
                Thread.Sleep(100);
            }
            throw new Exception("Beklenen olmadı: " + ne + Environment.NewLine + string.Join(Environment.NewLine, Gunluk.Metin().Split('\n').Reverse().Take(15).Reverse()));
        }

        public static T Pencere<T>(Func<T, bool> uyan = null) where T : Form
        {
            return Bekle(() => Ui(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (uyan == null || uyan(f)))), typeof(T).Name);
        }

        public static bool Acik<T>() where T : Form { return Ui(() => Application.OpenForms.OfType<T>().Any(f => f.Visible)); }

        public static List<Control> Denetimler(Control c)
        {
            List<Control> l = new List<Control>();
            foreach (Control a in c.Controls) { l.Add(a); l.AddRange(Denetimler(a)); }
            return l;
        }

        public static T Bul<T>(Form f, string metinBasi = "") where T : Control
        {
            return Ui(() => Denetimler(f).OfType<T>().First(c => c.Text.StartsWith(metinBasi)));
        }

        public static void Tikla(Form f, string metinBasi)
        {
            Button b = Bul<Button>(f, metinBasi);
            Ui(() => b.PerformClick());
        }

        /// <summary>The support person's side: a call to the stand-in server, as curl makes it.</summary>
        public static Dictionary<string, object> Destek(string islem, params string[] kv)
        {
            using (WebClient w = new WebClient())
            {
                w.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                w.Encoding = Encoding.UTF8;
                return Json.Oku(w.UploadString(Adres(islem), UzakAg.Form(kv)));
            }
        }

        public static string Adres(string islem) { return "http://127.0.0.1:" + Port + "/?islem=" + islem; }

        public static string Bitis(int once)
        {
            return Bekle(() => { lock (Bitenler) return Bitenler.Count > once ? Bitenler[once] : null; }, "BittiOlay");
        }

        /// <summary>Gets a code as the tray's "Yeni kod al" does and returns it.</summary>
        public static string KodAl()
        {
            Dictionary<string, object> r = UzakOturum.Baslat("", "");
            Assert.Equal("tamam", Json.Metin(r, "durum"));
            return Json.Metin(r, "kod");
        }

        /// <summary>Code, request, İzin ver: a connected session; returns its o.</summary>
        public static string Bagla(bool kontrol, string ad = "Ayşe")
        {
            string o = Json.Metin(Destek("destek_baglan", "kod", KodAl(), "ad", ad, "kurum", "Bayi", "genel", "0"), "o");
            OnayPenceresi onay = Pencere<OnayPenceresi>();
            CheckBox k = Bul<CheckBox>(onay, "Fare");
            Ui(() => k.Checked = kontrol);
            Tikla(onay, "İzin ver");
            Pencere<OturumSeridi>();
            Bekle(() => Json.Metin(Destek("destek_durum", "o", o), "asama") == "bagli", "bagli");
            return o;
        }

        /// <summary>Ends whatever session is left and waits until its windows are gone.</summary>
        public static void Temizle()
        {
            UzakOturum.Kapat();
            Bekle(() => Ui(() => !Application.OpenForms.OfType<Form>().Any(f => f.Visible && !(f is DurumPenceresi))), "pencereler kapansın");
            Bekle(() => Json.Metin(UzakOturum.DurumSozluk(), "asama") == "yok", "oturum bitsin");
        }

        /// <summary>Starts the program itself, as a user would, with this run's folders.</summary>
        public static Process Program(string argumanlar)
        {
            ProcessStartInfo p = new ProcessStartInfo("mono", "\"" + new Uri(typeof(Oturum).Assembly.CodeBase).LocalPath + "\" " + argumanlar);
            p.UseShellExecute = false;
            p.RedirectStandardError = true;
            p.RedirectStandardOutput = true;
            return Process.Start(p);
        }

        public static bool Satir(Func<string, bool> uyan)
        {
            lock (Sunucu.Satirlar) return Sunucu.Satirlar.Any(uyan);
        }
    }
}

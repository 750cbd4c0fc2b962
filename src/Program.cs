/*
 * Runs the tray-resident remote support agent with no main form. Main allows a single instance
 * through a named mutex, logs unhandled errors, and builds the tray menu and session event
 * handlers. It then runs the message loop until something calls ExitThread. Long operations run on
 * thread-pool threads, and their results come back to the UI thread through UzakOturum.UiDe.
 * Elevating hands the live session to a new elevated copy through a JSON file passed with
 * --devral; that copy waits for the mutex the old copy releases on exit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace HizliAjan {
  internal static class Program {
    /// <summary>
    /// Version string sent in the User-Agent header and written to the startup log.
    /// </summary>
    public const string SURUM = "destek-1.1.2";

    /// <summary>
    /// Called once at startup so Windows does not bitmap-scale the windows on high-DPI displays; a
    /// failure is ignored.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [STAThread]
    private static void Main(string[] args) {
      // --arkaplan marks a silent start: no code is requested and the "already running" message is
      // suppressed.
      bool arkaplan = Array.IndexOf(args ?? new string[0], "--arkaplan") >= 0;
      int di = Array.IndexOf(args ?? new string[0], "--devral");
      // The path is the argument after --devral; a trailing --devral with nothing after it is
      // treated as absent.
      string devirDosya = (di >= 0 && di + 1 < args.Length) ? args[di + 1] : null;

      // The mutex is requested as initially owned; ilk tells whether this process got it.
      using (var mutex = new Mutex(true, "VelteLorDestek_TekKopya", out bool ilk)) {
        if (!ilk && devirDosya != null) {
          // A handover copy starts while the old copy still holds the mutex, so it waits up to 20
          // seconds for the release. An abandoned mutex, left by a copy that exited without
          // releasing it, also counts as acquired.
          try { ilk = mutex.WaitOne(20000); } catch (AbandonedMutexException) { ilk = true; }
        }
        // Keeping the mutex in a static field keeps it referenced for the whole message loop.
        tekKopya = mutex;
        // A second copy exits here, and shows its message only when it was started interactively.
        if (!ilk) {
          if (!arkaplan) MessageBox.Show("NorriRo Destek zaten çalışıyor. Görev çubuğundaki penceresine ya da saatin yanındaki simgesine bakın (sağ tık: Yeni kod al, Şifreyle erişim).", "NorriRo Destek", MessageBoxButtons.OK, MessageBoxIcon.Information);
          return;
        }
        try { SetProcessDPIAware(); } catch { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e) { Gunluk.Yaz("HATA (arayüz): " + e.Exception); };
        AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e) { Gunluk.Yaz("HATA (genel): " + e.ExceptionObject); };
        Gunluk.Yaz("NorriRo Destek " + SURUM + " başladı — " + Environment.OSVersion.VersionString + ", CLR " + Environment.Version);

        UzakTema.Bagimsiz = true;
        try { UzakTema.Simge = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // Uzaktan destek işlemleri arka planda çalışır; sonuçlar bu görünmez
        // denetimin çağrı kuyruğundan ana iş parçacığına döner.
        var ui = new Control();
        // Creating the handle here ties the control to the UI thread, so calls later marshalled
        // through it run on this thread.
        ui.CreateControl();
        GC.KeepAlive(ui.Handle);
        UzakOturum.Ui = ui;

        simge = new NotifyIcon();
        simge.Icon = UzakTema.Simge ?? SystemIcons.Application;
        simge.Text = "NorriRo Destek";
        var cm = new ContextMenuStrip();
        cm.Items.Add("Yeni kod al", null, delegate { KodIste(); });
        cm.Items.Add("Şifreyle erişim…", null, delegate { UzakErisim.PencereAc(); });
        cm.Items.Add(new ToolStripSeparator());
        cm.Items.Add("Tanı bilgisini kopyala", null, delegate { try { Clipboard.SetText(Gunluk.Metin()); } catch { } });
        cm.Items.Add("Programı kapat (bağlantı ve şifreyle erişim durur)", null, delegate { Application.ExitThread(); });
        simge.ContextMenuStrip = cm;
        simge.DoubleClick += delegate { KodIste(); };
        simge.Visible = true;

        UzakOturum.Simge = simge;
        UzakOturum.BittiOlay += Bitti;
        // Zaten yönetici olarak çalışılıyorsa yönetici olarak yeniden başlatma önerilmez.
        UzakOturum.YoneticiDestekli = !Girdi.KendimYukseltilmis;
        UzakOturum.YoneticiIstendi += delegate { YoneticiOlarak(); };
        UzakErisim.BaslangicDestekli = true;
        UzakErisim.Yukle();
        UzakErisim.Basla();

        // A handover takes over the session and a normal start asks for a code. A background start
        // with password access off removes the icon and exits without entering the loop.
        if (devirDosya != null) Devral(devirDosya);
        else if (!arkaplan) KodIste();
        else if (!UzakErisim.Acik) { simge.Visible = false; simge.Dispose(); return; }  // başlangıçta şifreyle erişim kapalıysa hemen çıkılır
        // Returns once Application.ExitThread is called from the tray menu, from Cik, or from the
        // handover path.
        Application.Run();             // ana döngü; kapatmak simgeden
        if (devredildi) {
          // Yönetici kopyası devraldı: bu kopya oturumu kapatmadan çıkar.
          simge.Visible = false;
          simge.Dispose();
          // Releasing explicitly lets the waiting elevated copy acquire the mutex normally rather
          // than as abandoned.
          try { mutex.ReleaseMutex(); } catch { }
          Gunluk.Yaz("NorriRo Destek kapandı (oturum yönetici kopyaya devredildi)");
          return;
        }
        // A normal exit closes the session before the tray icon is removed, unlike the handover
        // path above.
        UzakOturum.Kapat();
        Thread.Sleep(1000);
        simge.Visible = false;
        simge.Dispose();
        Gunluk.Yaz("NorriRo Destek kapandı");
      }
    }

    /// <summary>
    /// Asks for consent first; cancelling leaves the current session untouched.
    /// </summary>
    private static void YoneticiOlarak() {
      if (MessageBox.Show("Yönetici olarak çalışan programlarda fare ve klavyenin çalışması için NorriRo Destek yönetici olarak yeniden başlayacak. Windows izin isteyecek; onaylarsanız bağlantı kopmadan sürer.",
            "NorriRo Destek", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
      ThreadPool.QueueUserWorkItem(delegate {
        // Runs on a pool thread; DevirHazirla supplies the state written to the handover file, and
        // null ends the attempt.
        var devir = UzakOturum.DevirHazirla();
        if (devir == null) return;   // devredilecek oturum yok
        string dosya = null;
        try {
          Directory.CreateDirectory(Gunluk.Klasor);
          // A GUID name keeps handover files from clashing, and the path is quoted on the command
          // line in case the folder contains spaces.
          dosya = Path.Combine(Gunluk.Klasor, "devir_" + Guid.NewGuid().ToString("N") + ".json");
          File.WriteAllText(dosya, Json.Yaz(devir), System.Text.Encoding.UTF8);
          // The "runas" verb with UseShellExecute brings up the elevation prompt; declining it
          // throws, which lands in the catch below.
          System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath,
            "--devral \"" + dosya + "\"") { UseShellExecute = true, Verb = "runas" });
        } catch (Exception e) {                  // izin verilmedi ya da başlatılamadı
          Gunluk.Yaz("Yönetici olarak başlatılamadı — " + e.Message);
          // On failure the file is deleted and the handover cancelled. The balloon is shown
          // through UiDe because the tray icon belongs to the UI thread.
          try { if (dosya != null) File.Delete(dosya); } catch { }
          UzakOturum.DevirIptal();
          UzakOturum.UiDe(delegate {
        simge.ShowBalloonTip(5000, "Yönetici olarak başlatılmadı", "İzin verilmedi; bağlantı aynen sürüyor.", ToolTipIcon.Info);
          });
          return;
        }
        // The session is handed over only after the elevated process has started. The UI thread
        // then sets devredildi and leaves the loop, so Main releases the mutex instead of closing
        // the session.
        UzakOturum.Devret();
        UzakOturum.UiDe(delegate {
          devredildi = true;          // ana döngüden çıkınca simge kapanır, mutex bırakılır
          DurumKapat();
          Application.ExitThread();
        });
      });
    }

    // Yönetici olarak yeniden başlatıldıktan sonra oturum bu kopyada sürer.
    // Devir dosyası hemen silinir; okunamazsa ya da devir reddedilirse
    // yeni kod istenir.
    private static void Devral(string dosya) {
      Dictionary<string, object> devir = null;
      try { devir = Json.Oku(File.ReadAllText(dosya, System.Text.Encoding.UTF8)); }
      catch (Exception e) { Gunluk.Yaz("Devir dosyası okunamadı — " + e.Message); }
      try { File.Delete(dosya); } catch { }
      if (devir != null && UzakOturum.Devral(devir)) {
        // Logs the session identifier that the handover data stores under key "o".
        Gunluk.Yaz("Oturum yönetici olarak devralındı (oturum " + Json.Metin(devir, "o") + ")");
        simge.ShowBalloonTip(5000, "NorriRo Destek yönetici olarak çalışıyor", "Bağlantı sürüyor; yönetici olarak açılmış programlarda da fare ve klavye çalışır.", ToolTipIcon.Info);
      } else KodIste();
    }

    /// <summary>
    /// Shows the waiting window at once and requests a new code on a pool thread. Back on the UI
    /// thread, it closes the window on "tamam", otherwise shows the server's message with the
    /// new-code button.
    /// </summary>
    private static void KodIste() {
      Durum("Destek kodu alınıyor…", "", false);
      ThreadPool.QueueUserWorkItem(delegate {
        var r = UzakOturum.Baslat("", "");
        UzakOturum.UiDe(delegate {
          if (Json.Metin(r, "durum") == "tamam") DurumKapat();
          else Durum("Kod alınamadı", Json.Metin(r, "mesaj"), true);
        });
      });
    }

    private static void Bitti(string neden) {
      if (UzakOturum.SonSifreli) return;                   // şifreyle erişim akışı sürüyor
      // A user cancellation goes to Cik; any other reason is shown in the status window with a
      // button for a new code.
      if (neden == UzakOturum.IPTAL_NEDEN) { Cik(); return; }
      Durum("Bağlantı bitti", neden, true);
    }

    // --- durum penceresi ---
    private static void Durum(string baslik, string metin, bool yeniDugme) {
      // One status window is reused and recreated only after it has been closed and disposed.
      if (durumP == null || durumP.IsDisposed) {
        durumP = new DurumPenceresi();
        durumP.Yeni += delegate { KodIste(); };
        durumP.Kapat += delegate { Cik(); };
      }
      durumP.Goster(baslik, metin, yeniDugme);
    }
    /// <summary>
    /// SessizKapat closes without raising Kapat, so closing the window from code does not trigger
    /// Cik.
    /// </summary>
    private static void DurumKapat() { if (durumP != null && !durumP.IsDisposed) durumP.SessizKapat(); }

    private static void Cik() {
      // With password access off, closing ends the program; with it on, the program stays in the
      // tray and shows the balloon only the first time.
      if (!UzakErisim.Acik) { Application.ExitThread(); return; }
      DurumKapat();
      if (!arkaplanBildirildi && simge != null) {
        arkaplanBildirildi = true;
        simge.ShowBalloonTip(6000, "NorriRo Destek arka planda", "Şifreyle erişim açık: ID " + UzakErisim.NoBicimli + " ile bağlanılabilir. Simgeye sağ tıklayarak yeni kod alabilir ya da programı kapatabilirsiniz.", ToolTipIcon.Info);
      }
    }

    private static NotifyIcon simge;
    private static DurumPenceresi durumP;
    private static bool arkaplanBildirildi;
    private static bool devredildi;                        // oturum yönetici kopyaya devredildi
    private static Mutex tekKopya;
  }

  // Küçük durum penceresi: bekleme, hata, "bağlantı bitti".
  internal class DurumPenceresi : Form {
    /// <summary>
    /// Yeni fires from the new-code button; Kapat fires from the close button and also when the
    /// user closes the window.
    /// </summary>
    public event EventHandler Yeni, Kapat;
    private readonly Label baslik, metin;
    private readonly Button yeni, kapat;
    private bool sessiz;

    public DurumPenceresi() {
      Text = "NorriRo Destek";
      FormBorderStyle = FormBorderStyle.FixedSingle;
      MaximizeBox = false; MinimizeBox = true;
      ShowInTaskbar = true;
      ClientSize = new Size(420, 210);
      BackColor = Color.White;
      StartPosition = FormStartPosition.CenterScreen;
      if (UzakTema.Simge != null) Icon = UzakTema.Simge;

      PictureBox logo = UzakTema.LogoKutu(false, 22, 20, 24);
      if (logo != null) Controls.Add(logo);
      baslik = new Label();
      baslik.Font = UzakTema.Yazi(13, FontStyle.Bold);
      baslik.ForeColor = UzakTema.MorKoyu;
      baslik.SetBounds(22, 58, 380, 28);
      metin = new Label();
      metin.Font = UzakTema.Yazi(9.5f, FontStyle.Regular);
      metin.ForeColor = UzakTema.Silik;
      metin.SetBounds(22, 88, 380, 52);
      yeni = UzakTema.Dugme("Yeni kod al", UzakTema.Mor, Color.White);
      yeni.SetBounds(22, 152, 180, 40);
      yeni.Click += delegate { if (Yeni != null) Yeni(this, EventArgs.Empty); };
      kapat = UzakTema.Dugme("Kapat", Color.FromArgb(241, 240, 246), UzakTema.MorKoyu);
      kapat.SetBounds(278, 152, 120, 40);
      kapat.Click += delegate { if (Kapat != null) Kapat(this, EventArgs.Empty); };
      Controls.AddRange(new Control[] { baslik, metin, yeni, kapat });
    }

    /// <summary>
    /// Updates the texts on the same window, hides the new-code button while waiting, and shows the
    /// window or brings it to the front.
    /// </summary>
    public void Goster(string b, string m, bool yeniDugme) {
      baslik.Text = b; metin.Text = m;
      yeni.Visible = yeniDugme;
      if (!Visible) Show();
      Activate();
    }
    public void SessizKapat() { sessiz = true; Close(); }
    /// <summary>
    /// Only closes not started through SessizKapat raise Kapat, so the owner can tell a user close
    /// from a programmatic one.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) {
      base.OnFormClosed(e);
      if (!sessiz && Kapat != null) Kapat(this, EventArgs.Empty);
    }
  }

  internal static class Gunluk {
    // Bellekte tutulan son 500 satırlık günlük; tepsi simgesindeki
    // "Tanı bilgisini kopyala" bunu panoya alır.
    public static readonly string Klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelteLorDestek");
    private static readonly object kilit = new object();
    private static readonly Queue<string> satirlar = new Queue<string>();

    /// <summary>
    /// Yaz is called from pool threads and event handlers as well as the UI thread, hence the lock;
    /// once a 501st line arrives, the oldest one is dropped.
    /// </summary>
    public static void Yaz(string metin) {
      lock (kilit) {
        satirlar.Enqueue(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + metin);
        while (satirlar.Count > 500) satirlar.Dequeue();
      }
    }
    public static string Metin() { lock (kilit) return string.Join(Environment.NewLine, satirlar.ToArray()); }
  }
}

/*
 * Sends every request to one server script, choosing the operation through the islem query
 * parameter. Shared ServicePointManager settings are applied once before the first request. Get,
 * Post, Kare and Dosyali all go through Gonder, which expects a JSON object back and throws if it
 * cannot parse one. Bayt instead returns raw bytes plus the total size taken from a header.
 * Network and HTTP failures surface as exceptions, so callers must catch them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace HizliAjan {
  // ==================================================================
  //  Uzaktan Yardım — sunucuyla HTTP konuşması
  //  GET/POST istekleri JSON yanıt döner; kare paketleri çok parçalı
  //  form olarak gider, dosyalar ham bayt olarak alınır.
  // ==================================================================
  internal static class UzakAg {
    private const string SUNUCU = "https://veltelor.example/uzak/ajan.php";
    /// <summary>
    /// Cached after the first read, so the override file is consulted only once per process.
    /// </summary>
    private static string adres;
    private static bool hazir;

    // Geliştirme için sunucu adresi yerel bir dosyadan alınabilir; yalnız
    // 127.0.0.1 ya da localhost adresleri kabul edilir.
    public static string Adres {
      get {
        if (adres != null) return adres;
        string a = SUNUCU;
        try {
          string dosya = Path.Combine(Gunluk.Klasor, "uzak_sunucu.txt");
          if (File.Exists(dosya)) {
            string t = File.ReadAllText(dosya).Trim();
            // Only http URLs on a loopback host with an explicit port are accepted; anything else
            // in the file falls back to the built-in address.
            if (t.StartsWith("http://127.0.0.1:") || t.StartsWith("http://localhost:")) { a = t; Gunluk.Yaz("Uzaktan Yardım: geliştirme sunucusu " + a); }
          }
        } catch { }
        adres = a;
        return a;
      }
    }

    /// <summary>
    /// These ServicePointManager settings are process-wide and affect every later request; hazir
    /// limits them to the first call.
    /// </summary>
    private static void Hazirla() {
      if (hazir) return;
      hazir = true;
      // Enables TLS 1.0 through 1.2; if the runtime rejects the combined value, it falls back to
      // TLS 1.0 alone.
      try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; }
      catch { try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls; } catch { } }
      // Disabling Expect100Continue avoids a wait before POST bodies, disabling Nagle sends small
      // requests without delay, and at least 8 connections per host are allowed.
      ServicePointManager.Expect100Continue = false;
      ServicePointManager.UseNagleAlgorithm = false;
      if (ServicePointManager.DefaultConnectionLimit < 8) ServicePointManager.DefaultConnectionLimit = 8;
    }

    /// <summary>
    /// Takes alternating keys and values; an odd trailing key is ignored and a null value becomes
    /// empty, so Form("a","x y","b",null) gives "a=x%20y&amp;b=".
    /// </summary>
    public static string Form(params string[] kv) {
      var b = new StringBuilder();
      for (int i = 0; i + 1 < kv.Length; i += 2) {
        if (b.Length > 0) b.Append('&');
        b.Append(Uri.EscapeDataString(kv[i])).Append('=').Append(Uri.EscapeDataString(kv[i + 1] ?? ""));
      }
      return b.ToString();
    }

    public static Dictionary<string, object> Get(string islem, string sorgu, int zaman) {
      return Gonder("GET", islem, sorgu, null, null, zaman);
    }

    public static Dictionary<string, object> Post(string islem, string sorgu, string govde, int zaman) {
      return Gonder("POST", islem, sorgu,
        Encoding.UTF8.GetBytes(govde ?? ""), "application/x-www-form-urlencoded", zaman);
    }

    // Paket yoksa boş form gövdesi, varsa çok parçalı dosya olarak gider.
    public static Dictionary<string, object> Kare(string sorgu, byte[] paket, int zaman) {
      // A null packet still goes out as a POST, with an empty form body.
      if (paket == null) return Gonder("POST", "kare", sorgu, new byte[0], "application/x-www-form-urlencoded", zaman);
      return Dosyali("kare", "k", sorgu, paket, zaman);
    }

    // Veri çok parçalı form içinde tek bir dosya alanı olarak gider.
    public static Dictionary<string, object> Dosyali(string islem, string alan, string sorgu, byte[] veri, int zaman) {
      const string SINIR = "----HizliAjan";
      // The GUID suffix makes the boundary unlikely to occur inside the binary payload.
      string sinir = SINIR + Guid.NewGuid().ToString("N");
      var cikti = new MemoryStream(veri.Length + 512);
      byte[] bas = Encoding.ASCII.GetBytes(
        "--" + sinir + "\r\n" +
        "Content-Disposition: form-data; name=\"" + alan + "\"; filename=\"" + alan + ".bin\"\r\n" +
        "Content-Type: application/octet-stream\r\n\r\n");
      // The closing boundary starts with CRLF and ends with "--", as multipart/form-data requires.
      byte[] son = Encoding.ASCII.GetBytes("\r\n--" + sinir + "--\r\n");
      cikti.Write(bas, 0, bas.Length);
      cikti.Write(veri, 0, veri.Length);
      cikti.Write(son, 0, son.Length);
      // The Content-Type header carries the same boundary string that is written into the body.
      return Gonder("POST", islem, sorgu, cikti.ToArray(), "multipart/form-data; boundary=" + sinir, zaman);
    }

    // Yardım dosyaları: yanıt sunucuda saklanan ham baytlardır, dizi değil. Toplam
    // boyut X-UZ-Boy üst bilgisindedir; böylece ilerleme gerçek miktarla gösterilir.
    public static byte[] Bayt(string islem, string sorgu, int zaman, out long toplam) {
      Hazirla();
      var istek = (HttpWebRequest)WebRequest.Create(Adres + "?islem=" + islem + "&" + sorgu);
      // ReadWriteTimeout verilmezse varsayılan 300 sn geçerli olurdu;
      // işlem sınırına kesilsin diye bu da birlikte verilir.
      istek.Timeout = zaman;
      istek.ReadWriteTimeout = zaman;
      istek.KeepAlive = true;
      istek.UserAgent = "HizliAjan/" + Program.SURUM;
      // GetResponse throws a WebException for HTTP error statuses, so only successful responses
      // are read here.
      using (var yanit = (HttpWebResponse)istek.GetResponse()) {
        using (var akis = yanit.GetResponseStream()) {
          var bellek = new MemoryStream();
          byte[] pay = new byte[65536];
          int n;
          while ((n = akis.Read(pay, 0, pay.Length)) > 0) bellek.Write(pay, 0, n);
          // Sunucu hatayı JSON olarak dönerse ikili sayılmaz, mesajıyla atılır.
          string tur = yanit.ContentType ?? "";
          if (tur.IndexOf("json") >= 0) {
            var h = Json.Oku(Encoding.UTF8.GetString(bellek.ToArray()));
            throw new Exception(h != null && Json.Metin(h, "mesaj") != "" ? Json.Metin(h, "mesaj") : "Dosya alınamadı.");
          }
          // If the header is missing or not a number, toplam is 0.
          long.TryParse(yanit.Headers["X-UZ-Boy"] ?? "", out toplam);
          return bellek.ToArray();
        }
      }
    }

    private static Dictionary<string, object> Gonder(string yontem, string islem, string sorgu,
        byte[] govde, string tur, int zaman) {
      Hazirla();
      // sorgu is appended verbatim, so any values in it must already be escaped, for example with
      // Form.
      var istek = (HttpWebRequest)WebRequest.Create(Adres + "?islem=" + islem + (string.IsNullOrEmpty(sorgu) ? "" : "&" + sorgu));
      istek.Method = yontem;
      istek.Timeout = zaman;
      istek.ReadWriteTimeout = zaman;
      istek.KeepAlive = true;
      istek.UserAgent = "HizliAjan/" + Program.SURUM;
      // Ara önbellekler yanıtı saklamasın.
      istek.Headers["Cache-Control"] = "no-cache";
      // GET passes no body, so no request stream is opened; an empty POST body still sends
      // Content-Length 0.
      if (govde != null) {
        istek.ContentType = tur;
        istek.ContentLength = govde.Length;
        using (var g = istek.GetRequestStream()) g.Write(govde, 0, govde.Length);
      }
      using (var yanit = (HttpWebResponse)istek.GetResponse())
      using (var okuyucu = new StreamReader(yanit.GetResponseStream(), Encoding.UTF8)) {
        string metin = okuyucu.ReadToEnd();
        var d = Json.Oku(metin);
        // A body that is not a JSON object, such as an HTML error page, becomes an exception
        // carrying the HTTP status code.
        if (d == null) throw new Exception("Sunucu yanıtı okunamadı (HTTP " + (int)yanit.StatusCode + ")");
        return d;
      }
    }
  }
}

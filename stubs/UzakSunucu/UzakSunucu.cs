// STAND-IN: the remote help server and the support person's console. The real server can't be
// had; this small program does the protocol's work in memory (codes, sessions, events, frames,
// files, device IDs) so the program can run against it. Not part of the product.
// Start: mono UzakSunucu.exe <port> [code lifetime in seconds]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace UzakSunucu
{
    public class Sunucu
    {
        class Oturum
        {
            public string O, Anahtar, Kod, Asama = "bekliyor", Ad = "", Tel = "", Neden = "";
            public DateTime Bitis;
            public bool Kontrol;
            public Dictionary<string, object> Istek;
            public readonly List<Dictionary<string, object>> Olaylar = new List<Dictionary<string, object>>();
            public readonly List<Dictionary<string, object>> Mesajlar = new List<Dictionary<string, object>>();
            public readonly List<string> Izleyenler = new List<string>();
            public readonly Dictionary<string, string> Katilanlar = new Dictionary<string, string>();
            public readonly Dictionary<string, KeyValuePair<string, byte[]>> Giden = new Dictionary<string, KeyValuePair<string, byte[]>>();
            public readonly Dictionary<string, KeyValuePair<string, byte[]>> Gelen = new Dictionary<string, KeyValuePair<string, byte[]>>();
            public byte[] Kare;
        }

        public int KodSuresi = 600;
        /// <summary>The lines printed so far, one per call, for a test to read.</summary>
        public readonly List<string> Satirlar = new List<string>();
        readonly object kilit = new object();
        readonly Dictionary<string, Oturum> oturumlar = new Dictionary<string, Oturum>();
        readonly Dictionary<string, string> cihazlar = new Dictionary<string, string>();          // no → anahtar
        readonly Dictionary<string, Dictionary<string, object>> erisimler = new Dictionary<string, Dictionary<string, object>>();
        readonly RandomNumberGenerator rastgele = RandomNumberGenerator.Create();
        readonly JavaScriptSerializer json = new JavaScriptSerializer() { MaxJsonLength = 8388608 };
        int sayi;
        HttpListener dinleyici;

        public static void Main(string[] args)
        {
            Sunucu s = new Sunucu();
            if (args.Length > 1) s.KodSuresi = int.Parse(args[1]);
            s.Baslat(args.Length > 0 ? int.Parse(args[0]) : 8765);
            Console.WriteLine("UzakSunucu http://127.0.0.1:" + (args.Length > 0 ? args[0] : "8765") + "/ (kod süresi " + s.KodSuresi + " sn)");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Baslat(int port)
        {
            dinleyici = new HttpListener();
            dinleyici.Prefixes.Add("http://127.0.0.1:" + port + "/");
            dinleyici.Start();
            Thread t = new Thread(delegate ()
            {
                while (dinleyici.IsListening)
                {
                    HttpListenerContext c;
                    try { c = dinleyici.GetContext(); } catch { return; }
                    // One thread per call, not the pool: the program under test shares this
                    // process's pool when the tests run the server in-process.
                    new Thread(delegate () { Karsila(c); }) { IsBackground = true }.Start();
                }
            });
            t.IsBackground = true;
            t.Start();
        }

        public void Durdur() { dinleyici.Stop(); }

        string Rastgele(int hane)
        {
            byte[] b = new byte[8];
            rastgele.GetBytes(b);
            ulong n = BitConverter.ToUInt64(b, 0) % (ulong)Math.Pow(10, hane);
            return n.ToString(new string('0', hane));
        }

        static Dictionary<string, object> Sozluk(params object[] kv)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["durum"] = "tamam";
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        static Dictionary<string, object> Hata(string mesaj)
        {
            Dictionary<string, object> d = Sozluk("mesaj", mesaj);
            d["durum"] = "hata";
            return d;
        }

        /// <summary>The file part of a multipart/form-data body (the program sends one part).</summary>
        static byte[] Parca(byte[] govde, string tur)
        {
            int i = tur.IndexOf("boundary=");
            if (i < 0) return govde;
            byte[] son = Encoding.ASCII.GetBytes("\r\n--" + tur.Substring(i + 9));
            int bas = Bul(govde, new byte[] { 13, 10, 13, 10 }, 0) + 4;
            int bit = Bul(govde, son, bas);
            return bas < 4 || bit < 0 ? new byte[0] : govde.Skip(bas).Take(bit - bas).ToArray();
        }

        static int Bul(byte[] a, byte[] aranan, int bas)
        {
            for (int i = bas; i <= a.Length - aranan.Length; i++)
            {
                int j = 0;
                while (j < aranan.Length && a[i + j] == aranan[j]) j++;
                if (j == aranan.Length) return i;
            }
            return -1;
        }

        void Karsila(HttpListenerContext c)
        {
            object yanit;
            NameValueCollection f = HttpUtility.ParseQueryString(c.Request.Url.Query);
            byte[] govde;
            using (MemoryStream m = new MemoryStream()) { c.Request.InputStream.CopyTo(m); govde = m.ToArray(); }
            string tur = c.Request.ContentType ?? "";
            if (tur.StartsWith("application/x-www-form-urlencoded")) f.Add(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(govde)));
            if (tur.StartsWith("multipart/form-data")) govde = Parca(govde, tur);
            string islem = f["islem"] ?? "";
            try
            {
                lock (kilit) yanit = Isle(islem, f, govde);
            }
            catch (Exception e) { yanit = Hata(e.Message); }
            byte[] cikti;
            if (yanit is byte[])
            {
                cikti = (byte[])yanit;
                c.Response.ContentType = islem == "destek_kare" ? "image/jpeg" : "application/octet-stream";
                c.Response.Headers["X-UZ-Boy"] = cikti.Length.ToString();
            }
            else
            {
                cikti = Encoding.UTF8.GetBytes(json.Serialize(yanit));
                c.Response.ContentType = "application/json; charset=utf-8";
            }
            Dictionary<string, object> d = yanit as Dictionary<string, object>;
            string satir = DateTime.Now.ToString("HH:mm:ss") + " " + islem + " o=" + (f["o"] ?? (d != null && d.ContainsKey("o") ? d["o"] : "")) + " → "
                + (d == null ? cikti.Length + " bayt" : d["durum"] + (d.ContainsKey("kod") ? " kod=" + d["kod"] : "")
                + (d.ContainsKey("mesaj") ? " " + d["mesaj"] : "") + (d.ContainsKey("no") ? " no=" + d["no"] : ""));
            lock (Satirlar) Satirlar.Add(satir);
            Console.WriteLine(satir);
            try
            {
                // Every connection is closed after its reply, so that no client call can wait on an
                // idle kept-alive connection that Mono's listener has already let go.
                c.Response.KeepAlive = false;
                c.Response.ContentLength64 = cikti.Length;
                c.Response.OutputStream.Write(cikti, 0, cikti.Length);
                c.Response.Close();
            }
            catch { }
        }

        Oturum Bul(NameValueCollection f, bool destek)
        {
            Oturum o;
            if (!oturumlar.TryGetValue(f["o"] ?? "", out o) || (!destek && o.Anahtar != f["anahtar"]))
                throw new Exception("Oturum bulunamadı.");
            return o;
        }

        static string Izleyen(Oturum o) { return string.Join(", ", o.Izleyenler); }

        Oturum Yeni()
        {
            Oturum o = new Oturum() { O = "o" + (++sayi) + Rastgele(6), Anahtar = Rastgele(18) };
            oturumlar[o.O] = o;
            return o;
        }

        object Isle(string islem, NameValueCollection f, byte[] govde)
        {
            Oturum o;
            switch (islem)
            {
                // --- program ---
                case "kod":
                    o = Yeni();
                    do o.Kod = Rastgele(9); while (oturumlar.Values.Any(x => x != o && x.Kod == o.Kod));
                    o.Bitis = DateTime.Now.AddSeconds(KodSuresi);
                    return Sozluk("o", o.O, "anahtar", o.Anahtar, "kod", o.Kod, "kalan", KodSuresi);
                case "cihaz":
                    string no;
                    do no = Rastgele(9); while (cihazlar.ContainsKey(no));
                    cihazlar[no] = Rastgele(18);
                    return Sozluk("no", no, "anahtar", cihazlar[no]);
                case "erisim":
                    string an;
                    if (!cihazlar.TryGetValue(f["no"] ?? "", out an) || an != f["anahtar"]) return Hata("Cihaz bulunamadı.");
                    Dictionary<string, object> istek;
                    if (!erisimler.TryGetValue(f["no"], out istek)) return Sozluk();
                    erisimler.Remove(f["no"]);
                    return Sozluk("istek", istek);
            }
            bool destek = islem.StartsWith("destek_");
            if (islem == "destek_baglan")
            {
                o = oturumlar.Values.FirstOrDefault(x => x.Kod == f["kod"] && x.Asama == "bekliyor");
                if (o == null || o.Bitis < DateTime.Now) return Hata("Kod geçersiz ya da süresi dolmuş.");
                o.Kod = null;
                return Istendi(o, f);
            }
            if (islem == "destek_sifre")
            {
                if (!cihazlar.ContainsKey(f["no"] ?? "")) return Hata("Bu ID ile kayıtlı bilgisayar yok.");
                o = Yeni();
                Istendi(o, f);
                erisimler[f["no"]] = new Dictionary<string, object>(o.Istek) { { "o", o.O }, { "anahtar", o.Anahtar }, { "sifre", f["sifre"] ?? "" } };
                return Sozluk("o", o.O);
            }
            o = Bul(f, destek);
            if (o.Asama == "bitti" && !destek) return Hata(o.Neden != "" ? o.Neden : "Oturum bitti.");
            switch (islem)
            {
                case "bilgi":
                    o.Ad = f["ad"] ?? ""; o.Tel = f["tel"] ?? "";
                    return Sozluk();
                case "bekle":
                    Dictionary<string, object> r = Sozluk("kalan", Math.Max(0, (int)(o.Bitis - DateTime.Now).TotalSeconds));
                    if (o.Asama == "onay") r["istek"] = o.Istek;
                    return r;
                case "yanit":
                    o.Kontrol = f["kontrol"] == "1";
                    o.Asama = f["kabul"] == "1" ? "bagli" : "reddedildi";
                    return Sozluk();
                case "kare":
                    if (govde.Length > 0) o.Kare = govde;        // paketsiz kare: boş gövde, kare değişmedi
                    Dictionary<string, object> k = Sozluk("olaylar", o.Olaylar.ToArray(), "izleyenler", Izleyen(o));
                    o.Olaylar.Clear();
                    return k;
                case "kontrol":
                    o.Kontrol = f["kontrol"] == "1";
                    return Sozluk();
                case "mesaj":
                    o.Mesajlar.Add(new Dictionary<string, object> { { "kim", "müşteri" }, { "zaman", DateTime.Now.ToString("HH:mm") }, { "metin", f["metin"] ?? "" } });
                    return Sozluk();
                case "dosya":
                    o.Gelen[(++sayi).ToString()] = new KeyValuePair<string, byte[]>(f["ad"] ?? "dosya", govde);
                    return Sozluk();
                case "dosya_al":
                case "destek_dosya_al":
                    KeyValuePair<string, byte[]> dosya;
                    if (!(islem == "dosya_al" ? o.Giden : o.Gelen).TryGetValue(f["no"] ?? "", out dosya)) return Hata("Dosya bulunamadı.");
                    return dosya.Value;
                case "katil_yanit":
                    string katilan;
                    if (!o.Katilanlar.TryGetValue(f["no"] ?? "", out katilan)) return Hata("Katılma isteği bulunamadı.");
                    o.Katilanlar.Remove(f["no"]);
                    if (f["kabul"] == "1") o.Izleyenler.Add(katilan);
                    return Sozluk();
                case "kapat":
                    o.Asama = "bitti";
                    o.Neden = f["neden"] ?? "";
                    return Sozluk();
                // --- destek tarafı ---
                case "destek_durum":
                    return Sozluk("asama", o.Asama, "kontrol", o.Kontrol, "ad", o.Ad, "tel", o.Tel, "izleyenler", Izleyen(o),
                        "mesajlar", o.Mesajlar.ToArray(), "neden", o.Neden,
                        "dosyalar", o.Gelen.Select(x => new Dictionary<string, object> { { "no", x.Key }, { "ad", x.Value.Key }, { "boy", x.Value.Value.Length } }).ToArray());
                case "destek_kare":
                    if (o.Kare == null) return Hata("Henüz kare yok.");
                    return o.Kare;
                case "destek_olay":
                    Dictionary<string, object> olay = new Dictionary<string, object>();
                    foreach (string a in f.AllKeys) if (a != "islem" && a != "o") olay[a] = f[a];
                    string t = f["tur"] ?? "";
                    if (t == "katil") { olay["no"] = (++sayi).ToString(); o.Katilanlar[(string)olay["no"]] = f["ad"] ?? ""; }
                    if (t == "mesaj")
                    {
                        if (!olay.ContainsKey("kim")) olay["kim"] = o.Izleyenler.FirstOrDefault() ?? "Destek";
                        if (!olay.ContainsKey("zaman")) olay["zaman"] = DateTime.Now.ToString("HH:mm");
                        o.Mesajlar.Add(new Dictionary<string, object> { { "kim", olay["kim"] }, { "zaman", olay["zaman"] }, { "metin", f["metin"] ?? "" } });
                    }
                    if (t == "bitti") { o.Asama = "bitti"; o.Neden = f["neden"] ?? ""; }
                    o.Olaylar.Add(olay);
                    return Sozluk("no", olay.ContainsKey("no") ? olay["no"] : "");
                case "destek_dosya":
                    string dno = (++sayi).ToString();
                    o.Giden[dno] = new KeyValuePair<string, byte[]>(f["ad"] ?? "dosya", govde);
                    o.Olaylar.Add(new Dictionary<string, object> { { "tur", "dosya" }, { "no", dno }, { "ad", f["ad"] ?? "dosya" },
                        { "boy", govde.Length }, { "kim", o.Izleyenler.FirstOrDefault() ?? "Destek" }, { "genel", f["genel"] == "1" } });
                    return Sozluk("no", dno);
            }
            return Hata("Bilinmeyen işlem: " + islem);
        }

        Dictionary<string, object> Istendi(Oturum o, NameValueCollection f)
        {
            o.Asama = "onay";
            o.Istek = new Dictionary<string, object> { { "ad", f["ad"] ?? "" }, { "kurum", f["kurum"] ?? "" }, { "genel", f["genel"] == "1" } };
            o.Izleyenler.Add(f["ad"] ?? "Destek");
            return Sozluk("o", o.O);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace HizliAjan
{
    /// <summary>
    /// Tek aktif uzak destek oturumu.
    /// </summary>
    static class UzakOturum
    {
        /// <summary>
        /// Guards starting a session and swapping out the active one.
        /// </summary>
        static readonly object kilit = new object();
        static Oturum aktif;
        static string sonNeden = "";

        public static Control Ui;
        public static NotifyIcon Simge;
        public const string IPTAL_NEDEN = "Kodu iptal ettiniz.";
        /// <summary>Yönetici olarak yeniden başlatma önerilebilir (program yönetici değil).</summary>
        public static bool YoneticiDestekli;
        /// <summary>Biten son oturum şifreyle erişimle açılmıştı.</summary>
        public static bool SonSifreli;

        /// <summary>Destek tarafı yönetici hakkı istediğinde UI iş parçacığında tetiklenir.</summary>
        public static event Action YoneticiIstendi;

        /// <summary>Oturum bittiğinde bitiş nedeniyle UI iş parçacığında tetiklenir.</summary>
        public static event Action<string> BittiOlay;

        public static Dictionary<string, object> Baslat(string kaynak, string erpKullanici)
        {
            if (Ui == null)
                return HttpSunucu.Hata("HızlıAjan arayüzü hazır değil. HızlıAjan'ı kapatıp yeniden açın.");
            lock (kilit)
            {
                // A session that has not finished is reported back instead of starting a second
                // one.
                if (aktif != null && aktif.Asama != "bitti")
                    return aktif.Sozluk();
                Oturum o = new Oturum();
                string hata = o.KodAl(kaynak, erpKullanici);
                if (hata != null) return HttpSunucu.Hata(hata);
                // The session becomes active only after a code has been obtained without error.
                aktif = o;
                o.Baslat();
                return o.Sozluk();
            }
        }

        public static Dictionary<string, object> DurumSozluk()
        {
            // Reads into a local without the lock, so the null check and the use see the same
            // session.
            Oturum o = aktif;
            if (o != null) return o.Sozluk();
            Dictionary<string, object> dd = new Dictionary<string, object>();
            dd["durum"] = "tamam"; dd["asama"] = "yok"; dd["neden"] = sonNeden;
            return dd;
        }

        /// <summary>Mevcut oturumu (hangi aşamada olursa olsun) sonlandırır.</summary>
        public static Dictionary<string, object> Kapat()
        {
            Oturum o = aktif;
            if (o != null)
                o.Bitir(o.Asama == "bagli" ? "Bağlantıyı siz kestiniz." : IPTAL_NEDEN, true);
            return DurumSozluk();
        }

        public static void Durdur()
        {
            Oturum o = aktif;
            if (o != null) o.Bitir("HızlıAjan kapatıldı.", true);
        }

        /// <summary>Oturum bittikten sonra çağrılır.</summary>
        internal static void Bitti(Oturum o, string neden)
        {
            lock (kilit)
            {
                // Only the current session clears the state, so a late finish from an older
                // session cannot wipe a newer one.
                if (aktif == o)
                {
                    aktif = null;
                    sonNeden = neden;
                    SonSifreli = o.Sifreli;
                }
            }
            // Handlers are copied so that a concurrent unsubscribe cannot null the list before the
            // call.
            Action<string> h = BittiOlay;
            if (h != null) UiDe(delegate { h(neden); });
        }

        internal static void YoneticiIste()
        {
            UiDe(delegate { Action h = YoneticiIstendi; if (h != null) h(); });
        }

        /// <summary>
        /// Bağlı oturumu devir için durdurur ve durumunu döner; bağlı oturum yoksa null.
        /// </summary>
        public static Dictionary<string, object> DevirHazirla()
        {
            Oturum o = aktif;
            if (o == null || o.Asama != "bagli") return null;
            o.Duraklat();
            return o.DevirSozluk();
        }

        /// <summary>Devir olmadı: oturum kaldığı yerden sürer.</summary>
        public static void DevirIptal()
        {
            Oturum o = aktif;
            if (o != null) o.Surdur();
        }

        /// <summary>Oturum başka kopyaya geçti: sunucuya bildirmeden ve BittiOlay olmadan durur.</summary>
        public static void Devret()
        {
            Oturum o;
            lock (kilit)
            {
                o = aktif;
                aktif = null;
            }
            if (o != null) o.Birak();
        }

        /// <summary>
        /// Sunucunun zaten bağladığı bir oturumu bu kopyada sürdürür: yönetici devri ya da
        /// şifreyle erişim. "o" ya da "anahtar" yoksa veya başka oturum sürüyorsa false.
        /// </summary>
        public static bool Devral(Dictionary<string, object> devir)
        {
            if (Ui == null || Json.Metin(devir, "o") == "" || Json.Metin(devir, "anahtar") == "") return false;
            lock (kilit)
            {
                if (aktif != null && aktif.Asama != "bitti") return false;
                aktif = new Oturum(devir);
                aktif.Baslat();
            }
            return true;
        }

        /// <summary>Yerel pencere yönetimi için UI iş parçacığına gönder.</summary>
        internal static void UiDe(MethodInvoker m)
        {
            try
            {
                // Without a created handle, or if posting throws, the call is silently dropped.
                if (Ui != null && Ui.IsHandleCreated) Ui.BeginInvoke(m);
            }
            catch { }
        }
    }
}

/*
 * Routes a request by its "islem" value to the matching UzakOturum call. For "baslat", a null
 * origin becomes an empty string and "erp_kullanici" is passed along. Any other value returns an
 * error naming it.
 */
using System.Collections.Generic;

namespace HizliAjan
{
    /// <summary>Uzak destek isteklerini ilgili oturum işlemine yönlendirir.</summary>
    static class UzakIsleyici
    {
        public static Dictionary<string, object> Isle(Dictionary<string, object> istek, string origin)
        {
            string islem = Json.Metin(istek, "islem");
            if (islem == "baslat") return UzakOturum.Baslat(origin ?? "", Json.Metin(istek, "erp_kullanici"));
            if (islem == "durum") return UzakOturum.DurumSozluk();
            if (islem == "kapat") return UzakOturum.Kapat();
            return HttpSunucu.Hata("Bilinmeyen işlem: " + islem);
        }
    }
}

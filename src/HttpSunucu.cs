/*
 * Builds the error reply dictionary, with "durum" set to "hata" and the given message.
 */
using System.Collections.Generic;

namespace HizliAjan {
  internal static class HttpSunucu {
    public static Dictionary<string, object> Hata(string mesaj) {
      var r = new Dictionary<string, object>();
      r["durum"] = "hata";
      r["mesaj"] = mesaj;
      return r;
    }
  }
}

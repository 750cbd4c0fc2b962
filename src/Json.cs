/*
 * Wraps JavaScriptSerializer so callers read and write JSON as nested Dictionary<string, object>
 * values. Each reader takes a dictionary and a key, and falls back to a default when the
 * dictionary, key or value is missing. The defaults are an empty string, zero, false, null or an
 * empty list, so reads can be chained on results that may be null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace HizliAjan {
  // ==================================================================
  //  Ajan - JSON yardimcisi
  //  JSON'u System.Web.Extensions ile gelen yerlesik JavaScriptSerializer
  //  ile okur/yazar. Deserialize sonucu Sozluk/ArrayList/temel tipler
  //  olarak gelir; yardimcilar bunlardan deger okur.
  // ==================================================================
  internal static class Json {
    private static JavaScriptSerializer Yeni() {
      // Each call builds a fresh serializer whose length limit of 8388608 characters applies to
      // both Oku and Yaz.
      return new JavaScriptSerializer() { MaxJsonLength = 8388608 };
    }

    // Metni sozluge cevirir. Bozuk/bos JSON'da null don (cagiran
    // taraf bir hata mesaji uretebilsin diye exception firlatmaz).
    public static Dictionary<string, object> Oku(string s) {
      // A top-level JSON array or scalar also yields null here, because only an object
      // deserializes to a dictionary.
      try { return Yeni().DeserializeObject(s) as Dictionary<string, object>; }
      catch { return null; }
    }

    public static string Yaz(object o) {
      return Yeni().Serialize(o);
    }

    public static string Metin(Dictionary<string, object> d, string k) {
      object v;
      if (d == null || !d.TryGetValue(k, out v) || v == null) return "";
      // Invariant culture keeps "." as the decimal point, so a number such as 1.5 reads back as
      // "1.5" whatever the system locale.
      return Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    public static decimal Sayi(Dictionary<string, object> d, string k) {
      object v;
      if (d == null || !d.TryGetValue(k, out v) || v == null) return 0m;
      // Numeric strings like "12.5" convert too; anything non-numeric, such as "abc", yields 0
      // instead of an exception.
      try { return Convert.ToDecimal(v, CultureInfo.InvariantCulture); } catch { return 0m; }
    }

    public static bool Evet(Dictionary<string, object> d, string k) {
      object v;
      if (d == null || !d.TryGetValue(k, out v) || v == null) return false;
      if (v is bool) return (bool)v;
      string s = Convert.ToString(v);
      // Besides a real bool, accepts 1 (as string or number) and "true" in any letter case; "True"
      // gives true, "yes" gives false.
      return s == "1" || s.ToLowerInvariant() == "true";
    }

    public static Dictionary<string, object> Alt(Dictionary<string, object> d, string k) {
      object v;
      if (d == null || !d.TryGetValue(k, out v)) return null;
      // Unlike the other readers, this returns null rather than an empty value when the key is
      // absent or not an object.
      return v as Dictionary<string, object>;
    }

    public static List<Dictionary<string, object>> Liste(Dictionary<string, object> d, string k) {
      var liste = new List<Dictionary<string, object>>();
      object v;
      if (d == null || !d.TryGetValue(k, out v) || v == null) return liste;
      // A string value is also IEnumerable, but its characters are never dictionaries, so it
      // yields an empty list.
      var ie = v as System.Collections.IEnumerable;
      if (ie == null) return liste;
      // Elements that are not JSON objects are dropped, so [{"a":1},2] gives a one-item list.
      foreach (object o in ie) {
        var sd = o as Dictionary<string, object>;
        if (sd != null) liste.Add(sd);
      }
      return liste;
    }
  }
}

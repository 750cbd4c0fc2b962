using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;

namespace HizliAjan
{
    /// <summary>
    /// Destek tarafından gelen fare ve klavye olaylarını bu bilgisayarda uygular (user32 SendInput).
    /// </summary>
    internal static class Girdi
    {
        /// <summary>
        /// Screen areas the remote side may not click into: the bar, or the corner button while
        /// the bar is minimised. OturumSeridi keeps it current.
        /// </summary>
        public static volatile Rectangle[] Korunan = new Rectangle[0];

        public static bool KendimYukseltilmis
        {
            get
            {
                try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
                catch { return false; }
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FARE { public int dx, dy; public int veri; public uint bayrak, zaman; public IntPtr ek; }
        [StructLayout(LayoutKind.Sequential)]
        private struct TUS { public ushort vk, tarama; public uint bayrak, zaman; public IntPtr ek; }
        // INPUT: the union is as large as its largest member, the mouse input.
        [StructLayout(LayoutKind.Explicit)]
        private struct BIRLIK { [FieldOffset(0)] public FARE fare; [FieldOffset(0)] public TUS tus; }
        [StructLayout(LayoutKind.Sequential)]
        private struct GIRIS { public uint tur; public BIRLIK u; }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint SendInput(uint adet, GIRIS[] girisler, int boy);

        private const uint MOVE = 0x0001, SOL_BAS = 0x0002, SOL_BIRAK = 0x0004, SAG_BAS = 0x0008, SAG_BIRAK = 0x0010,
            ORTA_BAS = 0x0020, ORTA_BIRAK = 0x0040, TEKERLEK = 0x0800, SANAL_MASA = 0x4000, MUTLAK = 0x8000, TUS_BIRAK = 0x0002;

        /// <summary>
        /// Applies one "fare" or "tus" event. Mouse coordinates are frame pixels, which are the
        /// shared screen's pixels from its top left. A press, release or wheel inside Korunan is
        /// dropped and gives false.
        /// </summary>
        public static bool Uygula(Dictionary<string, object> olay, Rectangle ekran)
        {
            string tur = Json.Metin(olay, "tur"), eylem = Json.Metin(olay, "eylem");
            GIRIS g = new GIRIS();
            if (tur == "fare")
            {
                Point p = new Point(ekran.Left + (int)Json.Sayi(olay, "x"), ekran.Top + (int)Json.Sayi(olay, "y"));
                if (eylem != "hareket")
                    foreach (Rectangle r in Korunan)
                        if (r.Contains(p)) return false;
                Rectangle masa = SystemInformation.VirtualScreen;
                g.tur = 0;
                g.u.fare.dx = (int)((p.X - masa.Left) * 65535L / Math.Max(1, masa.Width - 1));
                g.u.fare.dy = (int)((p.Y - masa.Top) * 65535L / Math.Max(1, masa.Height - 1));
                g.u.fare.bayrak = MOVE | MUTLAK | SANAL_MASA;
                string dugme = Json.Metin(olay, "dugme");
                if (eylem == "tekerlek") { g.u.fare.bayrak |= TEKERLEK; g.u.fare.veri = (int)Json.Sayi(olay, "d"); }
                else if (eylem == "bas") g.u.fare.bayrak |= dugme == "sag" ? SAG_BAS : dugme == "orta" ? ORTA_BAS : SOL_BAS;
                else if (eylem == "birak") g.u.fare.bayrak |= dugme == "sag" ? SAG_BIRAK : dugme == "orta" ? ORTA_BIRAK : SOL_BIRAK;
            }
            else if (tur == "tus")
            {
                g.tur = 1;
                g.u.tus.vk = (ushort)Json.Sayi(olay, "vk");
                if (eylem == "birak") g.u.tus.bayrak = TUS_BIRAK;
            }
            else return false;
            try
            {
                if (SendInput(1, new GIRIS[] { g }, Marshal.SizeOf(typeof(GIRIS))) != 1)
                    Gunluk.Yaz("Girdi uygulanamadı (" + tur + " " + eylem + ") — SendInput hata " + Marshal.GetLastWin32Error());
            }
            catch (Exception e)
            {
                Gunluk.Yaz("Girdi uygulanamadı (" + tur + " " + eylem + ") — " + e.Message);
            }
            return true;
        }
    }
}

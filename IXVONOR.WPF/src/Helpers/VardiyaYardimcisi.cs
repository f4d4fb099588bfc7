using System;
using System.Collections.Generic;
using System.Linq;
using IXVONOR.Core.Entities;

namespace IXVONOR.WPF.Helpers
{
    public static class VardiyaYardimcisi
    {
        /// <summary>
        /// Saat 08:00–16:00 arası A, 00:01–07:59 C, diğer B (16:01–23:59).
        /// 00:00 bu tanıma göre ne A ne C'dir; B vardiyasına düşer.
        /// </summary>
        public static string KodGetir(DateTime now)
        {
            // Minutes since midnight; for example, 16:00 is 960, which still counts as A, and
            // 16:01 is 961, which is B.
            int dk = now.Hour * 60 + now.Minute;
            if (dk >= 8 * 60 && dk <= 16 * 60) return "A";
            if (dk >= 1 && dk <= 7 * 60 + 59) return "C";
            return "B";
        }

        public static IxvonorVardiyalar SecVardiya(IEnumerable<IxvonorVardiyalar> vardiyalar)
        {
            if (vardiyalar == null) return null;
            string kod = KodGetir(DateTime.Now);
            // Shift codes are compared trimmed and case-insensitively. Returns null when no shift
            // has the current code.
            return vardiyalar.FirstOrDefault(v => string.Equals(v.Kodu?.Trim(), kod, StringComparison.OrdinalIgnoreCase));
        }
    }
}

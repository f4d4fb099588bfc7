/*
 * Loads one customer's active orders of one order type from the session's database, newest first.
 * It copies each order into a lightweight selection item whose DisplayText joins its receipt
 * number, document number and date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.Helpers
{
    public static class SiparisSecimYukleyici
    {
        public static List<SiparisSecimItem> Yukle(int? musteriId, IXVONOR.Core.Enums.SiparisTipi tip)
        {
            var result = new List<SiparisSecimItem>();
            // Each of these yields an empty list: a missing or non-positive customer id, a blank
            // session connection string, or any exception caught below.
            if (!musteriId.HasValue || musteriId.Value <= 0) return result;

            try
            {
                var connStr = CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(connStr)) return result;

                int mid = musteriId.Value;
                using (var ctx = new IxvonorDbContext(connStr))
                {
                    // AsNoTracking skips change tracking because the rows are only copied out. The
                    // enum is cast to int on both sides of the comparison.
                    var siparisler = ctx.SiparisMaster
                        .AsNoTracking()
                        .Where(s => s.Aktif && s.MusteriId == mid && (int)s.SiparisTipi == (int)tip)
                        .OrderByDescending(s => s.Tarih)
                        .ToList();
                    foreach (var s in siparisler)
                    {
                        result.Add(new SiparisSecimItem
                        {
                            LogicalRef = s.LogicalRef,
                            FisNo = s.FisNo,
                            BelgeNo = s.BelgeNo,
                            Tarih = s.Tarih,
                            PartiKodu = s.PartiKodu
                        });
                    }
                }
            }
            catch (Exception) { }

            return result;
        }
    }

    public class SiparisSecimItem
    {
        public int LogicalRef { get; set; }
        public string FisNo { get; set; }
        public string BelgeNo { get; set; }
        public DateTime Tarih { get; set; }
        public string PartiKodu { get; set; }

        public string DisplayText
        {
            get
            {
                // Blank receipt or document numbers are left out, but the date is always present.
                // For example, FisNo "F1" with an empty BelgeNo gives "F1 · " followed by the date
                // in dd.MM.yyyy.
                var parts = new System.Collections.Generic.List<string>();
                if (!string.IsNullOrWhiteSpace(FisNo)) parts.Add(FisNo);
                if (!string.IsNullOrWhiteSpace(BelgeNo)) parts.Add(BelgeNo);
                parts.Add(Tarih.ToString("dd.MM.yyyy"));
                return string.Join(" · ", parts);
            }
        }
    }
}

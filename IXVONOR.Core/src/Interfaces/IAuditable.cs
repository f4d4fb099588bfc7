/*
 * Declares creation and update stamps; only the creation time is non-nullable, so the update
 * fields may stay null.
 */
using System;

namespace IXVONOR.Core.Interfaces
{
    public interface IAuditable
    {
        DateTime KayitZamani { get; set; }
        int? KayitEdenKullanici { get; set; }
        DateTime? GuncellemeZamani { get; set; }
        int? GuncelleyenKullanici { get; set; }
    }
}

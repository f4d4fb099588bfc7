namespace IXVONOR.Core.Enums
{
    public enum IsEmriTipi
    {
        /// <summary>
        /// Numbering starts at 1, so default(IsEmriTipi) is 0 and has no named member.
        /// </summary>
        SipariseBagli = 1,
        Serbest = 2,
        /// <summary>Proses 3 — LOGO Market/Retail sipariş bordrosu.</summary>
        LOGOMarketSiparis = 3,
        /// <summary>Proses 4 — LOGO Hal / toptan sipariş fişi.</summary>
        LOGOHalSiparis = 4
    }
}

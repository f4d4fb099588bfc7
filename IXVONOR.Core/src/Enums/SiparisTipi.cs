namespace IXVONOR.Core.Enums
{
    /// <summary>
    /// Norvelia sipariş tipi (IxvonorSiparisMaster.SiparisTipi ile eşlenir).
    /// Stok / İhracat / Market / Hal.
    /// </summary>
    public enum SiparisTipi
    {
        /// <summary>
        /// These numbers must match the int values used by IxvonorSiparisEkKriter.SiparisTipi.
        /// </summary>
        Stok = 0,
        Ihracat = 1,
        Market = 2,
        Hal = 3
    }
}

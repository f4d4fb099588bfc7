namespace IXVONOR.Core.Helpers
{
    public static class NetAgirlikHesabi
    {
        /// <summary>
        /// Toplam dara hesaplar
        /// </summary>
        /// <param name="miktar">Selelerin birim miktarı</param>
        /// <param name="dara">Selelerin birim darası</param>
        /// <param name="seleSayisi">Sele sayısı</param>
        public static double ToplamDara(double miktar, double dara, int seleSayisi)
        {
            // All three factors multiply, so a zero in any of them gives zero tare; for example 2
            // × 1.5 × 10 crates gives 30.
            return miktar * dara * seleSayisi;
        }

        /// <summary>
        /// Net ağırlık hesaplar
        /// </summary>
        /// <param name="brut">Brüt ağırlık</param>
        /// <param name="miktar">Selelerin birim miktarı</param>
        /// <param name="dara">Selelerin birim darası</param>
        /// <param name="seleSayisi">Sele sayısı</param>
        /// <param name="paletAgirlik">Palet ağırlığı</param>
        /// <param name="transpaletAgirlik">Trans palet ağırlığı</param>
        public static double Net(double brut, double miktar, double dara, int seleSayisi, double paletAgirlik, double transpaletAgirlik)
        {
            // Nothing clamps the result, so a tare heavier than the gross weight yields a negative
            // net.
            return brut - ToplamDara(miktar, dara, seleSayisi) - paletAgirlik - transpaletAgirlik;
        }

        /// <summary>
        /// Brüt ağırlık hesaplar
        /// </summary>
        /// <param name="net">Net ağırlık</param>
        /// <param name="miktar">Selelerin birim miktarı</param>
        /// <param name="dara">Selelerin birim darası</param>
        /// <param name="seleSayisi">Sele sayısı</param>
        /// <param name="paletAgirlik">Palet ağırlığı</param>
        /// <param name="transpaletAgirlik">Trans palet ağırlığı</param>
        public static double Brut(double net, double miktar, double dara, int seleSayisi, double paletAgirlik, double transpaletAgirlik)
        {
            // Exact inverse of Net: for net 100, tare 30, pallet 20 and pallet truck 50, gross is
            // 200.
            return net + ToplamDara(miktar, dara, seleSayisi) + paletAgirlik + transpaletAgirlik;
        }
    }
}

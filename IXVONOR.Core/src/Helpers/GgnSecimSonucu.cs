namespace IXVONOR.Core.Helpers
{
    /// <summary>Mustahsil atama sonucu için GGN combobox güncelleme kararı.</summary>
    public enum GgnSecimSonucu
    {
        /// <summary>
        /// Zero is the default, meaning no change to the GGN selection.
        /// </summary>
        Degismedi = 0,
        /// <summary>Tüm atanan mustahsillerde tam olarak 1 tane GGN var — otomatik seç.</summary>
        TekGgnSecildi = 1,
        /// <summary>
        /// More than one GGN is found, so the user has to choose one.
        /// </summary>
        CokluGgnSecimBekleniyor = 2,
        BaskaUreticininGgnsiTemizlendi = 3
    }
}

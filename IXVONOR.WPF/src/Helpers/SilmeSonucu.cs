/*
 * Declares a three-value enum: Basarisiz, Silindi and LogoIptaleIsaretlendi.
 */
using System.Windows;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Repositories;

namespace IXVONOR.WPF.Helpers
{
    public enum SilmeSonucu
    {
        Basarisiz,
        Silindi,
        LogoIptaleIsaretlendi
    }
}

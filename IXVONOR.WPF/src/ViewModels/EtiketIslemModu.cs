/*
 * Declares a three-member enum, YeniKayit, SadeceYazdir and Guncelle, numbered 0 to 2 by default.
 */
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Helpers;
using IXVONOR.Data.Repositories;
using IXVONOR.WPF.Helpers;

namespace IXVONOR.WPF.ViewModels
{
    public enum EtiketIslemModu
    {
        YeniKayit,
        SadeceYazdir,
        Guncelle
    }
}

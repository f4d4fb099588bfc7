/*
 * Adds a lookup of one IxvonorKullanici by KullaniciAdi to the generic repository.
 */
using IXVONOR.Core.Entities;

namespace IXVONOR.Core.Interfaces
{
    public interface IKullaniciRepository : IRepository<IxvonorKullanici>
    {
        IxvonorKullanici GetByKullaniciAdi(string kullaniciAdi);
    }
}

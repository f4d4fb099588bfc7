/*
 * Adds a lookup of one user by login name, querying the inherited Set and returning the first
 * match, or null when there is none.
 */
using System.Data.Entity;
using System.Linq;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Interfaces;

namespace IXVONOR.Data.Repositories
{
    public class KullaniciRepository : Repository<IxvonorKullanici>, IKullaniciRepository
    {
        public KullaniciRepository(DbContext context) : base(context) { }

        public IxvonorKullanici GetByKullaniciAdi(string kullaniciAdi) =>
            Set.FirstOrDefault(k => k.KullaniciAdi == kullaniciAdi);
    }
}

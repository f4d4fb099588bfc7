using System;
using System.Data.Entity;
using System.Linq;
using IXVONOR.Core.Interfaces;

namespace IXVONOR.Data.Repositories
{
    /// <summary>
    /// Ekranların kullandığı depo: Add, Update ve SoftDelete değişikliği hemen kaydeder.
    /// GetAll sorgulanabilir kümeyi verir (çağıran AsNoTracking ile okur).
    /// </summary>
    public class GenericRepository<T> where T : class
    {
        private readonly DbContext _context;
        private readonly DbSet<T> _set;

        public GenericRepository(DbContext context)
        {
            _context = context;
            _set = context.Set<T>();
        }

        public IQueryable<T> GetAll() => _set;

        public T GetById(int id) => _set.Find(id);

        public void Add(T entity)
        {
            _set.Add(entity);
            _context.SaveChanges();
        }

        /// <summary>
        /// Başka bir context'ten ya da AsNoTracking ile gelen kaydı bağlar ve kaydeder.
        /// </summary>
        public void Update(T entity)
        {
            var giris = _context.Entry(entity);
            if (giris.State == EntityState.Detached)
            {
                var izlenen = entity is IEntity yeni ? Izlenen(yeni.LogicalRef) : null;
                if (izlenen != null)
                {
                    // İzlenen kopya eski olabilir (başka ekranda değişmiş); önce veritabanından tazelenir.
                    _context.Entry(izlenen).Reload();
                    _context.Entry(izlenen).CurrentValues.SetValues(entity);
                    _context.SaveChanges();
                    return;
                }
                _set.Attach(entity);
            }
            giris.State = EntityState.Modified;
            _context.SaveChanges();
        }

        /// <summary>Bu context'in izlediği kopya (varsa).</summary>
        private T Izlenen(int id) => _set.Local.FirstOrDefault(e => e is IEntity eski && eski.LogicalRef == id);

        /// <summary>
        /// Kaydı silmez: izlenen kopyayı veritabanından tazeler (yoksa kaydı okur), Aktif alanını
        /// false yapar, güncelleme damgasını basar ve kaydeder.
        /// </summary>
        public void SoftDelete(int id, int kullaniciId)
        {
            var entity = Izlenen(id);
            if (entity != null) _context.Entry(entity).Reload();
            else entity = _set.Find(id);
            if (entity == null) return;
            typeof(T).GetProperty("Aktif")?.SetValue(entity, false);
            if (entity is IAuditable denetim)
            {
                denetim.GuncellemeZamani = DateTime.Now;
                denetim.GuncelleyenKullanici = kullaniciId;
            }
            _context.SaveChanges();
        }
    }
}

/*
 * Thin IRepository over one DbSet: reads run at once and return lists, while Add, Update and
 * Remove only change the context's tracking state, so nothing is written until the caller calls
 * SaveChanges on the shared context.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using IXVONOR.Core.Interfaces;

namespace IXVONOR.Data.Repositories
{
    /// <summary>
    /// IRepository'nin DbSet üzerindeki karşılığı. Kaydetme (SaveChanges) çağırana kalır.
    /// </summary>
    public class Repository<T> : IRepository<T> where T : class
    {
        protected readonly DbContext Context;
        protected readonly DbSet<T> Set;

        public Repository(DbContext context)
        {
            Context = context;
            Set = context.Set<T>();
        }

        /// <summary>
        /// Find returns an entity this context already tracks without querying; otherwise it loads
        /// by key, or returns null.
        /// </summary>
        public T GetById(int id) => Set.Find(id);

        public IEnumerable<T> GetAll() => Set.ToList();

        public IEnumerable<T> Find(Expression<Func<T, bool>> predicate) => Set.Where(predicate).ToList();

        public void Add(T entity) => Set.Add(entity);

        public void AddRange(IEnumerable<T> entities) => Set.AddRange(entities);

        /// <summary>
        /// Attach followed by Modified marks every mapped column as changed, so the UPDATE writes
        /// all of them.
        /// </summary>
        public void Update(T entity)
        {
            if (Context.Entry(entity).State == EntityState.Detached)
                Set.Attach(entity);
            Context.Entry(entity).State = EntityState.Modified;
        }

        public void Remove(T entity) => Set.Remove(entity);

        public void RemoveRange(IEnumerable<T> entities) => Set.RemoveRange(entities);
    }
}

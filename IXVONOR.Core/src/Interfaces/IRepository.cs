/*
 * Declares generic read, add, update and remove operations for any reference-type entity; Find
 * takes an expression tree, so an implementation can translate the predicate instead of running it
 * in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace IXVONOR.Core.Interfaces
{
    public interface IRepository<T> where T : class
    {
        T GetById(int id);
        IEnumerable<T> GetAll();
        IEnumerable<T> Find(Expression<Func<T, bool>> predicate);


        void Add(T entity);
        void AddRange(IEnumerable<T> entities);


        void Update(T entity);

        void Remove(T entity);
        void RemoveRange(IEnumerable<T> entities);
    }
}

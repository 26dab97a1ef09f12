/*
 * Generic data access over one MelroVanDbContext. Reads apply the requested Include paths first,
 * then the filter, and materialize lists, so each query runs before returning. Writes only set
 * change-tracker states; nothing here calls SaveChanges, so callers persist through the exposed
 * DbContext, which RepositoryExtensions also queries directly.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using MelroVan.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace MelroVan.DAL
{
    [ExcludeFromCodeCoverage]
    public class GenericRepository : IGenericRepository
    {
        private readonly MelroVanDbContext _dbContext;
        public MelroVanDbContext DbContext { get { return _dbContext; } }

        public GenericRepository(MelroVanDbContext dbContext)
        {
            _dbContext = dbContext;
        }
        public IEnumerable<TEntity> GetAll<TEntity>(params Expression<Func<TEntity, object>>[] includes) where TEntity : class
        {
            IQueryable<TEntity> query = _dbContext.Set<TEntity>();

            return includes
                     .Aggregate(query, (current, include) => current.Include(include))
                 .ToList();
        }

        public TEntity GetById<TEntity>(long id, bool reload = true) where TEntity : class
        {
            TEntity entity = _dbContext.Set<TEntity>().Find(id);

            // With reload true, the default, a found entity is refreshed from the database even if
            // already tracked, discarding unsaved changes to it; pass false to keep the tracked
            // values.
            if (reload && entity != null) _dbContext.Entry(entity).Reload();

            return entity;
        }

        public IEnumerable<TEntity> Get<TEntity>(Expression<Func<TEntity, bool>> predicate, params Expression<Func<TEntity, object>>[] includes) where TEntity : class
        {
            IQueryable<TEntity> query = _dbContext.Set<TEntity>();

            return includes
                .Aggregate(query, (current, include) => current.Include(include))
                .Where(predicate)
                .ToList();
        }

        public async Task<IEnumerable<TEntity>> GetAsync<TEntity>(Expression<Func<TEntity, bool>> predicate, params Expression<Func<TEntity, object>>[] includes) where TEntity : class
        {
            IQueryable<TEntity> query = _dbContext.Set<TEntity>();

            return await includes
                .Aggregate(query, (current, include) => current.Include(include))
                .Where(predicate)
                .ToListAsync();
        }

        public TEntity Add<TEntity>(TEntity entity) where TEntity : class
        {
            var dbEntityEntry = _dbContext.Set<TEntity>();
            var entityEntry = _dbContext.Entry(entity);

            // An entity the context already tracks in any state, such as Unchanged after a load,
            // is switched to Added so the next save inserts it; a detached one goes through
            // DbSet.Add instead.
            if (entityEntry.State != EntityState.Detached)
            {
                entityEntry.State = EntityState.Added;
                return entity;
            }
            return dbEntityEntry.Add(entity).Entity;
        }

        public void Update<TEntity>(TEntity entity) where TEntity : class
        {
            var dbEntityEntry = _dbContext.Set<TEntity>();
            var entityEntry = _dbContext.Entry(entity);

            if (entityEntry.State == EntityState.Detached)
            {
                dbEntityEntry.Attach(entity);
            }

            // Modified makes the next save update every mapped column, not only the changed ones;
            // a detached entity is attached first.
            entityEntry.State = EntityState.Modified;
        }

        public void Delete<TEntity>(long id) where TEntity : class
        {
            // Loads with a reload, costing a database round trip; an id with no row is silently
            // ignored.
            TEntity entity = GetById<TEntity>(id);
            if (entity == null) return;
            Delete(entity);
        }

        public void Delete<TEntity>(TEntity entity) where TEntity : class
        {
            var dbEntityEntry = _dbContext.Set<TEntity>();
            var entityEntry = _dbContext.Entry(entity);

            // A tracked entity not yet Deleted is marked Deleted, so the next save removes its
            // row.
            if (entityEntry.State != EntityState.Deleted)
            {
                entityEntry.State = EntityState.Deleted;
            }
            else
            {
                dbEntityEntry.Attach(entity);
                dbEntityEntry.Remove(entity);
            }
        }
    }
}

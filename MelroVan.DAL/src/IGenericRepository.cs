/*
 * Declares a repository whose methods are generic per call, so one instance reads and writes any
 * entity class: queries by predicate or id with optional related-data includes, plus add, update
 * and delete. It also exposes the underlying MelroVanDbContext directly, and IUnitOfWork hands it
 * out as its Repository.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using MelroVan.Models;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace MelroVan.DAL
{
    public interface IGenericRepository
    {
        IEnumerable<TEntity> GetAll<TEntity>(params Expression<Func<TEntity, object>>[] includes)
            where TEntity : class;

        /// <summary>
        /// The reload flag defaults to true when a caller omits it.
        /// </summary>
        TEntity GetById<TEntity>(long id, bool reload = true) where TEntity : class;

        IEnumerable<TEntity> Get<TEntity>(Expression<Func<TEntity, bool>> predicate,
            params Expression<Func<TEntity, object>>[] includes)
            where TEntity : class;

        Task<IEnumerable<TEntity>> GetAsync<TEntity>(Expression<Func<TEntity, bool>> predicate,
            params Expression<Func<TEntity, object>>[] includes)
            where TEntity : class;

        TEntity Add<TEntity>(TEntity entity) where TEntity : class;

        void Update<TEntity>(TEntity entity) where TEntity : class;

        void Delete<TEntity>(long id) where TEntity : class;
        
        void Delete<TEntity>(TEntity entity) where TEntity : class;

        MelroVanDbContext DbContext { get; }
    }
}

/*
 * Looks up an entity by primary key values, first among entries the context already tracks and
 * then, if none matches, with a database query; both stages match every key property against
 * keyValues in the key's declared order, so keyValues needs one entry per key property.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Internal;
using System.Linq;
using System.Linq.Expressions;

namespace MelroVan.DAL
{
    public static class Extensions
    {
        public static TEntity Find<TEntity>(
            this DbSet<TEntity> set,
            params object[] keyValues)
            where TEntity : class
        {

            var entityType = set.GetService<ICurrentDbContext>().Context.Model.FindEntityType(typeof(TEntity));
            var key = entityType.FindPrimaryKey();

            var query = set.GetService<ICurrentDbContext>().Context.ChangeTracker.Entries<TEntity>();

            var i = 0;
            foreach (var property in key.Properties)
            {
                // The Where lambdas run only when FirstOrDefault enumerates, after the loop ends;
                // copying i gives each its own index, whereas capturing i would make every lambda
                // read past the end of keyValues.
                var index = i;
                query = query.Where(e => object.Equals(e.Property(property.Name).CurrentValue, keyValues[index]));
                i++;
            }

            var local = query.FirstOrDefault();

            if (local != null)
            {
                return local.Entity;
            }

            // If we do not then query the database using a key filter.

            var entityParameter = Expression.Parameter(typeof(TEntity), "x");
            // The database fallback filters on every primary key property, matched against
            // keyValues in key order.
            Expression predicate = null;
            for (var k = 0; k < key.Properties.Count; k++)
            {
                var keyProperty = key.Properties[k];
                // For a key (OrderId, LineNo) with keyValues {5, 2}, this builds EF.Property(x,
                // "OrderId") == 5 AndAlso EF.Property(x, "LineNo") == 2; a boxed int given for a
                // long key makes Expression.Constant throw.
                var equals = Expression.Equal(
                    Expression.Call(typeof(EF), nameof(EF.Property), new[] { keyProperty.ClrType }, entityParameter, Expression.Constant(keyProperty.Name)),
                    Expression.Constant(keyValues[k], keyProperty.ClrType));
                predicate = predicate == null ? equals : Expression.AndAlso(predicate, equals);
            }
            var expression =
                Expression.Lambda<System.Func<TEntity, bool>>(
                    predicate,
                    entityParameter);
            return set.Where<TEntity>(expression).FirstOrDefault();
        }
    }
}

/*
 * Wraps one MelroVanDbContext and exposes the injected generic repository. Commit saves the
 * tracked changes, Rollback restores the tracked entities in memory without touching the database,
 * and Dispose disposes the context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using MelroVan.Models;
using System.Linq;

namespace MelroVan.DAL
{
	public sealed class UnitOfWork : IUnitOfWork
	{
		private readonly MelroVanDbContext _dbContext;

		public UnitOfWork(MelroVanDbContext dbContext, IGenericRepository genericRepository)
		{
			_dbContext = dbContext;
			Repository = genericRepository;
		}

		public IGenericRepository Repository { get; private set; }

		public void Commit()
		{
			_dbContext.SaveChanges();
		}

		public void Rollback()
		{
			// Modified entries get their original values back and become Unchanged, Added entries
			// are detached, and Deleted entries return to Unchanged; ToList takes a snapshot first
			// because changing states alters the tracker during the loop.
			foreach (var entry in _dbContext.ChangeTracker.Entries().Where(x => x.State != EntityState.Unchanged).ToList())
			{
				switch (entry.State)
				{
					case EntityState.Modified:
						foreach (var property in entry.Properties)
						{
							var currentValue = property.OriginalValue;
							property.CurrentValue = currentValue;
						}


						entry.State = EntityState.Unchanged;
						break;

					case EntityState.Added:
						entry.State = EntityState.Detached;
						break;

					case EntityState.Deleted:
						entry.State = EntityState.Unchanged;
						break;
				}
			} 
		}

		public void Dispose()
		{
			_dbContext.Dispose();
		}
	}
}

/*
 * Pairs one shared repository with Commit and Rollback operations.
 */
namespace MelroVan.DAL
{
    public interface IUnitOfWork
    {
        IGenericRepository Repository { get; }

        void Commit();

        void Rollback();
    }
}

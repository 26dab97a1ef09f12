/*
 * Moves the CSV delimiter, date format and time format settings into the "Reports" section in one
 * unit of work.
 */
using MelroVan.DAL;
using MelroVan.DAL.Models;
using MelroVan.Interfaces;
using System.Linq;
using System.Threading.Tasks;

namespace MelroVan.Services
{
    public class DataMigrationService : IDataMigrationService
    {
        private readonly IUnitOfWork uow;

        public DataMigrationService(IUnitOfWork uow)
        {
            this.uow = uow;
        }

        /// <summary>
        /// Each setting found by key gets Section "Reports" and is marked for update, and a missing
        /// one is skipped. SingleOrDefault throws if two settings share a key. Running this again
        /// sets the same section and gives the same result.
        /// </summary>
        public async Task MigrateAsync()
        {
            // move report formatting settings to the Reports section
            var csvDelimiter = (await uow.Repository.GetAsync<Setting>(x => x.Key == SettingKeys.CsvDelimiter)).SingleOrDefault();
            if (csvDelimiter != null)
            {
                csvDelimiter.Section = "Reports";
                uow.Repository.Update(csvDelimiter);
            }

            var dateFormat = (await uow.Repository.GetAsync<Setting>(x => x.Key == SettingKeys.DateFormat)).SingleOrDefault();
            if (dateFormat != null)
            {
                dateFormat.Section = "Reports";
                uow.Repository.Update(dateFormat);
            }

            var timeFormat = (await uow.Repository.GetAsync<Setting>(x => x.Key == SettingKeys.TimeFormat)).SingleOrDefault();
            if (timeFormat != null)
            {
                timeFormat.Section = "Reports";
                uow.Repository.Update(timeFormat);
            }

            // One commit at the end persists all queued updates together, so nothing is saved if
            // an earlier lookup throws.
            uow.Commit();
        }
    }
}

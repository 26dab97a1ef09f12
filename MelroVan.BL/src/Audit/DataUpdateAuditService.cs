/*
 * Records one data-edit event per call as a DataAuditLog row. It picks a single stored value from
 * the edit's inputs and commits the row at once through the unit of work.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using MelroVan.DAL;
using MelroVan.DAL.Models;

namespace MelroVan.BL.Audit
{
    public interface IDataUpdateAuditService
    {
        void Audit(string user, int subReportId, string eventType, string editField, string pkValue, string newValue, IFormCollection formData, Dictionary<string, string> fieldData, long? rowsAffected, Exception exception = null);
    }

    public class DataUpdateAuditService : IDataUpdateAuditService
    {
        private readonly IUnitOfWork _uow;

        public DataUpdateAuditService(IUnitOfWork uow)
        {
            _uow = uow;
        }

        /// <summary>
        /// The stored value is chosen in this order: newValue, then fieldData, then formData. For
        /// example, with newValue null and fieldData {"Qty":"5"}, the dictionary is stored as
        /// indented JSON. If all three are null, NewValue stays null.
        /// </summary>
        public void Audit(string user, int subReportId, string eventType, string editField, string pkValue, string newValue, IFormCollection formData, Dictionary<string, string> fieldData, long? rowsAffected, Exception exception)
        {
            string value = null;
            if (newValue != null)
            {
                value = newValue;
            }
            else if (fieldData != null)
            {
                value = JsonConvert.SerializeObject(fieldData, Formatting.Indented);
            }
            else if(formData != null)
            {
                value = JsonConvert.SerializeObject(formData, Formatting.Indented);
            }

            // The timestamp is taken in UTC when the row is written, not when the edit began. The
            // exception is stored as its full ToString text, or null when none was passed.
            var auditLog = new DataAuditLog
            {
                Ts = DateTime.UtcNow,
                User = user,
                EventType = eventType,
                SubReportId = subReportId,
                TableFieldName = editField,
                PkName = pkValue,
                NewValue = value,
                RowsAffected = rowsAffected,
                Exception = exception?.ToString()
            };

            // Commit runs right after Add, so each audit call is saved on its own, and a failing
            // commit propagates to the caller.
            _uow.Repository.Add(auditLog);
            _uow.Commit();
        }
    }
}

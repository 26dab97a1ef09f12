/*
 * Wraps ASP.NET Core Data Protection in two protectors, one for stored connection strings and
 * settings and one for parameter values. Unprotecting a connection string or setting first
 * encrypts any plaintext value in place and commits through the unit of work, so stored values
 * move to encrypted form the first time they are read. Null parameters pass through
 * ProtectParameter and UnprotectParameter unchanged.
 */
using Microsoft.AspNetCore.DataProtection;
using MelroVan.DAL.Models;
using System;

namespace MelroVan.DAL.Services
{
	public class ProtectorService : IProtectorService
	{
		private readonly IUnitOfWork _uow;
		private readonly IDataProtector _protector;
		private readonly IDataProtector _paramProtector;

		public ProtectorService(IUnitOfWork uow, IDataProtectionProvider dpProvider)
		{
			_uow = uow;

			// NOTE: Do not change controller name. Encyptied values may be environment dependent.
			// If duplicates can exist in different source trees then include namespace.
			_protector = dpProvider.CreateProtector("MelroVan.Controllers.DataSourcesController");
			_paramProtector = dpProvider.CreateProtector("Parameters");
		}

		public string UnprotectConnectionStringValue(ConnectionString connectionString)
		{
			if (!connectionString.IsEncrypted)
			{
				connectionString.Value = _protector.Protect(connectionString.Value);
				connectionString.IsEncrypted = true;
				_uow.Commit();
			}
			// A connection string value that fails to unprotect is returned as stored;
			// UnprotectSetting has no such catch, so its exceptions reach the caller.
			try
			{
				return _protector.Unprotect(connectionString.Value);
			}
			catch (Exception)
			{
				return connectionString.Value;
			}
		}

		public string UnprotectSetting(Setting setting)
		{
			if (!setting.IsEncrypted)
			{
				setting.Value = _protector.Protect(setting.Value);
				setting.IsEncrypted = true;
				_uow.Commit();
			}
			return _protector.Unprotect(setting.Value);
		}

		public string ProtectParameter(string s)
		{
			return s != null ? _paramProtector.Protect(s) : null;
		}

		public string UnprotectParameter(string s)
		{
			return s != null ? _paramProtector.Unprotect(s) : null;
		}
	}
}

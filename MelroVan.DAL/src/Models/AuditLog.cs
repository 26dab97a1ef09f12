/*
 * Maps one audit record to a database row through Entity Framework, with column attributes fixing
 * the SQL types and an optional link to a Report.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MelroVan.DAL.Models
{
	public class AuditLog
	{
		public long Id { get; set; }

		/// <summary>
		/// A SQL datetime column stores time more coarsely than DateTime, so values read back may
		/// differ slightly.
		/// </summary>
		[Required]
		[Column(TypeName = "datetime")]
		public DateTime Ts { get; set; }
		public long? Duration { get; set; }

		[Column(TypeName = "varchar (50)")]
		public string User { get; set; }
		/// <summary>
		/// Nullable, so an entry may belong to no report; Report then stays null.
		/// </summary>
		public long? ReportId { get; set; }

		[Required]
		[Column(TypeName = "varchar (100)")]
		public string EventType { get; set; }

		[Column(TypeName = "varchar (2000)")]
		public string EventData { get; set; }

		[Column(TypeName = "nvarchar(2000)")]
		public string Status { get; set; }

		[Column(TypeName = "nvarchar(2000)")]
		public string Exception { get; set; }

		[Column(TypeName = "nvarchar(2000)")]
		public string FileName { get; set; }
		public long? ReportScheduleId { get; set; }

		[Column(TypeName = "smallint")]
		public short RetryCount { get; set; }
		public long? ExitCode { get; set; }

		/// <summary>
		/// Pairs this navigation with the AuditLog property on Report, through the ReportId key.
		/// </summary>
		[ForeignKey(nameof(ReportId))]
		[InverseProperty("AuditLog")]
		public virtual Report Report { get; set; }
	}
}

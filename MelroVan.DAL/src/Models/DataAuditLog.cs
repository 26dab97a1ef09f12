/*
 * Entity row for one data-change event: its time, the user, the sub-report, the table field and
 * key touched, the new value, the affected row count and any exception text.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MelroVan.DAL.Models
{
	public class DataAuditLog
	{
		public long Id { get; set; }

		[Required]
		[Column(TypeName = "datetime")]
		public DateTime Ts { get; set; }

		[Column(TypeName = "varchar (255)")]
		public string User { get; set; }
		/// <summary>
		/// Nullable, so an audit entry can exist without a sub-report; this is the foreign key
		/// behind the SubReport navigation below.
		/// </summary>
		public long? SubReportId { get; set; }

		[Required]
		[Column(TypeName = "varchar (255)")]
		public string EventType { get; set; }

		[Column(TypeName = "varchar (255)")]
		public string TableFieldName { get; set; }

		[Column(TypeName = "varchar (255)")]
		public string PkName { get; set; }

		[Column(TypeName = "varchar (2000)")]
		public string NewValue { get; set; }
		public long? RowsAffected { get; set; }

		[Column(TypeName = "varchar (2000)")]
		public string Exception { get; set; }

		[ForeignKey(nameof(SubReportId))]
		[InverseProperty("DataAuditLog")]
		public virtual SubReport SubReport { get; set; }
	}
}

/*
 * Entity row for a stored data source: its name, value, provider and two flags, with column types
 * set by data annotations and a navigation to the sub-reports that use it.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MelroVan.DAL.Models
{
	public class ConnectionString
	{
		public long Id { get; set; }

		[Required]
		[Column(TypeName = "nvarchar(2000)")]
		public string Name { get; set; }

		[Required]
		[Column(TypeName = "nvarchar(2000)")]
		public string Value { get; set; }

		/// <summary>
		/// Tells ProtectorService whether Value already holds protected text; on first read, a
		/// plaintext value is encrypted and saved.
		/// </summary>
		[Required()]
		[Column(TypeName = "bit")]
		public bool IsEncrypted { get; set; }

		[Required()]
		[Column(TypeName = "nvarchar(2000)")]
		public string Provider { get; set; }

		[Required()]
		[Column(TypeName = "bit")]
		public bool IsAdvancedMode { get; set; }

		[InverseProperty("ConnectionString")]
		public virtual ICollection<SubReport> SubReports { get; set; }
	}
}

/*
 * Entity row that ties one user name to a report schedule through the ReportScheduleId foreign
 * key, paired with ReportSchedule.EmailSubscribers.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MelroVan.DAL.Models
{
	public class EmailSubscriber
	{
		public long Id { get; set; }
		public long ReportScheduleId { get; set; }

		[Required]
		[Column(TypeName = "varchar (255)")]
		public string UserName { get; set; }

		[ForeignKey(nameof(ReportScheduleId))]
		[InverseProperty("EmailSubscribers")]
		public virtual ReportSchedule ReportSchedule { get; set; }
	}
}

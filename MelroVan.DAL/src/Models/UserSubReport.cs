/*
 * Maps one user's stored chart and table data for one sub-report, linked both to that SubReport
 * and to its parent Report.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MelroVan.DAL.Models
{
    public class UserSubReport
    {
        public long Id { get; set; }
        public long SubReportId { get; set; }
        [Required]
        [Column(TypeName = "varchar (50)")]
        public string UserName { get; set; }
        public long ReportId { get; set; }
        [Column(TypeName = "text")]
        public string ChartData { get; set; }
        [Column(TypeName = "text")]
        public string TableData { get; set; }
        
        /// <summary>
        /// Both navigations name UserSubReports as their inverse, one collection on Report and one
        /// on SubReport.
        /// </summary>
        [ForeignKey("ReportId")]
        [InverseProperty("UserSubReports")]
        public virtual Report Report { get; set; }
        [ForeignKey("SubReportId")]
        [InverseProperty("UserSubReports")]
        public virtual SubReport SubReport { get; set; }
    }
}

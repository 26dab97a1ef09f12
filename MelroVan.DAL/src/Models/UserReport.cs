/*
 * Maps one user's saved layout for one report, stored by user name and linked to its Report.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MelroVan.DAL.Models
{
    public class UserReport
    {
        public long Id { get; set; }
        [Required]
        public long ReportId { get; set; }
        [Required]
        [Column(TypeName = "varchar (50)")]
        public string UserName { get; set; }
        [Column(TypeName = "text")]
        public string LayoutData { get; set; }
        
        /// <summary>
        /// Pairs with the UserReports collection on Report through ReportId.
        /// </summary>
        [ForeignKey("ReportId")]
        [InverseProperty("UserReports")]
        public virtual Report Report { get; set; }
    }
}

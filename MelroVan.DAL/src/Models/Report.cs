/*
 * Entity model for a report definition, with its columns mapped through data annotations and its
 * metadata attributes taken from ReportMetadata. It links to many dependent collections
 * (sub-reports, parameters, schedules, permissions, audit logs and per-user data), to one
 * generator, and to itself through RootReportId. The constructor starts all collections except
 * InverseRootReport as empty sets. ValidateForGeneration rejects a report with no sub-reports, and
 * Clone returns a shallow copy.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MelroVan.DAL.Models
{
	[ModelMetadataType(typeof(ReportMetadata))]
	public class Report
	{
		/// <summary>
		/// Empty HashSets instead of nulls let callers add children to a new Report at once;
		/// InverseRootReport is not set here, so it stays null until it is assigned or loaded.
		/// </summary>
		public Report()
		{
			this.AuditLog = new HashSet<AuditLog>();
			this.ReportAces = new HashSet<ReportAce>();
			this.ReportDefinitionAuditLog = new HashSet<ReportDefinitionAuditLog>();
			this.ReportParams = new HashSet<ReportParam>();
			this.ReportParamValue = new HashSet<ReportParamValue>();
			this.ReportPermissionAuditLog = new HashSet<ReportPermissionAuditLog>();
			this.ReportSchedules = new HashSet<ReportSchedule>();
			this.SubReports = new HashSet<SubReport>();
			this.UserColumns = new HashSet<UserColumn>();
			this.UserSubReports = new HashSet<UserSubReport>();
			this.UserReports = new HashSet<UserReport>();
			this.ScheduleHistory = new HashSet<ScheduleHistory>();
		}

		/// <summary>
		/// Throws InvalidOperationException when SubReports is null or empty; a report with one or
		/// more sub-reports passes with no further checks.
		/// </summary>
		public void ValidateForGeneration()
		{
			if (SubReports == null || SubReports.Count < 1) {
				throw new InvalidOperationException("A report must have at least one sub-report attached to it.");
			}
		}

		public long Id { get; set; }

		[Required]
		[Column(TypeName = "nvarchar(2000)")]
		public string Title { get; set; }

		[Column(TypeName = "nvarchar(2000)")]
		public string Description { get; set; }
		/// <summary>
		/// Null for a top-level report; otherwise it holds the Id of the report reached through
		/// RootReport below.
		/// </summary>
		public long? RootReportId { get; set; }

		[Required]
		[Column(TypeName = "nvarchar(2000)")]
		public string Creator { get; set; }
		public long GeneratorId { get; set; }

		[Required]
		[Column(TypeName = "bit")]
		public bool IsDeleted { get; set; }

		[Column(TypeName = "nvarchar(2000)")]
		public string FileName { get; set; }

		[Required]
		[Column(TypeName = "bit")]
		public bool RunImmediately { get; set; }

		[Required]
		[Column("RunInIframe", TypeName = "bit")]
		public bool RunInIframe { get; set; }

		[Required]
		[Column("AllowScheduling", TypeName = "bit")]
		public bool AllowScheduling { get; set; }
		public long? RefreshInterval { get; set; }

		[InverseProperty("Report")]
		public virtual ICollection<ScheduleHistory> ScheduleHistory { get; set; }

		[InverseProperty("Report")]
		public virtual ICollection<AuditLog> AuditLog { get; set; }

		[InverseProperty(nameof(ReportAce.Report))]
		public virtual ICollection<ReportAce> ReportAces { get; set; }

		[InverseProperty("Report")]
		public virtual ICollection<ReportDefinitionAuditLog> ReportDefinitionAuditLog { get; set; }

		[InverseProperty("Report")]
		public virtual ICollection<ReportParam> ReportParams { get; set; }

		/// <summary>
		/// The inverse navigation on ReportParamValue is named SavedReport, not Report.
		/// </summary>
		[InverseProperty("SavedReport")]
		public virtual ICollection<ReportParamValue> ReportParamValue { get; set; }

		[InverseProperty("Report")]
		public virtual ICollection<ReportPermissionAuditLog> ReportPermissionAuditLog { get; set; }

		[InverseProperty("Report")]
		public virtual ICollection<ReportSchedule> ReportSchedules { get; set; }
			
		/// <summary>
		/// A single reference rather than a collection, so at most one tree node points back to
		/// this report.
		/// </summary>
		[InverseProperty("Report")]
		public virtual ReportTreeNode ReportTreeNode { get; set; }

		[InverseProperty("Report")]
		public virtual ICollection<SubReport> SubReports { get; set; }

		[InverseProperty("Report")]
		public virtual ICollection<UserColumn> UserColumns { get; set; }

		[InverseProperty("Report")]
		public virtual ICollection<UserSubReport> UserSubReports { get; set; }

		[InverseProperty("Report")]
		public virtual ICollection<UserReport> UserReports { get; set; }

		[ForeignKey(nameof(GeneratorId))]
		[InverseProperty("Reports")]
		public virtual ReportGenerator Generator { get; set; }

		[ForeignKey(nameof(RootReportId))]
		[InverseProperty("InverseRootReport")]
		public virtual Report RootReport { get; set; }

		/// <summary>
		/// Reports whose RootReport is this one; this collection can be null on a newly constructed
		/// instance.
		/// </summary>
		[InverseProperty(nameof(Report.RootReport))]
		public virtual ICollection<Report> InverseRootReport { get; set; }

		/// <summary>
		/// MemberwiseClone makes a shallow copy, so the clone shares the same collection and
		/// navigation instances; for example, adding to the clone's SubReports also changes the
		/// source report's.
		/// </summary>
		public object Clone()
		{
			return this.MemberwiseClone();
		}

	}
}

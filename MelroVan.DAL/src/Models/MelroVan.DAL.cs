/*
 * Defines the Entity Framework Core entity classes for a reporting data layer. Reports break into
 * sub-reports with output columns, parameters and saved parameter values, schedules with commands,
 * access entries, audit logs, a navigation tree, tenants with settings, and per-user column
 * choices. Column types, foreign keys and the pairing of both ends of each relationship are
 * declared with data-annotation attributes, so the database mapping follows from these attributes
 * plus EF Core conventions. Each InverseProperty names its partner navigation as a string, so
 * renaming a navigation means editing that string on the other class too. Several entities are
 * linked by ModelMetadataType to a metadata class whose same-named properties carry Newtonsoft
 * JsonIgnore markers.
 */
using System;
using System.Collections.Generic;

namespace MelroVan.DAL.Models
{
    /// <summary>
    /// Links SubReport to SubReportMetadata; ASP.NET Core MVC matches the metadata class's
    /// properties to this class by name, here ConnectionString and Report.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.ModelMetadataType(typeof(SubReportMetadata))]
    public class SubReport 
    {
        /// <summary>
        /// Seeds every child collection with an empty HashSet, so a new sub-report can take
        /// children before it is saved and code can enumerate them without null checks; EF Core
        /// adds to these sets when related rows are loaded.
        /// </summary>
        public SubReport()
        {
            this.DataAuditLog = new HashSet<DataAuditLog>();
            this.OutputColumns = new HashSet<SubReportOutputColumn>();
            this.UserColumns = new HashSet<UserColumn>();
            this.UserSubReports = new HashSet<UserSubReport>();
        }
        
        public long Id { get; set; }
        /// <summary>
        /// Non-nullable, and named by the ForeignKey on Report, so the relationship is required and
        /// each sub-report row belongs to exactly one report.
        /// </summary>
        public long ReportId { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="nvarchar(2000)")]
        public string Title { get; set; }
        /// <summary>
        /// Nullable, so the ConnectionString relationship is optional; null means no
        /// connection-string row is linked.
        /// </summary>
        public Nullable<long> ConnectionStringId { get; set; }
        /// <summary>
        /// On SQL Server a varchar column is non-Unicode and here capped at 2000 characters, so
        /// longer queries or characters outside the column's code page do not survive a save.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (2000)")]
        public string SqlQuery { get; set; }
        /// <summary>
        /// Holds the command type as its enum member name; only this string reaches the database,
        /// and SqlCommandType is the typed view over it.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (255)")]
        public string SqlCommandTypeInternal { get; set; }
        /// <summary>
        /// Ignored by EF Core. The getter treats null as Text; any other stored string goes to
        /// Enum.Parse without ignoreCase, so it must be an exact CommandType member name or a
        /// number, or an ArgumentException is thrown. For example, setting StoredProcedure stores
        /// "StoredProcedure" and reads back as StoredProcedure, while a null column reads as Text.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public System.Data.CommandType SqlCommandType
        {
            get => (System.Data.CommandType)Enum.Parse(typeof(System.Data.CommandType), SqlCommandTypeInternal ?? System.Data.CommandType.Text.ToString());
            set => SqlCommandTypeInternal = value.ToString();
        }
        /// <summary>
        /// The explicit column name differs from the property name in casing, so renaming the
        /// property leaves the database column unchanged.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("IFrameUrl", TypeName="varchar (500)")]
        public string IframeUrl { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column("ApiResourceName", TypeName="varchar (100)")]
        public string ApiResourceName { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (2000)")]
        [System.Obsolete]
        public string ChartScript { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (2000)")]
        public string ChartData { get; set; }
        /// <summary>
        /// Non-nullable here, unlike the nullable DisplayOrder on output columns and parameters, so
        /// a new sub-report starts at 0.
        /// </summary>
        public long DisplayOrder { get; set; }
        /// <summary>
        /// These flags are non-nullable bools, so each is always present, is stored as a bit, and
        /// defaults to false on a new instance.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="bit")]
        public bool AllowSwitchView { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="bit")]
        public bool AllowModifyChart { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar(30)")]
        public string DefaultView { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="bit")]
        public bool AllowDataImport { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="bit")]
        public bool AllowDataEdit { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="bit")]
        public bool AllowDataDelete { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="bit")]
        public bool InlineEdit { get; set; }
        /// <summary>
        /// Mapped to the column ImportPKFieldName; the property's casing differs, so SQL and raw
        /// queries must use the column name.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("ImportPKFieldName", TypeName="nvarchar (255)")]
        public string ImportPkfieldName { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="nvarchar (255)")]
        public string ImportTableName { get; set; }

        /// <summary>
        /// These four collections are the many side of relationships whose foreign keys live on the
        /// child classes; InverseProperty("SubReport") names the child navigation, for example
        /// SubReportOutputColumn.SubReport, which is keyed by SubReportId.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.InverseProperty("SubReport")]
        public virtual ICollection<DataAuditLog> DataAuditLog { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.InverseProperty("SubReport")]
        public virtual ICollection<SubReportOutputColumn> OutputColumns { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.InverseProperty("SubReport")]
        public virtual ICollection<UserColumn> UserColumns { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.InverseProperty("SubReport")]
        public virtual ICollection<UserSubReport> UserSubReports { get; set; }
        /// <summary>
        /// Uses the optional ConnectionStringId as its key and pairs with the SubReports collection
        /// on ConnectionString.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("ConnectionStringId")]
        [System.ComponentModel.DataAnnotations.Schema.InverseProperty("SubReports")]
        public virtual ConnectionString ConnectionString { get; set; }
        /// <summary>
        /// Pairs with Report.SubReports; the ReportId foreign key makes this navigation required.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("ReportId")]
        [System.ComponentModel.DataAnnotations.Schema.InverseProperty("SubReports")]
        public virtual Report Report { get; set; }
    }
}

namespace MelroVan.DAL.Models
{
    /// <summary>
    /// Links ReportGenerator to ReportGeneratorMetadata, which marks the Reports collection with
    /// JsonIgnore.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.ModelMetadataType(typeof(ReportGeneratorMetadata))]
    public class ReportGenerator 
    {
        /// <summary>
        /// Starts Reports as an empty set so it is never null on a new generator.
        /// </summary>
        public ReportGenerator()
        {
            this.Reports = new HashSet<Report>();
        }
        
        public long Id { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (255)")]
        public string Name { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (500)")]
        public string Description { get; set; }

        /// <summary>
        /// The inverse navigation on Report is named Generator, so the foreign key to this table is
        /// declared on the Report side.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.InverseProperty("Generator")]
        public virtual ICollection<Report> Reports { get; set; }
    }
}

namespace MelroVan.DAL.Models
{
    /// <summary>
    /// Links SubReportOutputColumn to SubReportOutputColumnMetadata, which marks the SubReport
    /// navigation with JsonIgnore.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.ModelMetadataType(typeof(SubReportOutputColumnMetadata))]
    public class SubReportOutputColumn 
    {
        /// <summary>
        /// BaseTableName, BaseColumnName and UserVisible are NotMapped: EF Core never loads or
        /// saves them, so on a freshly loaded row they are null or false until code assigns them in
        /// memory.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string BaseTableName { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string BaseColumnName { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public bool UserVisible { get; set; }
        /// <summary>
        /// Picks the table an edit targets: EditTableName first, then the importTableName argument,
        /// then BaseTableName, and null if all three are unset. IsNullOrEmpty counts a
        /// whitespace-only value as set. For example, with EditTableName null and importTableName
        /// "Orders" it returns "Orders", whatever BaseTableName holds.
        /// </summary>
        public string GetTableNameForEdit(string importTableName)
        {
            if (!string.IsNullOrEmpty(this.EditTableName)) return this.EditTableName;
            if (!string.IsNullOrEmpty(importTableName)) return importTableName;
            return this.BaseTableName;
        }
        /// <summary>
        /// Picks EditFieldName, otherwise BaseColumnName. Unlike GetTableNameForEdit it uses
        /// IsNullOrWhiteSpace, so an EditFieldName of "  " falls through. For example, with
        /// EditFieldName null and BaseColumnName "Amount" it returns "Amount". Having no setter, it
        /// is not mapped to a column by EF Core convention.
        /// </summary>
        public string ColumnNameForEdit
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(this.EditFieldName)) return this.EditFieldName;
                return this.BaseColumnName;
            }
        }
        
        public long Id { get; set; }
        public long SubReportId { get; set; }
        /// <summary>
        /// Required and limited to 255 non-Unicode characters; DisplayName is the optional
        /// companion with the same limit.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (255)")]
        public string Name { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (255)")]
        public string DisplayName { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (255)")]
        public string Width { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="nvarchar(2000)")]
        public string OutputFormat { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="nvarchar(2000)")]
        public string OutputFormatExcel { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="bit")]
        public bool IsUnescapedHtml { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="bit")]
        public bool IsHidden { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="bit")]
        public bool IsPrimaryKey { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="bit")]
        public bool IsEditable { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (2000)")]
        public string EditorType { get; set; }
        /// <summary>
        /// EditTableName and EditFieldName are the stored overrides that GetTableNameForEdit and
        /// ColumnNameForEdit check before falling back to the in-memory base names.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (255)")]
        public string EditTableName { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (255)")]
        public string EditPkFieldName { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (2000)")]
        public string EditPossibleValues { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (255)")]
        public string EditFieldName { get; set; }
        /// <summary>
        /// Nullable, so a column may have no position; any ordering code has to place nulls itself.
        /// </summary>
        public Nullable<long> DisplayOrder { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="bit")]
        public bool IsInsertable { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="bit")]
        public bool IsImportable { get; set; }
        /// <summary>
        /// Required relationship through the non-nullable SubReportId, paired with
        /// SubReport.OutputColumns.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("SubReportId")]
        [System.ComponentModel.DataAnnotations.Schema.InverseProperty("OutputColumns")]
        public virtual SubReport SubReport { get; set; }
        /// <summary>
        /// NotMapped, so it is never loaded from or written to the table and stays null unless code
        /// sets it.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string DataType { get; set; }
        
        /// <summary>
        /// True only for the exact, case-sensitive strings "DropDown" and "Lookup"; "dropdown" or
        /// null yield false. It has no setter, so EF Core does not map it.
        /// </summary>
        public bool IsProtected => this.EditorType == "DropDown" || this.EditorType == "Lookup";
    }
}

namespace MelroVan.DAL.Models
{
    /// <summary>
    /// Links ReportParam to ReportParamMetadata, which marks the Report navigation with JsonIgnore.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.ModelMetadataType(typeof(ReportParamMetadata))]
    public class ReportParam 
    {
        /// <summary>
        /// Starts the value collection empty so it is never null on a new parameter.
        /// </summary>
        public ReportParam()
        {
            this.ReportParamValue = new HashSet<ReportParamValue>();
        }
        
        public long Id { get; set; }
        /// <summary>
        /// Non-nullable, so every parameter belongs to one report through the Report navigation
        /// below.
        /// </summary>
        public long ReportId { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="nvarchar(2000)")]
        public string Name { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="nvarchar(2000)")]
        public string DisplayName { get; set; }
        /// <summary>
        /// Required free-text column limited to 2000 characters; no values are checked or
        /// enumerated here.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="nvarchar(2000)")]
        public string Type { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="bit")]
        public bool IsOptional { get; set; }
        public Nullable<long> DisplayOrder { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (2000)")]
        public string PossibleValues { get; set; }

        /// <summary>
        /// The many side of ReportParamValue.ReportParam, keyed by ReportParamValue.ReportParamId.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.InverseProperty("ReportParam")]
        public virtual ICollection<ReportParamValue> ReportParamValue { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("ReportId")]
        [System.ComponentModel.DataAnnotations.Schema.InverseProperty("ReportParams")]
        public virtual Report Report { get; set; }
    }
}

#nullable enable
namespace MelroVan.DAL.Models
{
    /// <summary>
    /// Compiled under nullable reference annotations: ResourceGroup, ParentNode, ChildNodes and
    /// Report are declared nullable, while Title and Type are non-nullable and Required.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.ModelMetadataType(typeof(ReportTreeNodeMetadata))]
    public class ReportTreeNode
    {
        public long Id { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="nvarchar(2000)")]
        public string Title { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="nvarchar(2000)")]
        public string Type { get; set; }
        /// <summary>
        /// Nullable, so a tree node may have no report attached; the Report navigation is then
        /// null.
        /// </summary>
        public long? ReportId { get; set; }
        /// <summary>
        /// Self-reference that builds the hierarchy; null means the node has no parent. For
        /// example, a node with ParentNodeId 2 appears in node 2's ChildNodes once the nodes are
        /// loaded.
        /// </summary>
        public long? ParentNodeId { get; set; }
        /// <summary>
        /// A stored flag only; nothing in this class filters on it, so queries that should skip
        /// flagged nodes must check it.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="bit")]
        public bool IsDeleted { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="nvarchar (100)")]
        public string? ResourceGroup { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("ParentNodeId")]
        [System.ComponentModel.DataAnnotations.Schema.InverseProperty("ChildNodes")]
        public virtual ReportTreeNode? ParentNode { get; set; }
        /// <summary>
        /// Not initialized, since the class has no constructor, so it is null until EF Core
        /// populates it on loading or code assigns a collection; adding to it on a new node needs a
        /// null check.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.InverseProperty("ParentNode")]
        public virtual System.Collections.Generic.ICollection<ReportTreeNode>? ChildNodes { get; set; }
        /// <summary>
        /// Pairs with a navigation named ReportTreeNode on Report through the optional ReportId.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("ReportId")]
        [System.ComponentModel.DataAnnotations.Schema.InverseProperty("ReportTreeNode")]
        public virtual Report? Report { get; set; }
    }
}
#nullable disable

namespace MelroVan.DAL.Models
{
    /// <summary>
    /// Model metadata specification for [ReportTreeNode] entity
    /// </summary>
    public class ReportTreeNodeMetadata
    {
        /// <summary>
        /// Properties here exist only to be matched by name and type to ReportTreeNode's; the
        /// attributes on them are what the metadata link carries.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public virtual Report? Report { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public virtual ReportTreeNode? ParentNode { get; set; }
    }

    /// <summary>
    /// Model metadata specification for [ReportParam] entity
    /// </summary>
    public class ReportParamMetadata
    {
        [Newtonsoft.Json.JsonIgnore]
        public virtual Report? Report { get; set; }
    }

    /// <summary>
    /// Model metadata specification for [SubReportOutputColumn] entity
    /// </summary>
    public class SubReportOutputColumnMetadata
    {
        [Newtonsoft.Json.JsonIgnore]
        public virtual SubReport? SubReport { get; set; }
    }

    /// <summary>
    /// Model metadata specification for [ReportGenerator] entity
    /// </summary>
    public class ReportGeneratorMetadata
    {
        [Newtonsoft.Json.JsonIgnore]
        public virtual System.Collections.Generic.ICollection<Report>? Reports { get; set; }
    }

    /// <summary>
    /// Model metadata specification for [Report] entity
    /// </summary>
    public class ReportMetadata
    {
        /// <summary>
        /// Marks Report's ReportAces and ScheduleHistory collections, which are the inverse ends of
        /// ReportAce.Report and ScheduleHistory.Report.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public virtual System.Collections.Generic.ICollection<ReportAce>? ReportAces { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public virtual System.Collections.Generic.ICollection<ScheduleHistory>? ScheduleHistory { get; set; }
    }

    /// <summary>
    /// Model metadata specification for [SubReport] entity
    /// </summary>
    public class SubReportMetadata
    {
        [Newtonsoft.Json.JsonIgnore]
        public virtual ConnectionString? ConnectionString { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public virtual Report? Report { get; set; }
    }

    /// <summary>
    /// Shows each entry in the debugger from its own properties, for example "admins: Read on
    /// Report Id 7".
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{Principal}: {Permission} on Report Id {ReportId}")]
    public class ReportAce
    {
        public long Id { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (255)")]
        public string Principal { get; set; }
        /// <summary>
        /// Non-nullable, so each entry belongs to exactly one report, paired with
        /// Report.ReportAces.
        /// </summary>
        public long ReportId { get; set; }
        /// <summary>
        /// Required free text up to 2000 characters; this class neither checks nor interprets its
        /// contents.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (2000)")]
        public string Permission { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("ReportId")]
        [System.ComponentModel.DataAnnotations.Schema.InverseProperty("ReportAces")]
        public virtual Report Report { get; set; }
    }
}

namespace MelroVan.DAL.Models
{
    /// <summary>
    /// ReportId is nullable here, so rows of this log can exist with no linked report, unlike the
    /// permission log below, whose ReportId is required.
    /// </summary>
    public class ReportDefinitionAuditLog
    {
        public long Id { get; set; }
        /// <summary>
        /// The SQL Server datetime type stores time with coarser precision than .NET DateTime, so a
        /// value read back can differ slightly from the value written.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="datetime")]
        public DateTime Ts { get; set; }
        public long? ReportId { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="nvarchar(2000)")]
        public string User { get; set; }
        /// <summary>
        /// User and ReportDefinition are Required nvarchar(2000), so each is Unicode text of at
        /// most 2000 characters.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="nvarchar(2000)")]
        public string ReportDefinition { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("ReportId")]
        [System.ComponentModel.DataAnnotations.Schema.InverseProperty("ReportDefinitionAuditLog")]
        public virtual Report Report { get; set; }
    }
}

namespace MelroVan.DAL.Models
{
    /// <summary>
    /// Joins one parameter to one saved report with the value entered for it; both keys are
    /// non-nullable, so both relationships are required.
    /// </summary>
    public class ReportParamValue 
    {
        public long Id { get; set; }
        public long SavedReportId { get; set; }
        public long ReportParamId { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="nvarchar(2000)")]
        public string ParamValue { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("ReportParamId")]
        [System.ComponentModel.DataAnnotations.Schema.InverseProperty("ReportParamValue")]
        public virtual ReportParam ReportParam { get; set; }
        /// <summary>
        /// Points at Report under the name SavedReport; Report's inverse collection is also named
        /// ReportParamValue, the same name as the collection on ReportParam.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("SavedReportId")]
        [System.ComponentModel.DataAnnotations.Schema.InverseProperty("ReportParamValue")]
        public virtual Report SavedReport { get; set; }
    }
}

namespace MelroVan.DAL.Models
{
    /// <summary>
    /// Every column except Id and ReportId is Required, and ReportId is non-nullable, so a row
    /// always names its report, time, update type, subject, updater and permission.
    /// </summary>
    public class ReportPermissionAuditLog
    {
        public long Id { get; set; }
        public long ReportId { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="datetime")]
        public DateTime UpdateTime { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (2000)")]
        public string UpdateType { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (255)")]
        public string UserOrRoleName { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (255)")]
        public string UpdateBy { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="nvarchar(2000)")]
        public string Permission { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("ReportId")]
        [System.ComponentModel.DataAnnotations.Schema.InverseProperty("ReportPermissionAuditLog")]
        public virtual Report Report { get; set; }
    }
}

namespace MelroVan.DAL.Models
{
    public class ReportSchedule 
    {
        /// <summary>
        /// Starts both child collections empty so subscribers and commands can be added to a new
        /// schedule before it is saved.
        /// </summary>
        public ReportSchedule()
        {
            this.EmailSubscribers = new HashSet<EmailSubscriber>();
            this.ScheduledCommands = new HashSet<ScheduledCommand>();
        }
        
        public long Id { get; set; }
        public long ReportId { get; set; }
        /// <summary>
        /// Required and limited to 36 non-Unicode characters.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (36)")]
        public string SchedulerTaskId { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (2000)")]
        public string Kind { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (255)")]
        public string Description { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (2000)")]
        public string Format { get; set; }
        /// <summary>
        /// Required and capped at 2048 characters, a different limit from the 2000 used by the
        /// other long columns.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (2048)")]
        public string Settings { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="bit")]
        public bool IsDeleted { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="bit")]
        public bool SendIfEmpty { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="bit")]
        public bool IsRepeated { get; set; }
        /// <summary>
        /// Nullable, so a schedule row can carry no interval; nothing in this class ties its value
        /// to IsRepeated.
        /// </summary>
        public Nullable<long> RepeatInterval { get; set; }

        /// <summary>
        /// The many sides of EmailSubscriber.ReportSchedule and ScheduledCommand.ReportSchedule.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.InverseProperty("ReportSchedule")]
        public virtual ICollection<EmailSubscriber> EmailSubscribers { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.InverseProperty("ReportSchedule")]
        public virtual ICollection<ScheduledCommand> ScheduledCommands { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("ReportId")]
        [System.ComponentModel.DataAnnotations.Schema.InverseProperty("ReportSchedules")]
        public virtual Report Report { get; set; }
    }
}

namespace MelroVan.DAL.Models
{
    /// <summary>
    /// Each command belongs to one schedule through the required ReportScheduleId; CommandLine is
    /// required and CommandArgs optional, each capped at 255 characters.
    /// </summary>
    public class ScheduledCommand 
    {
        public long Id { get; set; }
        public long ReportScheduleId { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (255)")]
        public string CommandLine { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (255)")]
        public string CommandArgs { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("ReportScheduleId")]
        [System.ComponentModel.DataAnnotations.Schema.InverseProperty("ScheduledCommands")]
        public virtual ReportSchedule ReportSchedule { get; set; }
    }
}

namespace MelroVan.DAL.Models
{
    /// <summary>
    /// Has no child collections, so its constructor initializes nothing; Recipients is the only
    /// optional column.
    /// </summary>
    public class ScheduleHistory
    {
        public ScheduleHistory()
        {
        }
    
        public long Id { get; set; }
        /// <summary>
        /// Non-nullable, paired with Report.ScheduleHistory, so each history row is tied to one
        /// report.
        /// </summary>
        public long ReportId { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="nvarchar(2000)")]
        public string ScheduleType { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (2000)")]
        public string Recipients { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="datetime")]
        public DateTime Timestamp { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("ReportId")]
        [System.ComponentModel.DataAnnotations.Schema.InverseProperty("ScheduleHistory")]
        public virtual Report Report { get; set; }
    }
}
namespace MelroVan.DAL.Models
{
    /// <summary>
    /// A keyed value grouped by Section and Key; Section, Key and Value are all required.
    /// </summary>
    public class Setting 
    {
        public long Id { get; set; }
        /// <summary>
        /// Nullable, so a setting may belong to no tenant, and the Tenant navigation is then null.
        /// </summary>
        public Nullable<long> TenantId { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="nvarchar(2000)")]
        public string Section { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="nvarchar(2000)")]
        public string Key { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="nvarchar(2000)")]
        public string Value { get; set; }
        /// <summary>
        /// A stored flag kept beside Value; nothing in this class reads or transforms Value based
        /// on it.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="bit")]
        public bool IsEncrypted { get; set; }

        /// <summary>
        /// Pairs with Tenant.Settings through the optional TenantId.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("TenantId")]
        [System.ComponentModel.DataAnnotations.Schema.InverseProperty("Settings")]
        public virtual Tenant? Tenant { get; set; }
    }
}

namespace MelroVan.DAL.Models
{
    using System;
    using System.Collections.Generic;
    
    public class Tenant
    {
        /// <summary>
        /// Starts Settings empty so it is never null on a new tenant.
        /// </summary>
        public Tenant()
        {
            this.Settings = new HashSet<Setting>();
        }
    
        /// <summary>
        /// The database assigns the key on insert, so a new Tenant is saved with Id left at 0 and
        /// receives its value afterwards.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.DatabaseGenerated(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity)]
        public long Id { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="nvarchar(2000)")]
        public string Name { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="nvarchar(2000)")]
        public string HostnamePattern { get; set; }
        /// <summary>
        /// Not marked Required, but as a non-nullable bool it is always stored, defaulting to
        /// false.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="bit")]
        public bool IsDeleted { get; set; }
    
        /// <summary>
        /// The collection side of Setting.Tenant; the InverseProperty is declared on Setting, and
        /// the constructor keeps this collection non-null.
        /// </summary>
        public ICollection<Setting> Settings { get; set; }
    }
}
namespace MelroVan.DAL.Models
{
    using System;
    /// <summary>
    /// Excluded from code-coverage measurement. Without key attributes, EF Core convention takes
    /// UserId, which matches the class name plus "Id", as the key.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public class User
    { 
        public Guid ApplicationId { get; set; }
        public Guid UserId { get; set; }
        public String UserName { get; set; }
        public String Email { get; set; }
        public String LoweredUserName { get; set; }
        public String MobileAlias { get; set; }
        public bool IsAnonymous { get; set; }
        public DateTime LastActivityDate { get; set; }
    
        /// <summary>
        /// The only navigation on User; it carries no ForeignKey or InverseProperty attributes.
        /// </summary>
        public virtual UserMembership aspnet_Membership { get; set; }
    }

    /// <summary>
    /// Membership row of the legacy <see cref="User"/> entity.
    /// </summary>
    public class UserMembership
    {
        public Guid UserId { get; set; }
    }
}

namespace MelroVan.DAL.Models
{
    /// <summary>
    /// Records per-user visibility of a named column. The row holds both ReportId and SubReportId,
    /// each a required relationship set independently, so keeping the sub-report inside the same
    /// report is up to the code that writes rows.
    /// </summary>
    public class UserColumn 
    {
        public long Id { get; set; }
        public long SubReportId { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (255)")]
        public string ColumnName { get; set; }
        /// <summary>
        /// Optional and limited to 50 non-Unicode characters, shorter than the 255 allowed for
        /// ColumnName.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="varchar (50)")]
        public string UserName { get; set; }
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Schema.Column(TypeName="bit")]
        public bool IsVisible { get; set; }
        public long ReportId { get; set; }

        /// <summary>
        /// Report and SubReport each pair with a UserColumns collection on their own class.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("ReportId")]
        [System.ComponentModel.DataAnnotations.Schema.InverseProperty("UserColumns")]
        public virtual Report Report { get; set; }
        [System.ComponentModel.DataAnnotations.Schema.ForeignKey("SubReportId")]
        [System.ComponentModel.DataAnnotations.Schema.InverseProperty("UserColumns")]
        public virtual SubReport SubReport { get; set; }
    }
}

/*
 * Configures AutoMapper conversions between report entities and report designer models in both
 * directions. Reading maps a Report onto a ReportDesignerViewModel, then reorders its parameters
 * by display order once the member maps have filled them. Writing maps a ReportDesignerEditModel
 * onto a Report, turning parameter edit models into ReportParam rows and sub-report models into
 * SubReport entities. A final callback stamps each parameter row with the parent report's Id. Both
 * after-map callbacks depend on the member maps having already populated the collections they
 * walk.
 */
using AutoMapper;
using Newtonsoft.Json;
using MelroVan.DAL.Models;
using MelroVan.ViewModels.ReportDesigner;
using MelroVan.BL.Reports;

namespace MelroVan.Domain.ReportDesigner
{
    public class AutoMapperProfile : Profile
    {
        public AutoMapperProfile()
        {
            // ConnectionStrings and ParentTreeNodeId are ignored, so they keep the destination's
            // default and must be filled by the caller. Listing them as ignored also keeps
            // AutoMapper configuration validation from reporting them as unmapped. AfterMap runs
            // only after Parameters has been populated from ReportParams.
            CreateMap<Report, ReportDesignerViewModel>()
                .ForMember(d => d.ConnectionStrings, o => { o.Ignore(); })
                .ForMember(d => d.Description, o => { o.MapFrom(s => s.Description); })
                .ForMember(d => d.RunImmediately, o => { o.MapFrom(s => s.RunImmediately); })
                .ForMember(d => d.AllowScheduling, o => { o.MapFrom(s => s.AllowScheduling); })
                .ForMember(d => d.RefreshInterval, o => { o.MapFrom(s => s.RefreshInterval); })
                .ForMember(d => d.RunInIframe, o => { o.MapFrom(s => s.RunInIframe); })
                .ForMember(d => d.GeneratorId, o => { o.MapFrom(s => s.GeneratorId); })
                .ForMember(d => d.Generator, o => { o.MapFrom(s => s.Generator); })
                .ForMember(d => d.Parameters, o => { o.MapFrom(s => s.ReportParams); })
                .ForMember(d => d.ParentTreeNodeId, o => { o.Ignore(); })
                .ForMember(d => d.ReportFileName, o => { o.MapFrom(s => s.FileName); })
                .ForMember(d => d.ReportId, o => { o.MapFrom(s => s.Id); })
                .ForMember(d => d.ReportTitle, o => { o.MapFrom(s => s.Title); })
                .ForMember(d => d.SubReports, o => { o.MapFrom(s => s.SubReports); })
                // now all parameters should be sort out by display order
                .AfterMap(SortReportParameters);

            // Several members here have different names on each side: Title becomes
            // SubReportTitle, IframeUrl becomes IFrameUrl and ImportPkfieldName becomes
            // ImportPkFieldName. Any rename on either class must be mirrored in the reverse map
            // below.
            CreateMap<SubReport, SubReportDesignerModel>()
                .ForMember(d => d.Id, o => { o.MapFrom(s => s.Id); })
                .ForMember(d => d.ChartData, o => { o.MapFrom(s => s.ChartData); })
                .ForMember(d => d.AllowDataImport, o => { o.MapFrom(s => s.AllowDataImport); })
                .ForMember(d => d.AllowDataEdit, o => { o.MapFrom(s => s.AllowDataEdit); })
                .ForMember(d => d.InlineEdit, o => { o.MapFrom(s => s.InlineEdit); })
                .ForMember(d => d.AllowDataDelete, o => { o.MapFrom(s => s.AllowDataDelete); })
                .ForMember(d => d.ConnectionStringId, o => { o.MapFrom(s => s.ConnectionStringId); })
                .ForMember(d => d.IFrameUrl, o => { o.MapFrom(s => s.IframeUrl); })
                .ForMember(d => d.ApiResourceName, o => { o.MapFrom(s => s.ApiResourceName); })
                .ForMember(d => d.OutputColumns, o => { o.MapFrom(s => s.OutputColumns); })
                .ForMember(d => d.ReportId, o => { o.MapFrom(s => s.ReportId); })
                .ForMember(d => d.SqlCommandType, o => { o.MapFrom(s => s.SqlCommandType); })
                .ForMember(d => d.SqlQuery, o => { o.MapFrom(s => s.SqlQuery); })
                .ForMember(d => d.SubReportTitle, o => { o.MapFrom(s => s.Title); })
                .ForMember(d => d.ImportPkFieldName, o => { o.MapFrom(s => s.ImportPkfieldName); })
                .ForMember(d => d.ImportTableName, o => { o.MapFrom(s => s.ImportTableName); })
                .ForMember(d => d.DisplayOrder, o => { o.MapFrom(s => s.DisplayOrder); })
                .ForMember(d => d.AllowSwitchView, o => { o.MapFrom(s => s.AllowSwitchView); })
                .ForMember(d => d.AllowModifyChart, o => { o.MapFrom(s => s.AllowModifyChart); })
                .ForMember(d => d.DefaultView, o => { o.MapFrom(s => s.DefaultView); });

            // ConnectionStringId is gated by a condition rather than a MapFrom. A value of 0 or
            // more is copied by the usual same-name rule, while a negative value such as -1 is
            // skipped. When mapping onto an existing entity, a skipped value leaves the entity's
            // stored value in place. Members not listed, such as Id, fall back to AutoMapper's
            // same-name convention.
            CreateMap<SubReportDesignerModel, SubReport>()
                 .ForMember(dest => dest.ReportId, opt => opt.MapFrom(src => src.ReportId))
                 .ForMember(dest => dest.Title, opt => opt.MapFrom(src => src.SubReportTitle))
                 .ForMember(dest => dest.ConnectionStringId, opt => opt.Condition(src => src.ConnectionStringId >= 0))
                 .ForMember(dest => dest.SqlCommandType, opt => opt.MapFrom(src => src.SqlCommandType))
                 .ForMember(dest => dest.SqlQuery, opt => opt.MapFrom(src => src.SqlQuery))
                 .ForMember(dest => dest.ChartData, opt => opt.MapFrom(src => src.ChartData))
                 .ForMember(dest => dest.IframeUrl, opt => opt.MapFrom(src => src.IFrameUrl))
                 .ForMember(d => d.ApiResourceName, o => { o.MapFrom(s => s.ApiResourceName); })
                 .ForMember(dest => dest.OutputColumns, opt => opt.MapFrom(src => src.OutputColumns))
                 .ForMember(d => d.AllowDataImport, o => { o.MapFrom(s => s.AllowDataImport); })
                 .ForMember(d => d.AllowDataEdit, o => { o.MapFrom(s => s.AllowDataEdit); })
                 .ForMember(d => d.InlineEdit, o => { o.MapFrom(s => s.InlineEdit); })
                 .ForMember(d => d.AllowDataDelete, o => { o.MapFrom(s => s.AllowDataDelete); })
                 .ForMember(dest => dest.ImportPkfieldName, opt => opt.MapFrom(src => src.ImportPkFieldName))
                 .ForMember(dest => dest.ImportTableName, opt => opt.MapFrom(src => src.ImportTableName))
                 .ForMember(dest => dest.DisplayOrder, opt => opt.MapFrom(src => src.DisplayOrder))
                 .ForMember(d => d.AllowSwitchView, o => { o.MapFrom(s => s.AllowSwitchView); })
                 .ForMember(d => d.AllowModifyChart, o => { o.MapFrom(s => s.AllowModifyChart); })
                 .ForMember(d => d.DefaultView, o => { o.MapFrom(s => s.DefaultView); });

            //Edit Models
            CreateMap<ReportDesignerEditModel, Report>()
                .ForMember(d => d.Id, o => { o.MapFrom(s => s.ReportId); })
                .ForMember(d => d.RootReportId, o => { o.Ignore(); })
                .ForMember(d => d.Creator, o => { o.Ignore(); })
                .ForMember(d => d.ReportParams, o => { o.MapFrom(s => s.Parameters); })
                .ForMember(d => d.SubReports, o => { o.MapFrom(s => s.SubReports); })
                .ForMember(d => d.RunImmediately, o => { o.MapFrom(s => s.RunImmediately); })
                .ForMember(d => d.RunInIframe, o => { o.MapFrom(s => s.RunInIframe); })
                .ForMember(d => d.AllowScheduling, o => { o.MapFrom(s => s.AllowScheduling); })
                .ForMember(d => d.RefreshInterval, o => { o.MapFrom(s => s.RefreshInterval); })
                .ForMember(d => d.Title, o => { o.MapFrom(s => s.ReportTitle); })
                .ForMember(d => d.FileName, o => { o.MapFrom(src => src.ReportFileName); })
                .AfterMap(MapReportParameters);

            // Type is stored as the text of the model's Type value. PossibleValues is serialized
            // to a JSON string with Newtonsoft, and a null source stays null instead of becoming
            // the text "null". ReportId is ignored because MapReportParameters sets it afterwards
            // from the parent report.
            CreateMap<ReportParameterEditModel, ReportParam>()
                .ForMember(d => d.Type, o => { o.MapFrom(s => s.Type.ToString()); })
                .ForMember(d => d.ReportId, o => { o.Ignore(); })
                .ForMember(d => d.PossibleValues, o => { o.MapFrom(s => s.PossibleValues == null ? null : JsonConvert.SerializeObject(s.PossibleValues));})
                .ForMember(d => d.DisplayName, o => { o.MapFrom(s => s.DisplayName); })
                .ForMember(d => d.DisplayOrder, o => { o.MapFrom(s => s.DisplayOrder); })
                .ForMember(d => d.IsOptional, o => { o.MapFrom(s => s.IsOptional); })
                .ForMember(d => d.Name, o => { o.MapFrom(s => s.Name); });
        }

        /// <summary>
        /// Sorts the view model's parameter list in place after the Report map has filled it, so
        /// callers receive the parameters ordered by DisplayOrder.
        /// </summary>
        private void SortReportParameters(Report report, ReportDesignerViewModel model)
        {
            // A missing DisplayOrder counts as 0, so such parameters sort alongside those with
            // order 0. The comparison subtracts the two integer-cast orders, and a negative result
            // puts the left item first. Example: orders 3, null and 1 compare as 3, 0 and 1,
            // giving the sequence null, 1, 3.
            model.Parameters.Sort((l, r) => ((l.DisplayOrder.HasValue) ? (int)l.DisplayOrder.Value : 0) - ((r.DisplayOrder.HasValue) ? (int)r.DisplayOrder.Value : 0));
        }

        /// <summary>
        /// Common function for mapping both Create and Edit standard rows
        /// </summary>
        private void MapReportParameters(ReportDesignerEditModel editModel, Report report)
        {
            // Runs after ReportParams has been built from the edit model's Parameters. The
            // parameter map ignores ReportId, so this loop is what links each row to its report.
            // Each row receives report.Id, which came from the edit model's ReportId. For a report
            // not yet saved, that is whatever value the edit model carried.
            foreach (ReportParam param in report.ReportParams)
            {
                param.ReportId = report.Id;
            }
        }
    }
}

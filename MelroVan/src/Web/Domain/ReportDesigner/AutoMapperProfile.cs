/*
 * Converts between report database entities and the report designer's view and edit models. A
 * Report becomes a ReportDesignerViewModel, and an AfterMap step then sorts its parameters by
 * display order. In the other direction, an edit model becomes a Report with its ReportParam and
 * SubReport entities, and an AfterMap step copies the report's Id onto each parameter. SubReport
 * entities map to designer models and back. The reverse sub-report map changes ConnectionStringId
 * only when the model holds a non-negative value.
 */
using MelroVan.DAL.Models;
using MelroVan.Web.Extensions;
using MelroVan.Web.ViewModels.ReportDesigner;
using AutoMapper;
using Newtonsoft.Json;

namespace MelroVan.Web.Domain.ReportDesigner
{
    public class AutoMapperProfile : Profile
    {
        protected override void Configure()
        {
            // ConnectionStrings and ParentTreeNodeId are ignored, so mapping leaves them at their
            // defaults and any value must be set elsewhere. The AfterMap step runs after
            // Parameters has been filled.
            CreateMap<Report, ReportDesignerViewModel>()
                    .ForMember(d => d.ConnectionStrings, o => o.Ignore())                    
                    .ForMember(d => d.Description, o => o.MapFrom(s => s.Description))
                    .ForMember(d => d.RunImmediately, o => o.MapFrom(s => s.RunImmediately))
                    .ForMember(d => d.AllowScheduling, o => o.MapFrom(s => s.AllowScheduling))
                    .ForMember(d => d.RunInIframe, o => o.MapFrom(s => s.RunInIframe))
                    .ForMember(d => d.GeneratorId, o => o.MapFrom(s => s.GeneratorId))
                    .ForMember(d => d.Generator, o => o.MapFrom(s => s.Generator))
                    .ForMember(d => d.Parameters, o => o.MapFrom(s => s.ReportParams))
                    .ForMember(d => d.ParentTreeNodeId, o => o.Ignore())
                    .ForMember(d => d.ReportFileName, o => o.MapFrom(s => s.FileName))
                    .ForMember(d => d.ReportId, o => o.MapFrom(s => s.Id))
                    .ForMember(d => d.ReportTitle, o => o.MapFrom(s => s.Title))
                    .ForMember(d => d.SubReports, o => o.MapFrom(s => s.SubReports))
                    .AfterMap((report, model) => SortReportParameters(report, model));

            // Renamed pairs are mapped explicitly: Title to SubReportTitle, IframeUrl to IFrameUrl
            // and ImportPkfieldName to ImportPkFieldName.
            CreateMap<SubReport, SubReportDesignerModel>()
                    .ForMember(d => d.Id, o => o.MapFrom(s => s.Id))
                    .ForMember(d => d.ChartData, o => o.MapFrom(s => s.ChartData))
                    .ForMember(d => d.AllowDataImport, o => o.MapFrom(s => s.AllowDataImport))
                    .ForMember(d => d.AllowDataEdit, o => o.MapFrom(s => s.AllowDataEdit))
                    .ForMember(d => d.InlineEdit, o => o.MapFrom(s => s.InlineEdit))
                    .ForMember(d => d.AllowDataDelete, o => o.MapFrom(s => s.AllowDataDelete))
                    .ForMember(d => d.ConnectionStringId, o => o.MapFrom(s => s.ConnectionStringId))
                    .ForMember(d => d.IFrameUrl, o => o.MapFrom(s => s.IframeUrl))
                    .ForMember(d => d.OutputColumns, o => o.MapFrom(s => s.OutputColumns))
                    .ForMember(d => d.ReportId, o => o.MapFrom(s => s.ReportId))
                    .ForMember(d => d.SqlCommandType, o => o.MapFrom(s => s.SqlCommandType))
                    .ForMember(d => d.SqlQuery, o => o.MapFrom(s => s.SqlQuery))
                    .ForMember(d => d.SubReportTitle, o => o.MapFrom(s => s.Title))                    
                    .ForMember(d => d.ImportPkFieldName, o => o.MapFrom(s => s.ImportPkfieldName))
                    .ForMember(d => d.ImportTableName, o => o.MapFrom(s => s.ImportTableName))
                    .ForMember(d => d.DisplayOrder, o => o.MapFrom(s => s.DisplayOrder))
                    .ForMember(d => d.AllowSwitchView, o => o.MapFrom(s => s.AllowSwitchView))
                    .ForMember(d => d.DefaultView, o => o.MapFrom(s => s.DefaultView));

            CreateMap<SubReportDesignerModel, SubReport>()
                .ForMember(dest => dest.ReportId, opt => opt.MapFrom(src => src.ReportId))
                .ForMember(dest => dest.Title, opt => opt.MapFrom(src => src.SubReportTitle))
                .ForMember(dest => dest.ConnectionStringId, opt => opt.Condition(src => src.ConnectionStringId >= 0))
                .ForMember(dest => dest.SqlCommandType, opt => opt.MapFrom(src => src.SqlCommandType))
                .ForMember(dest => dest.SqlQuery, opt => opt.MapFrom(src => src.SqlQuery))
                .ForMember(dest => dest.ChartData, opt => opt.MapFrom(src => src.ChartData))
                .ForMember(dest => dest.IframeUrl, opt => opt.MapFrom(src => src.IFrameUrl))
                .ForMember(dest => dest.OutputColumns, opt => opt.MapFrom(src => src.OutputColumns))
  .ForMember(d => d.AllowDataImport, o => o.MapFrom(s => s.AllowDataImport))
                    .ForMember(d => d.AllowDataEdit, o => o.MapFrom(s => s.AllowDataEdit))
                    .ForMember(d => d.InlineEdit, o => o.MapFrom(s => s.InlineEdit))
                    .ForMember(d => d.AllowDataDelete, o => o.MapFrom(s => s.AllowDataDelete))
                    .ForMember(dest => dest.ImportPkfieldName, opt => opt.MapFrom(src => src.ImportPkFieldName))
                .ForMember(dest => dest.ImportTableName, opt => opt.MapFrom(src => src.ImportTableName))
                .ForMember(dest => dest.DisplayOrder, opt => opt.MapFrom(src => src.DisplayOrder))
                .ForMember(d => d.AllowSwitchView, o => o.MapFrom(s => s.AllowSwitchView))
                    .ForMember(d => d.DefaultView, o => o.MapFrom(s => s.DefaultView));
               ;

            // RootReportId and Creator are ignored, so mapping onto an existing entity keeps their
            // stored values. MapReportParameters runs as AfterMap, after ReportParams has already
            // been built from Parameters.
            CreateMap<ReportDesignerEditModel, Report>()
                .ForMember(d => d.Id, o => o.MapFrom(s => s.ReportId))
                .ForMember(d => d.RootReportId, o => o.Ignore())
                .ForMember(d => d.Creator, o=>o.Ignore())
                .ForMember(d => d.ReportParams, o => o.MapFrom(s => s.Parameters))
                .ForMember(d => d.SubReports, o => o.MapFrom(s => s.SubReports))
                .ForMember(d => d.RunImmediately, o => o.MapFrom(s => s.RunImmediately))
                .ForMember(d => d.RunInIframe, o => o.MapFrom(s => s.RunInIframe))
                .ForMember(d => d.AllowScheduling, o => o.MapFrom(s => s.AllowScheduling))
                .ForMember(d => d.Title, o => o.MapFrom(s => s.ReportTitle))
                .ForMember(d => d.FileName, o => o.MapFrom(s => s.ReportFileName))                
                .AfterMap((editModel, report) => MapReportParameters(editModel, report));

            // ReportId is ignored here because MapReportParameters sets it from the owning report.
            // Type is stored in its ToString form.
            CreateMap<ReportParameterEditModel, ReportParam>()
                .ForMember(d => d.Type, o => o.MapFrom(s => s.Type.ToString()))
                .ForMember(d => d.ReportId, o => o.Ignore())
                .ForMember(d => d.PossibleValues, o => o.ResolveUsing(s => JsonConvert.SerializeObject(s.PossibleValues)))
                .ForMember(d => d.DisplayName, o => o.MapFrom(s => s.DisplayName))
                .ForMember(d => d.DisplayOrder, o => o.MapFrom(s => s.DisplayOrder))
                .ForMember(d => d.IsOptional, o => o.MapFrom(s => s.IsOptional))
                .ForMember(d => d.Name, o => o.MapFrom(s => s.Name));
        }

        /// <summary>
        /// Orders parameters by ascending DisplayOrder, and a missing order counts as 0. For
        /// example, orders 3, null and 1 sort to null, 1, 3. model.Parameters must already be
        /// populated and non-null.
        /// </summary>
        private void SortReportParameters(Report report, ReportDesignerViewModel model)
        {
            model.Parameters.Sort((l, r) =>
            {
                // The value is cast to int before the subtraction, so any fractional part is
                // truncated. A negative result places l before r. List.Sort is not stable, so
                // parameters with equal orders may change relative position.
                return (l.DisplayOrder.HasValue ? (int)l.DisplayOrder.Value : 0) - (r.DisplayOrder.HasValue ? (int)r.DisplayOrder.Value : 0);
            });
        }

        /// <summary>
        /// Gives every parameter the owning report's Id, the foreign key that the parameter map
        /// leaves unset. report.ReportParams must be non-null, or the loop throws.
        /// </summary>
        private void MapReportParameters(ReportDesignerEditModel editModel, Report report)
        {
            foreach (var item in report.ReportParams)
            {
                // For example, with report.Id 7 every parameter ends with ReportId 7. If Id is
                // still 0 at this point, the parameters receive 0 as well.
                item.ReportId = report.Id;
            }
        }
    }
}

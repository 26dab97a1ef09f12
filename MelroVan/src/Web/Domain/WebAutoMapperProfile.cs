/*
 * Maps scheduled commands and report schedules between the data-layer models and the web view
 * models, in both directions. Each pair is declared twice so that a view model can be loaded for
 * display and then turned back into an entity on save.
 */
using AutoMapper;
using System.Linq;
using MelroVan.DAL.Models;
using MelroVan.Web.ViewModels;

namespace MelroVan.Web.Domain
{
    /// <summary>
    /// Defines the <see cref="WebAutoMapperProfile" />
    /// </summary>
    public class WebAutoMapperProfile : Profile
    {
        #region Protected methods

        /// <summary>
        /// The Configure
        /// </summary>
        protected override void Configure()
        {
            // Type pairs without an explicit map below are mapped on demand by member name, not
            // rejected.
            CreateMissingTypeMaps = true;
            // The entity's ReportScheduleId appears as ScheduleId on the view model. The reverse
            // map at 25 undoes this so the id round-trips.
            CreateMap<ScheduledCommand, ScheduledCommandViewModel>()
                .ForMember(dest => dest.ScheduleId, opt => opt.MapFrom(src => src.ReportScheduleId));

            CreateMap<ScheduledCommandViewModel, ScheduledCommand>()
                .ForMember(dest => dest.ReportScheduleId, opt => opt.MapFrom(src => src.ScheduleId));

            // Subscribers is flattened to user names only. Time, Days, TriggerType, DaysOfMonth
            // and IsEnabled are ignored, so this map never sets them.
            CreateMap<ReportSchedule, ReportScheduleViewModel>()
                .ForMember(dest => dest.ScheduleId, opt => opt.MapFrom(src => src.Id))
                .ForMember(dest => dest.Subscribers, opt => opt.MapFrom(src => src.EmailSubscribers.Select(s => s.UserName)))
                .ForMember(dest => dest.Time, opt => opt.Ignore())
                .ForMember(dest => dest.Days, opt => opt.Ignore())
                .ForMember(dest => dest.TriggerType, opt => opt.Ignore())
                .ForMember(dest => dest.DaysOfMonth, opt => opt.Ignore())
                .ForMember(dest => dest.IsEnabled, opt => opt.Ignore())
                .ForMember(dest => dest.SendIfEmpty, opt => opt.MapFrom(src => src.SendIfEmpty))
                .ForMember(dest => dest.IsRepeated, opt => opt.MapFrom(src => src.IsRepeated))
                .ForMember(dest => dest.RepeatInterval, opt => opt.MapFrom(src => src.RepeatInterval));

            // Each user name becomes a new EmailSubscriber tied to ScheduleId. For example,
            // ["a","b"] with ScheduleId 7 gives two subscribers with ReportScheduleId 7. Null
            // Subscribers yields null EmailSubscribers. SchedulerTaskId, Description and IsDeleted
            // are ignored, so this map never sets them.
            CreateMap<ReportScheduleViewModel, ReportSchedule>()
                .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.ScheduleId))
                .ForMember(dest => dest.EmailSubscribers, opt => opt.MapFrom(src => src.Subscribers != null
                    ? src.Subscribers.Select(s => new EmailSubscriber
                    {
                        ReportScheduleId = src.ScheduleId,
                        UserName = s
                    })
                    : null))
                .ForMember(dest => dest.SchedulerTaskId, opt => opt.Ignore())
                .ForMember(dest => dest.Description, opt => opt.Ignore())
                .ForMember(dest => dest.IsDeleted, opt => opt.Ignore())
                .ForMember(dest => dest.SendIfEmpty, opt => opt.MapFrom(src => src.SendIfEmpty))
                .ForMember(dest => dest.IsRepeated, opt => opt.MapFrom(src => src.IsRepeated))
                .ForMember(dest => dest.RepeatInterval, opt => opt.MapFrom(src => src.RepeatInterval));
        }
        #endregion
    }
}

/*
 * Converts between data-layer models and web view models for users, data sources, scheduled
 * commands and report schedules. Each pair maps in both directions: users through ReverseMap, the
 * rest through two explicit maps. Any rename or skipped member must therefore be kept in step on
 * both sides.
 */
using System.Linq;
using AutoMapper;
using MelroVan.DAL.Models;
using MelroVan.ViewModels;
using MelroVan.ViewModels.AdminViewModels;

namespace MelroVan.Domain
{
    public class WebAutoMapperProfile: Profile
    {
        /// <summary>
        /// All maps are declared in the constructor, so they take effect when this profile is added
        /// to a mapper configuration.
        /// </summary>
        public WebAutoMapperProfile()
        {
            // Each map matches property names, so only members that differ or must be skipped
            // are configured below.
            CreateMap<ApplicationUser, UserViewModel>().ReverseMap();

            //Datasource properties
            CreateMap<DatasourceViewModel, ConnectionString>()
                .ForMember(d => d.SubReports, o =>
                {
                    // SubReports is skipped, so mapping a view model onto an existing
                    // ConnectionString leaves that entity's sub-reports untouched.
                    o.Ignore();
                });

            CreateMap<ConnectionString, DatasourceViewModel>()
                .ForMember(d => d.ParsedValues, o =>
                {
                    // ParsedValues is not filled from the entity; the destination keeps whatever
                    // it already holds.
                    o.Ignore();
                });

            //Schedule properties
            CreateMap<ScheduledCommand, ScheduledCommandViewModel>()
                .ForMember(dest => dest.ScheduleId, opt =>
                {
                    // The entity's ReportScheduleId becomes ScheduleId on the view model, and the
                    // reverse map below turns it back.
                    opt.MapFrom(src => src.ReportScheduleId);
                });

            CreateMap<ScheduledCommandViewModel,ScheduledCommand>()
                .ForMember(dest => dest.ReportScheduleId, opt =>
                {
                    opt.MapFrom(src => src.ScheduleId);
                });

            CreateMap<ReportSchedule, ReportScheduleViewModel>()
                    .ForMember(dest => dest.ScheduleId, opt =>
                        {
                            // The schedule's own Id is exposed as ScheduleId; the reverse map
                            // writes it back to Id.
                            opt.MapFrom(src => src.Id);
                        }
                    )
                    .ForMember(dest => dest.Subscribers, opt =>
                        {
                            // Subscribers is flattened to user names only, e.g. two subscribers
                            // named "a" and "b" give the sequence "a", "b".
                            opt.MapFrom(src => src.EmailSubscribers.Select(s => s.UserName));
                        }
                    )
                    .ForMember(dest => dest.Time, opt =>
                        {
                            // Time, and the Days, TriggerType, DaysOfMonth and IsEnabled members
                            // below, are not read from the entity, so this map leaves them as the
                            // destination holds them.
                            opt.Ignore();
                        }
                    )
                    .ForMember(dest => dest.Days, opt =>
                        {
                            opt.Ignore();
                        }
                    )
                    .ForMember(dest => dest.TriggerType, opt =>
                        {
                            opt.Ignore();
                        }
                    )
                    .ForMember(dest => dest.Description, opt =>
                        {
                            opt.MapFrom(src => src.Description);
                        }
                    )
                    .ForMember(dest => dest.DaysOfMonth, opt =>
                        {
                            opt.Ignore();
                        }
                    )
                    .ForMember(dest => dest.IsEnabled, opt =>
                        {
                            opt.Ignore();
                        }
                    )
                    .ForMember(dest => dest.SendIfEmpty, opt =>
                        {
                            opt.MapFrom(src => src.SendIfEmpty);
                        }
                    )
                    .ForMember(dest => dest.IsRepeated, opt =>
                        {
                            opt.MapFrom(src => src.IsRepeated);
                        }
                    )
                    .ForMember(dest => dest.RepeatInterval, opt =>
                        {
                            opt.MapFrom(src => src.RepeatInterval);
                        }
                    );
            CreateMap<ReportScheduleViewModel, ReportSchedule>()
                    .ForMember(dest => dest.Id, opt =>
                    {
                        // ScheduleId goes back into Id, so the entity keeps the identity the view
                        // model carried.
                        opt.MapFrom(src => src.ScheduleId);

                    }
                    )
                    .ForMember(dest => dest.EmailSubscribers, opt =>
                    {
                        // Each user name becomes a new EmailSubscriber tied to the schedule, e.g.
                        // ScheduleId 7 with names "a" and "b" gives two subscribers with
                        // ReportScheduleId 7; a null list maps to null rather than an empty list.
                        opt.MapFrom(src => src.Subscribers != null ? src.Subscribers.Select(s => new EmailSubscriber { ReportScheduleId = src.ScheduleId, UserName = s }) : null);
                    }
                    )
                    .ForMember(dest => dest.SchedulerTaskId, opt =>
                    {
                        // SchedulerTaskId and IsDeleted are not taken from the view model, so
                        // mapping onto a loaded entity keeps their stored values.
                        opt.Ignore();
                    }
                    )
                    .ForMember(dest => dest.Description, opt =>
                        {
                            opt.MapFrom(src => src.Description);
                        }
                    )
                    .ForMember(dest => dest.IsDeleted, opt =>
                    {
                        opt.Ignore();
                    }
                    )
                    .ForMember(dest => dest.SendIfEmpty, opt =>
                        {
                            opt.MapFrom(src => src.SendIfEmpty);
                        }
                    )
                    .ForMember(dest => dest.IsRepeated, opt =>
                        {
                            opt.MapFrom(src => src.IsRepeated);
                        }
                    )
                    .ForMember(dest => dest.RepeatInterval, opt =>
                        {
                            opt.MapFrom(src => src.RepeatInterval);
                        }
                    );
        }

    }
}

using AutoMapper;
using MelroVan.DAL.Models;
using MelroVan.ViewModels.ReportAuthorization;

namespace MelroVan.Domain.ReportAuthorization
{
    /// <summary>
    /// A report's permissions as the permissions page shows them; the role and user lists come
    /// from the value resolvers beside this profile.
    /// </summary>
    public class AutoMapperProfile : Profile
    {
        public AutoMapperProfile()
        {
            CreateMap<Report, ReportAuthorizationViewModel>()
                .ForMember(d => d.ReportId, o => o.MapFrom(s => s.Id))
                .ForMember(d => d.ReportTitle, o => o.MapFrom(s => s.Title))
                .ForMember(d => d.RolePermissions, o => o.MapFrom<RolePermissionsValueResolver>())
                .ForMember(d => d.UserPermissions, o => o.MapFrom<UserPermissionsValueResolver>())
                .ForMember(d => d.ParentTreeNodeId, o => o.Ignore())
                .ForMember(d => d.ReportType, o => o.Ignore())
                .ForMember(d => d.CurrentUserAcl, o => o.Ignore())
                .ForMember(d => d.GrantablePermissions, o => o.Ignore());
        }
    }
}

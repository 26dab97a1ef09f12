/*
 * Defines the global permissions and the authorization contracts around a user. A user is both an
 * IPrincipal and an IIdentity and carries an email and roles. It can be checked synchronously
 * against a GlobalPermission or asynchronously against an IAuthorizationRequest. A request decides
 * for a given user through Authorize, whose result holds a flag and help text.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Security.Principal;
using System.ComponentModel;

namespace MelroVan.BL.Security
{
    /// <summary>
    /// Each member has an explicit number and a Description text that code using
    /// System.ComponentModel can read for display.
    /// </summary>
    public enum GlobalPermission
    {
        [Description("Do nothing")]
        None = 0,
        [Description("Perform system-level configuration tasks and access control")]
        AdministerSystem = 1,
        [Description("Create reports")]
        ReportCreate = 2,
        [Description("Delete reports")]
        ReportDelete = 3,
        [Description("View the implementation details of reports")]
        ReportView = 4,
        [Description("Run any report regardless of its access control list")]
        ReportRun = 5,
        [Description("Schedule custom commands")]
        ScheduleCustomCommands = 6,
        [Description("Create folder in reports tree")]
        CreateFolder = 7,
        [Description("Move folder in reports tree")]
        MoveFolder = 8,
        [Description("Manage data")]
        ManageData = 9,
    }

    public interface IAuthorizationRequest
    {
        Task<IAuthorizationResult> Authorize(IUser user);
    }

    public interface IAuthorizationResult
    {
        bool IsAuthorized { get; }
        string HelpText { get; }
    }

    public interface IUser : IPrincipal, IIdentity
    {
        string Email { get; }
        IEnumerable<string> Roles { get; }
        bool IsAdministrator { get; }
        bool IsAuthorizedFor(GlobalPermission globalPermission);
        Task<bool> IsAuthorizedFor(IAuthorizationRequest authorizationRequest);
        Task<bool> EnsureAuthorizedFor(IAuthorizationRequest authorizationRequest);
    }
}

/*
 * Runs the intercepted command first. For scheduled runs, it then writes the command's integer
 * return code onto the matching existing AuditLog row and counts failed attempts.
 */
using System.Linq;
using Newtonsoft.Json;
using MelroVan.BL.Helpers;
using MelroVan.DAL;
using MelroVan.DAL.Models;
using Unity.Interception.PolicyInjection.Pipeline;

namespace MelroVan.BL.Audit
{
    public class ExecuteCustomCommandsAuditBehaviour : BaseInterceptionBehavior
    {
        private readonly IUnitOfWork _uow;

        public ExecuteCustomCommandsAuditBehaviour(IUnitOfWork uow)
        {
            _uow = uow;
        }

        public override IMethodReturn Invoke(IMethodInvocation input, Unity.Interception.InterceptionBehaviors.GetNextInterceptionBehaviorDelegate getNext)
        {

            IMethodReturn ret;

            // The wrapped call runs before any audit work, so its return value is available here
            // and the command has already executed whatever the audit step does.
            ret = getNext()(input, getNext);

            var scheduleId = input.Arguments.ContainsParameter("scheduleId") ? (int)input.Arguments["scheduleId"] : 0;
            var preparedReport = GetInvocationArgument<dynamic>(input, "preparedReport", null);

            // Only runs with a positive scheduleId and a preparedReport argument are updated. A
            // missing scheduleId parameter counts as 0 and is skipped.
            if (scheduleId > 0 && preparedReport != null)
            {
                string tempFileName = preparedReport.TempFileName;
                var code = (int)ret.ReturnValue;
                // The row is matched by schedule id and temp file name, and if none exists nothing
                // is written. Any nonzero code adds one to RetryCount: code 1 on a row with
                // RetryCount 2 stores ExitCode 1 and RetryCount 3.
                var defaultAuditEvent = _uow.Repository.Get<AuditLog>(x => x.ReportScheduleId == scheduleId && x.FileName == tempFileName)
                    .FirstOrDefault();

                if (defaultAuditEvent != null)
                {
                    defaultAuditEvent.ExitCode = code;
                    if (code != 0) defaultAuditEvent.RetryCount += 1;
                    _uow.Repository.Update(defaultAuditEvent);
                    _uow.Commit();
                }
            }

            return ret;
        }
    }
}

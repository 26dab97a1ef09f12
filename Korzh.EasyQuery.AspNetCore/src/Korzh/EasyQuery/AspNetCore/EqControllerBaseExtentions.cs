/*
 * Adds an extension on any controller that wraps a data object in an EqOkResult, the JSON success
 * response.
 */
using Korzh.EasyQuery;
using Microsoft.AspNetCore.Mvc;

namespace Korzh.EasyQuery.AspNetCore
{
    public static class EqControllerBaseExtentions
	{
        public static EqOkResult EqOk(this ControllerBase controller, object data)
        {
            return new EqOkResult(data);
        }
    }
}

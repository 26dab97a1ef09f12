/*
 * Exception that manager methods throw for missing IDs, models or exporters.
 */
using System;

namespace Korzh.EasyQuery.Services
{
    public class EasyQueryManagerError : Exception
    {
        public EasyQueryManagerError(string message) : base(message)
        {

        }
    }

}

using System;

namespace Korzh.EasyQuery.Db
{
	/// <summary>
    /// Provides errors thought for access to external databases
    /// </summary>
    public class DbGateException: Exception
    {
        /// <summary>
        /// Holds only a message; no inner exception is kept.
        /// </summary>
        public DbGateException(string message): base(message)
        {
		}
	}
}

using System;

namespace Korzh.EasyQuery
{
	
    /// <summary>
    ///  Throws when wrong format found in Json file
    /// </summary>
    public class BadJsonFormatException : Exception
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="path">path of the document that is in bad format</param>
        public BadJsonFormatException(string path)
            : base("Wrong JSON format at path: " + path)        
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="message">System message of the exception</param>
        /// <param name="innerException">Inner exception</param>
        public BadJsonFormatException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="info">serialization info</param>
        /// <param name="context">streaming context</param>
        protected BadJsonFormatException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) 
            :  base(info, context)
        {
        }
    }
}

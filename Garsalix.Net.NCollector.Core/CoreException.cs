/*
 * Exception type for the collector core; its constructors only pass the message and inner
 * exception through to the base Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Garsalix.Net.NCollector.Core
{
    [Serializable]
    public class CoreException : Exception
    {
        public CoreException()
        {
        }

        public CoreException(string message)
            : base(message)
        {
        }

        public CoreException(string message, Exception innerException)
            : base(message, innerException)
        {

        }

        /// <summary>
        /// Rebuilds the exception from serialized data, which the Serializable attribute on the
        /// class requires.
        /// </summary>
        protected CoreException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {

        }
    }
}

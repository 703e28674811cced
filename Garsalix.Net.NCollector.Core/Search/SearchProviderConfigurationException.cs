using System;
using System.Runtime.Serialization;

namespace Garsalix.Net.NCollector.Core.Search
{
    /// <summary>
    /// Defines custom exceptions which happens during evaluation of search configuration.
    /// </summary>
    [Serializable]
    public class SearchProviderConfigurationException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the SearchProviderConfigurationException class.
        /// </summary>
        public SearchProviderConfigurationException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the SearchProviderConfigurationException class.
        /// </summary>
        /// <param name="message"></param>
        public SearchProviderConfigurationException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the SearchProviderConfigurationException class.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="innerException"></param>
        public SearchProviderConfigurationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the SearchProviderConfigurationException class.
        /// </summary>
        /// <param name="info">The info.</param>
        /// <param name="context">The context.</param>
        protected SearchProviderConfigurationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}

namespace Evmeto.Azure.DevOps.Library
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// The exception that is thrown when the DevOpsClient cannot perform an operation. The exception message contains the reason
    /// for the exception.
    /// </summary>
    [Serializable()]
    public class DevOpsClientException : Exception
    {
        #region Constructors

        /// <summary>
        /// Creates an instance of this class.
        /// </summary>
        public DevOpsClientException()
            : base()
        {
        }

        /// <summary>
        /// Creates an instance of this class.
        /// </summary>
        public DevOpsClientException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Creates an instance of this class.
        /// </summary>
        public DevOpsClientException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// The constructor is declared protected, because it is not necessary to create instances of this class apart from
        /// Deserialization.
        /// </summary>
        protected DevOpsClientException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion Constructors
    }
}

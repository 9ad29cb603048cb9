// Stand-in for MMI and the CIM server: the error that a refused or failed operation throws.
using System;

namespace Microsoft.Management.Infrastructure
{
    public class CimException : Exception
    {
        internal CimException(NativeErrorCode nativeErrorCode, string message)
            : base(message)
        {
            NativeErrorCode = nativeErrorCode;
        }

        public NativeErrorCode NativeErrorCode { get; }

        /// <summary>
        /// The server's error instance; the stand-in's server sends none.
        /// </summary>
        public CimInstance ErrorData { get; }

        public string MessageId { get; }

        public string ErrorSource { get; }

        public ushort ErrorType { get; }
    }
}

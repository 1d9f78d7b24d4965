/*
 * Defines an exception type derived from NotImplementedException, with the usual message,
 * inner-exception and serialization constructors and no members of its own.
 */
using System;
using System.Runtime.Serialization;

namespace Welrotec.SVM.Patch.Daemon
{
    [Serializable]
    internal class OfflineException : NotImplementedException
    {
        public OfflineException()
        {
        }

        public OfflineException(string message) : base(message)
        {
        }

        public OfflineException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected OfflineException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

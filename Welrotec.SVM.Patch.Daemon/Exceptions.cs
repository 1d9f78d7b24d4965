using System;

namespace Welrotec.SVM.Patch.Daemon
{
    /// <summary> The SVM server could not be reached or refused a request; the poll loop catches it </summary>
    public class SvmApiException : Exception
    {
        public SvmApiException(string message) : base(message) { }
        public SvmApiException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Derives from SvmApiException, so any handler for the base type also catches authentication
    /// failures.
    /// </summary>
    public class SvmApiAuthenticationException : SvmApiException
    {
        public SvmApiAuthenticationException(string message) : base(message) { }
    }

    /// <summary> A task failed; its result is reported to the SVM server as failed </summary>
    public class WorkException : Exception
    {
        public WorkException(string message) : base(message) { }
        public WorkException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// WSUS and Intune errors raised while a task runs are wrapped in this, keeping the original as
    /// the inner exception.
    /// </summary>
    public class WorkExecutionException : WorkException
    {
        public WorkExecutionException(string message) : base(message) { }
        public WorkExecutionException(string message, Exception inner) : base(message, inner) { }
    }

    public class FileCacheException : WorkException
    {
        public FileCacheException(string message) : base(message) { }
    }
}

namespace Welrotec.SVM.Patch.Daemon.SPS
{
    /// <summary>
    /// CreateSdpFile in PublishPackageWorkItem turns this into a WorkExecutionException, so the
    /// task is reported as failed.
    /// </summary>
    public class SpsException : Exception
    {
        public SpsException(string message) : base(message) { }
    }

    /// <summary>
    /// Derives from SpsException, so the same conversion covers it.
    /// </summary>
    public class SdpException : SpsException
    {
        public SdpException(string message) : base(message) { }
    }
}

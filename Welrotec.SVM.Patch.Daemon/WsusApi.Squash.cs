using System;

namespace Welrotec.SVM.Patch.Daemon
{
    internal partial class WsusApi
    {
        /// <summary> f(input), or default when f throws TEx </summary>
        static TOut Squash<TEx, TIn, TOut>(TIn input, Func<TIn, TOut> f) where TEx : Exception
        {
            // Only TEx is swallowed; any other exception still reaches the caller.
            try { return f(input); }
            catch (TEx) { return default(TOut); }
        }
    }
}

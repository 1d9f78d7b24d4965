/*
 * Sends progress and error text to a callback supplied by the caller. PostMessage invokes it
 * directly, so a null callback makes every post throw.
 */
namespace Welrotec.IntuneWinPublish
{
    public class MessageContext
    {
        public ReportMessageCallBack ReportMessage { get; }

        public MessageContext(ReportMessageCallBack reportMessage)
        {
            ReportMessage = reportMessage;
        }

        public void PostMessage(string message)
        {
            this.ReportMessage(message);
        }
    }
}

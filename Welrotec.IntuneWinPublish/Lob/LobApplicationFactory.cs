/*
 * Creates the app publisher; CreatePublisher always returns a new Win32ApplicationPublisher that
 * shares this factory's Graph client and message context.
 */
using Microsoft.Graph;
using Welrotec.IntuneWinPublish.Lob.Win32;

namespace Welrotec.IntuneWinPublish.Lob
{
    public class LobApplicationFactory
    {
        private readonly IGraphServiceClient _client;

        private readonly MessageContext _messageContext;

        public LobApplicationFactory(IGraphServiceClient client, MessageContext messageContext)
        {
            _client = client;

            _messageContext = messageContext;
        }

        public ILobApplicationPublisher CreatePublisher()
        {
            return new Win32ApplicationPublisher(_client, _messageContext);
        }
    }
}

/*
 * Declares asynchronous creation of an IntuneMobileApp that returns a Response.
 */
using System.Threading.Tasks;

namespace Welrotec.IntuneWinPublish.Lob
{
    public interface ILobApplicationPublisher
    {
        Task<Response> CreateAsync(IntuneMobileApp application);
    }
}

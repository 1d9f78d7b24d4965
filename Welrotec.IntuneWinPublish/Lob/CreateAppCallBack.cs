/*
 * Delegate that builds the app object used to update an app for a given content version id.
 */
using Microsoft.Graph;

namespace Welrotec.IntuneWinPublish.Lob
{
    public delegate MobileLobApp CreateAppCallBack(string contentVersionId);
}

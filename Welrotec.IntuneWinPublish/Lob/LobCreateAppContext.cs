/*
 * Carries the inputs for one publish: the extracted package, a callback that builds the
 * content-version update, and optional category and group assignments.
 */
using Welrotec.IntuneWinPublish.Lob.Win32.Extractor;
using System.Collections.Generic;

namespace Welrotec.IntuneWinPublish.Lob
{
    public class LobCreateAppContext
    {
        public byte[] AppContentManifest { get; set; }

        public IntuneWinPackage IntuneWinPackageInfo { get; set; }

        public CreateAppCallBack CreateAppFunc { get; set; }

        public string AppCategory { get; set; }

        /// <summary>
        /// The assignment step iterates this list directly, while an empty or null AppCategory just
        /// skips categorization.
        /// </summary>
        public List<string> GroupObjectIds { get; set; }
    }
}

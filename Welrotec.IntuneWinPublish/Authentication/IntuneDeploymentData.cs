using System.Collections.Generic;

namespace Welrotec.IntuneWinPublish.Authentication
{
    // The Intune connection and publish settings (the daemon's configuration, the UI's settings).
    public class IntuneDeploymentData
    {
        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public string TenantId { get; set; }

        public string AppCategory { get; set; }

        public int MaxDetectionRules { get; set; }

        /// <summary>
        /// Starts as an empty list rather than null, so ids can be added straight away.
        /// </summary>
        public List<string> IntuneObjectIds { get; set; } = new List<string>();
    }
}

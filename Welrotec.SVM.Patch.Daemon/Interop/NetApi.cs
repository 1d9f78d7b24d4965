using System;
using System.IO;
using System.Linq;
using System.Net;

namespace Welrotec.SVM.Patch.Daemon.Interop
{
    /// <summary> Maps a UNC path on a share of this machine to its local path </summary>
    internal static class NetApi
    {
        /// <summary> On Linux this machine's shares are Samba's: the [share] sections of smb.conf with their path </summary>
        const string SambaConfig = "/etc/samba/smb.conf";

        /// <summary> \\thismachine\share\rest → sharepath/rest; null for anything else </summary>
        public static string GetLocalPath(string path)
        {
            // Only UNC paths qualify; drive paths and URLs give null.
            if (path == null || !path.StartsWith(@"\\"))
                return null;
            // Both separators are accepted and empty parts dropped, so \\host\\share/dir\file
            // gives host, share, dir, file.
            var parts = path.Substring(2).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            // A bare \\host without a share gives null.
            if (parts.Length < 2 || !IsThisMachine(parts[0]))
                return null;
            var sharePath = SharePath(parts[1]);
            // Example: \\localhost\pkgs\a\b.msi with share path /srv/pkgs gives /srv/pkgs/a/b.msi.
            return sharePath == null ? null : Path.Combine(new[] { sharePath }.Concat(parts.Skip(2)).ToArray());
        }

        static bool IsThisMachine(string host) =>
            host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host == "127.0.0.1"
            || host.Split('.')[0].Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
            || host.Equals(Dns.GetHostName(), StringComparison.OrdinalIgnoreCase);

        static string SharePath(string share)
        {
            // Without a Samba config no share resolves, so every UNC path gives null.
            if (!File.Exists(SambaConfig))
                return null;
            string section = null;
            foreach (var line in File.ReadLines(SambaConfig).Select(l => l.Trim()))
            {
                // A [section] line sets the current share; the first "path =" line inside the
                // requested share wins.
                if (line.StartsWith("["))
                    section = line.Trim('[', ']');
                else if (share.Equals(section, StringComparison.OrdinalIgnoreCase) && line.StartsWith("path") && line.Contains("="))
                    return line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return null;
        }
    }
}

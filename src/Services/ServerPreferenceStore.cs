/*
 * Persists the last selected server id as plain text in a file under the local application data
 * folder. Loading and clearing swallow file errors and report no preference, and saving swallows
 * them as well, so file problems never reach the caller; only a non-positive id passed to save
 * throws.
 */
using System;
using System.Globalization;
using System.IO;

namespace Cyvitec.Windows.Services
{
    /// <summary>
    /// Stores only the last server selection. The value is not secret and is
    /// no more than an ordinary positive integer identifier.
    /// </summary>
    public sealed class ServerPreferenceStore
    {
        private readonly string _preferencePath;

        public ServerPreferenceStore()
        {
            string directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Cyvitec");
            // The directory is created once here so loading and saving need no existence checks.
            Directory.CreateDirectory(directory);
            _preferencePath = Path.Combine(directory, "selected-server.txt");
        }

        public int? LoadSelectedServerId()
        {
            try
            {
                if (!File.Exists(_preferencePath))
                {
                    return null;
                }

                int serverId;
                // NumberStyles.None accepts digits only, so signs, decimals and inner spaces fail;
                // with the trim and the positive check, "42" followed by a newline loads 42 while
                // "0", "-3" and "+3" give null.
                return int.TryParse(
                    File.ReadAllText(_preferencePath).Trim(),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out serverId) && serverId > 0
                    ? (int?)serverId
                    : null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        public void SaveSelectedServerId(int serverId)
        {
            // Rejects 0 and negatives so the file never holds a value that loading would discard.
            if (serverId <= 0)
            {
                throw new ArgumentOutOfRangeException("serverId");
            }
            try
            {
                File.WriteAllText(_preferencePath, serverId.ToString(CultureInfo.InvariantCulture));
            }
            catch (IOException)
            {
                // A missed preference write must not disconnect a working
                // session. The next manual selection can try again.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        public void Clear()
        {
            // Errors are swallowed, leaving any existing file in place.
            try
            {
                if (File.Exists(_preferencePath))
                {
                    File.Delete(_preferencePath);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}

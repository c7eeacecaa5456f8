using System;
using System.IO;
using Cyvitec.Windows.Models;

namespace Cyvitec.Windows.Services
{
    /// <summary>
    /// Describes this installation for the backend's device presence.
    /// </summary>
    public static class WindowsDeviceInfo
    {
        /// <summary>
        /// A negative ping means no measurement yet, so it is left out of the request.
        /// </summary>
        public static DevicePresenceRequest Create(int serverId, int channelId, int pingMs)
        {
            return new DevicePresenceRequest
            {
                ServerId = serverId,
                ChannelId = channelId,
                InstallationId = InstallationId(),
                DeviceName = Environment.MachineName,
                // DeviceMetadata.Platform tells Windows apart by this prefix.
                OperatingSystem = "Windows " + Environment.OSVersion.Version,
                AppVersion = typeof(WindowsDeviceInfo).Assembly.GetName().Version.ToString(),
                PingMs = pingMs < 0 ? (int?)null : pingMs
            };
        }

        /// <summary>
        /// A random id made on first use and kept beside the other stores. When the file cannot be
        /// written, the id of this run is still sent.
        /// </summary>
        private static string InstallationId()
        {
            string directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Cyvitec");
            string path = Path.Combine(directory, "installation-id.txt");
            try
            {
                Directory.CreateDirectory(directory);
                if (File.Exists(path))
                {
                    string saved = File.ReadAllText(path).Trim();
                    if (saved.Length > 0)
                    {
                        return saved;
                    }
                }
                string created = Guid.NewGuid().ToString("N");
                File.WriteAllText(path, created);
                return created;
            }
            catch (IOException)
            {
                return Guid.NewGuid().ToString("N");
            }
            catch (UnauthorizedAccessException)
            {
                return Guid.NewGuid().ToString("N");
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Cyvitec.Windows.Models;

namespace Cyvitec.Windows.Services
{
    /// <summary>
    /// The last joined channel, as id and key (ChannelKey, or Name when there is none).
    /// </summary>
    public sealed class LastChannel
    {
        public int Id { get; set; }
        public string Key { get; set; }
    }

    /// <summary>
    /// Remembers one channel per server and username, one tab-separated line each, so the next
    /// connection can join it again.
    /// </summary>
    public static class LastChannelStore
    {
        private static string FilePath
        {
            get
            {
                string directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Cyvitec");
                Directory.CreateDirectory(directory);
                return Path.Combine(directory, "last-channel.txt");
            }
        }

        /// <summary>
        /// Returns null when nothing is saved for this server and username, or the file cannot be
        /// read.
        /// </summary>
        public static LastChannel Load(int serverId, string username)
        {
            try
            {
                string prefix = Prefix(serverId, username);
                string line = ReadLines().FirstOrDefault(value => value.StartsWith(prefix, StringComparison.Ordinal));
                if (line == null)
                {
                    return null;
                }
                string[] parts = line.Substring(prefix.Length).Split(new[] { '\t' }, 2);
                int channelId;
                if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out channelId))
                {
                    return null;
                }
                return new LastChannel { Id = channelId, Key = parts[1] };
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

        public static void Save(int serverId, string username, ChannelModel channel)
        {
            try
            {
                string prefix = Prefix(serverId, username);
                List<string> lines = ReadLines().Where(value => !value.StartsWith(prefix, StringComparison.Ordinal)).ToList();
                lines.Add(prefix + channel.Id.ToString(CultureInfo.InvariantCulture) + "\t" + Clean(channel.ChannelKey ?? channel.Name));
                File.WriteAllLines(FilePath, lines);
            }
            catch (IOException)
            {
                // A missed write only loses the restore on the next connection.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        private static string[] ReadLines()
        {
            string path = FilePath;
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        private static string Prefix(int serverId, string username)
        {
            return serverId.ToString(CultureInfo.InvariantCulture) + "\t" + Clean(username) + "\t";
        }

        private static string Clean(string value)
        {
            return (value ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }
    }
}

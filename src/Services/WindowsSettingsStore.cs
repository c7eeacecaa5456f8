/*
 * Loads and saves WindowsSettings as JSON in the local application data folder, passing every
 * result through Normalize so levels stay in 0..100 and blank text fields get defaults. Load falls
 * back to defaults when the file is missing, unreadable or not valid JSON. Save writes a temporary
 * file first and then replaces the old one, and its errors reach the caller.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Cyvitec.Windows.Models;

namespace Cyvitec.Windows.Services
{
    public sealed class WindowsSettingsStore
    {
        private readonly string _settingsPath;

        public WindowsSettingsStore()
        {
            string directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Cyvitec");
            Directory.CreateDirectory(directory);
            _settingsPath = Path.Combine(directory, "windows-settings.json");
        }

        public WindowsSettings Load()
        {
            if (!File.Exists(_settingsPath))
            {
                return WindowsSettings.CreateDefault();
            }
            try
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(WindowsSettings));
                using (FileStream stream = File.OpenRead(_settingsPath))
                {
                    // A JSON null or a different root type becomes null here, and Normalize turns
                    // that into defaults.
                    return Normalize(serializer.ReadObject(stream) as WindowsSettings);
                }
            }
            catch (IOException)
            {
                return WindowsSettings.CreateDefault();
            }
            catch (UnauthorizedAccessException)
            {
                return WindowsSettings.CreateDefault();
            }
            catch (SerializationException)
            {
                return WindowsSettings.CreateDefault();
            }
        }

        public void Save(WindowsSettings settings)
        {
            // Normalizes the caller's own object, so their instance is clamped as well unless it
            // was null.
            settings = Normalize(settings);
            // The full JSON is written to the .tmp file before the real file is touched, so a
            // failed serialization leaves the previous settings in place.
            string temporaryPath = _settingsPath + ".tmp";
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(WindowsSettings));
            using (FileStream stream = File.Create(temporaryPath))
            {
                serializer.WriteObject(stream, settings);
            }
            // File.Move throws when the target exists, so the old file is deleted first.
            if (File.Exists(_settingsPath))
            {
                File.Delete(_settingsPath);
            }
            File.Move(temporaryPath, _settingsPath);
        }

        private static WindowsSettings Normalize(WindowsSettings settings)
        {
            if (settings == null)
            {
                return WindowsSettings.CreateDefault();
            }
            settings.InputVolume = Clamp(settings.InputVolume);
            settings.OutputVolume = Clamp(settings.OutputVolume);
            settings.TxOutputVolume = Clamp(settings.TxOutputVolume);
            if (string.IsNullOrWhiteSpace(settings.InputDeviceName))
            {
                // Blank device names get a default display text.
                settings.InputDeviceName = "Perangkat bawaan Windows";
            }
            if (string.IsNullOrWhiteSpace(settings.OutputDeviceName))
            {
                settings.OutputDeviceName = "Perangkat bawaan Windows";
            }
            // Only the exact, case-sensitive "Toggle" survives; anything else, including null or
            // "toggle", becomes "Hold".
            if (settings.PttMode != "Toggle")
            {
                settings.PttMode = "Hold";
            }
            if (string.IsNullOrWhiteSpace(settings.PttHotkey))
            {
                settings.PttHotkey = "Space";
            }
            return settings;
        }

        /// <summary>
        /// Same 0..100 clamp as AudioControlState, so loaded values match what the UI setters would
        /// store.
        /// </summary>
        private static int Clamp(int value)
        {
            return Math.Max(0, Math.Min(100, value));
        }
    }
}

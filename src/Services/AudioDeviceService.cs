using System.Collections.Generic;
using System.Linq;
using BearWare;
using Cyvitec.Windows.Models;

namespace Cyvitec.Windows.Services
{
    /// <summary>
    /// Lists the TeamTalk sound devices for the settings dialog. The first entry (-1) means the
    /// Windows default device; the other ids are the SDK device ids opened at connect.
    /// </summary>
    public static class AudioDeviceService
    {
        public static IList<AudioDeviceOption> GetInputDevices()
        {
            return GetDevices(true);
        }

        public static IList<AudioDeviceOption> GetOutputDevices()
        {
            return GetDevices(false);
        }

        private static IList<AudioDeviceOption> GetDevices(bool input)
        {
            var options = new List<AudioDeviceOption> { new AudioDeviceOption { Id = -1, Name = "Perangkat bawaan Windows" } };
            SoundDevice[] devices;
            if (TeamTalkBase.GetSoundDevices(out devices) && devices != null)
            {
                options.AddRange(devices.Where(device => (input ? device.nMaxInputChannels : device.nMaxOutputChannels) > 0)
                    .Select(device => new AudioDeviceOption { Id = device.nDeviceID, Name = device.szDeviceName }));
            }
            return options;
        }
    }
}

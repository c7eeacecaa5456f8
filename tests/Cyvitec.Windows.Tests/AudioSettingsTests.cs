/*
 * Checks three things. The Windows settings store corrects out-of-range or unknown values and
 * keeps defaults for keys the file lacks or cannot parse. Both device lists start with a
 * Windows-default entry whose id is -1. The output level switches to the TX level, or to zero when
 * muted, while transmitting.
 */
using System.IO;
using Cyvitec.Windows.Models;
using Cyvitec.Windows.Services;
using Xunit;

namespace Cyvitec.Windows.Tests {
    public class AudioSettingsTests {
        [Fact]
        public void SettingsAreNormalisedOnSaveAndLoad() {
            // TempAppData redirects the per-user data folder to a throwaway folder, so the
            // settings file written here is removed when the block ends.
            using (var data = new TempAppData()) {
                var settings = WindowsSettings.CreateDefault();
                settings.InputVolume = 170;
                settings.OutputVolume = -5;
                settings.PttMode = "toggle";
                settings.PttHotkey = " ";
                // Loading through a new store instance means the assertions below see what went
                // through the file, not the object that was saved.
                new WindowsSettingsStore().Save(settings);

                WindowsSettings loaded = new WindowsSettingsStore().Load();
                Assert.Equal(100, loaded.InputVolume);
                Assert.Equal(0, loaded.OutputVolume);
                // The lower-case "toggle" does not survive while "Toggle" further down does, so
                // the mode check is case-sensitive and an unmatched mode comes back as Hold. The
                // blank hotkey " " likewise comes back as Space.
                Assert.Equal("Hold", loaded.PttMode);
                Assert.Equal("Space", loaded.PttHotkey);

                // Keys missing from the file keep their defaults.
                File.WriteAllText(data.CyvitecFile("windows-settings.json"), "{\"ptt_mode\":\"Toggle\",\"input_volume\":40}");
                loaded = new WindowsSettingsStore().Load();
                Assert.Equal("Toggle", loaded.PttMode);
                Assert.Equal(50, loaded.TxOutputVolume);
                Assert.True(loaded.SelfTxSounds);
                Assert.Equal("Perangkat bawaan Windows", loaded.InputDeviceName);

                // The text "{ rusak" is not valid JSON, so Load gives back full defaults instead
                // of throwing. The input volume is 80 here, not the 40 from the previous file.
                File.WriteAllText(data.CyvitecFile("windows-settings.json"), "{ rusak");
                loaded = new WindowsSettingsStore().Load();
                Assert.Equal(80, loaded.InputVolume);
                Assert.Equal(-1, loaded.OutputDeviceId);
            }
        }

        [Fact]
        public void DeviceListsStartWithWindowsDefault() {
            var inputs = AudioDeviceService.GetInputDevices();
            var outputs = AudioDeviceService.GetOutputDevices();
            Assert.Equal(-1, inputs[0].Id);
            Assert.Equal("Perangkat bawaan Windows", outputs[0].Name);
            int input = 0, output = 0;
            // The test asks the SDK for its default devices and checks that the default input is
            // offered only as an input and the default output appears among the outputs.
            BearWare.TeamTalkBase.GetDefaultSoundDevices(ref input, ref output);
            Assert.Contains(inputs, device => device.Id == input);
            Assert.DoesNotContain(inputs, device => device.Id == output);
            Assert.Contains(outputs, device => device.Id == output);
        }

        [Fact]
        public void TransmittingUsesTxOutputLevelAndMute() {
            // Output 150 is capped to 100 when not transmitting. While transmitting, TxOutput 30
            // is used instead, and TxOutputMuted forces 0 only in that transmitting case.
            var audio = new AudioControlState { Output = 150, TxOutput = 30 };
            Assert.Equal(100, audio.EffectiveOutput(false));
            Assert.Equal(30, audio.EffectiveOutput(true));
            audio.TxOutputMuted = true;
            Assert.Equal(0, audio.EffectiveOutput(true));
            Assert.Equal(100, audio.EffectiveOutput(false));
        }
    }
}

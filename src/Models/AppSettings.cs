/*
 * Stores the user's audio device, volume, mute, sound cue and push-to-talk choices as a data
 * contract. CreateDefault supplies first-run values, and AudioDeviceOption is a device entry whose
 * display text is its name.
 */
using System.Runtime.Serialization;

namespace Cyvitec.Windows.Models;

[DataContract]
public sealed class WindowsSettings
{
    [DataMember(Name = "input_device_id")]
    public int InputDeviceId { get; set; }

    [DataMember(Name = "input_device_name")]
    public string InputDeviceName { get; set; }

    [DataMember(Name = "output_device_id")]
    public int OutputDeviceId { get; set; }

    [DataMember(Name = "output_device_name")]
    public string OutputDeviceName { get; set; }

    [DataMember(Name = "input_volume")]
    public int InputVolume { get; set; }

    [DataMember(Name = "output_volume")]
    public int OutputVolume { get; set; }

    [DataMember(Name = "tx_output_volume")]
    public int TxOutputVolume { get; set; } = 50;

    [DataMember(Name = "input_muted")]
    public bool InputMuted { get; set; }

    [DataMember(Name = "output_muted")]
    public bool OutputMuted { get; set; }

    [DataMember(Name = "tx_output_muted")]
    public bool TxOutputMuted { get; set; }

    [DataMember(Name = "self_tx_sounds")]
    public bool SelfTxSounds { get; set; } = true;

    [DataMember(Name = "remote_tx_release_sound")]
    public bool RemoteTxReleaseSound { get; set; } = true;

    /// <summary>
    /// Data contract deserialization runs no constructors or property initializers, so this hook
    /// restores the 50 and true defaults before members are read. Keys present in the stored data
    /// then overwrite them, and missing keys keep these values.
    /// </summary>
    [OnDeserializing]
    private void InitializeMissingValues(StreamingContext context)
    {
        TxOutputVolume = 50;
        SelfTxSounds = RemoteTxReleaseSound = true;
    }

    [DataMember(Name = "ptt_mode")]
    public string PttMode { get; set; }

    [DataMember(Name = "ptt_hotkey")]
    public string PttHotkey { get; set; }

    /// <summary>
    /// Device Ids of -1 pair with the Windows default device label. TxOutputVolume and the sound
    /// flags come from their initializers.
    /// </summary>
    public static WindowsSettings CreateDefault() => new()
    {
        InputDeviceId = -1,
        InputDeviceName = "Perangkat bawaan Windows",
        OutputDeviceId = -1,
        OutputDeviceName = "Perangkat bawaan Windows",
        InputVolume = 80,
        OutputVolume = 80,
        PttMode = "Hold",
        PttHotkey = "Space"
    };
}

public sealed class AudioDeviceOption
{
    public int Id { get; set; }
    public string Name { get; set; }

    public override string ToString() => Name;
}

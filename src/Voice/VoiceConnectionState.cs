namespace Cyvitec.Windows.Voice
{
    public enum VoiceConnectionState
    {
        Disconnected,
        Connecting,
        Connected
    }
}

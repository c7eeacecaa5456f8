using Cyvitec.Windows.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Cyvitec.Windows.Voice
{
    /// <summary>
    /// Lightweight fallback for tests or rendering-only mode; this class only models
    /// the observable state of a voice client.
    /// </summary>
    public sealed class MockVoiceClient : IVoiceClient
    {
        public MockVoiceClient()
        {
            Channels = new ObservableCollection<ChannelModel>();
            Users = new ObservableCollection<UserModel>();
            ConnectionState = VoiceConnectionState.Disconnected;
            // No handler can be attached yet inside the constructor, so this call never reaches a
            // subscriber.
            RaiseStateChanged();
        }

        public event EventHandler StateChanged;

        public VoiceConnectionState ConnectionState { get; private set; }
        public bool IsTransmitting { get; private set; }
        public int InputLevel { get { return 0; } }
        public int ActiveSpeakerLevel { get { return 0; } }
        public ChannelModel ActiveChannel { get; private set; }
        public UserModel ActiveSpeaker { get; private set; }
        public ObservableCollection<ChannelModel> Channels { get; private set; }
        public ObservableCollection<UserModel> Users { get; private set; }
        public int MyUserId { get { return 0; } }
        public int NativeChannelId { get { return 0; } }
        /// <summary>
        /// Every send returns false because nothing is delivered anywhere.
        /// </summary>
        public bool SendStageControl(int targetId, string username, string message) { return false; }

        public string LastError { get { return string.Empty; } }
        public bool CanTransmit { get { return false; } }
        public void ApplyChannelPolicy(bool txBlocked,bool rxBlocked,bool moveTalkingToTop,string[] presenceOrder=null){}
        public bool SendPrivateMessage(string username,string text){ return false; }
        public void SetPresence(bool busy){}
        public void UpdateSelfProfile(string displayName,string status){}
        public void SetUserAudio(UserModel user,bool muted,int volume){}
        public VoiceStatistics ReadStatistics(){ return new VoiceStatistics(); }
        public AudioMeterState AudioMeters { get; } = new AudioMeterState();

        public void Configure(ServerConnectConfig config)
        {
            // Configuration is intentionally ignored in this development fallback.
        }

        public void ApplyAudioSettings(WindowsSettings settings)
        {
            // No native audio engine exists in this fallback.
        }

        public void SetOutputVolume(int percent)
        {
            // No native playback pipeline exists in this fallback.
        }

        public void SetInputVolume(int percent)
        {
            // No native capture pipeline exists in this fallback.
        }

        public void ApplyChannelMetadata(IEnumerable<ChannelModel> channels)
        {
            // Channel metadata is ignored in this fallback.
        }

        public void ApplyUserMetadata(IEnumerable<UserModel> users)
        {
            // User metadata is ignored in this fallback.
        }

        public void Connect()
        {
            // Connect always succeeds immediately, with no Connecting state in between.
            ConnectionState = VoiceConnectionState.Connected;
            RaiseStateChanged();
        }

        /// <summary>
        /// The state switches to Disconnected first, so the StateChanged raised by StopTransmit
        /// announces it.
        /// </summary>
        public void Disconnect()
        {
            ConnectionState = VoiceConnectionState.Disconnected;
            StopTransmit();
        }

        public void JoinChannel(ChannelModel channel)
        {
            if (channel == null)
                throw new ArgumentNullException("channel");
            ActiveChannel = channel;
            RaiseStateChanged();
        }

        public void StartTransmit()
        {
            // Transmitting is refused unless connected, so after Disconnect it stays off until
            // Connect is called again.
            if (ConnectionState != VoiceConnectionState.Connected)
                return;
            IsTransmitting = true;
            RaiseStateChanged();
        }

        public void StopTransmit()
        {
            IsTransmitting = false;
            RaiseStateChanged();
        }

        /// <summary>
        /// Empty accessors discard subscriptions, so these events never fire and hold no handlers.
        /// </summary>
        public event EventHandler AudioLevelChanged { add { } remove { } }
        public event EventHandler MessageReceived { add { } remove { } }
        public event EventHandler<StageControlMessage> StageControlReceived { add { } remove { } }

        public void Dispose()
        {
            // No native resources are held by this class.
        }

        private void RaiseStateChanged()
        {
            // Copying the delegate first means a handler removed on another thread between the
            // null check and the call cannot cause a null reference.
            EventHandler handler = StateChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}

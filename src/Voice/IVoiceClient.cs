/*
 * Contract for a voice client. It exposes observable Channels and Users collections and read-only
 * state: connection, active channel and speaker, transmit flags and audio levels. Its methods
 * configure, connect, join a channel, transmit, send messages and set per-user audio. Changes are
 * announced through StateChanged, AudioLevelChanged, MessageReceived and StageControlReceived. In
 * MockVoiceClient, StartTransmit does nothing unless the client is connected, and the
 * bool-returning send methods return false.
 */
using Cyvitec.Windows.Models;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace Cyvitec.Windows.Voice
{
    public interface IVoiceClient : IDisposable
    {
        /// <summary>
        /// Raised whenever connection, channel, or user-list state changes.
        /// </summary>
        event EventHandler StateChanged;
        ObservableCollection<ChannelModel> Channels { get; }
        ObservableCollection<UserModel> Users { get; }

        int MyUserId { get; }
        int NativeChannelId { get; }
        VoiceConnectionState ConnectionState { get; }
        string LastError { get; }
        ChannelModel ActiveChannel { get; }
        UserModel ActiveSpeaker { get; }
        bool IsTransmitting { get; }
        bool CanTransmit { get; }
        int InputLevel { get; }
        int ActiveSpeakerLevel { get; }
        AudioMeterState AudioMeters { get; }

        void Configure(ServerConnectConfig config);
        void ApplyAudioSettings(WindowsSettings settings);
        void SetOutputVolume(int percent);
        void SetInputVolume(int percent);
        void ApplyChannelMetadata(IEnumerable<ChannelModel> channels);
        void ApplyUserMetadata(IEnumerable<UserModel> users);
        void Connect();
        void Disconnect();
        void JoinChannel(ChannelModel channel);
        void StartTransmit();
        void StopTransmit();
        /// <summary>
        /// presenceOrder defaults to null, so callers may pass only the three flags.
        /// </summary>
        void ApplyChannelPolicy(bool txBlocked, bool rxBlocked, bool moveTalkingToTop, string[] presenceOrder = null);
        bool SendPrivateMessage(string username, string text);
        bool SendStageControl(int targetId, string username, string message);
        void SetPresence(bool busy);
        void UpdateSelfProfile(string displayName, string status);
        void SetUserAudio(UserModel user, bool muted, int volume);
        VoiceStatistics ReadStatistics();

        event EventHandler AudioLevelChanged;
        event EventHandler<StageControlMessage> StageControlReceived;
        event EventHandler MessageReceived;
    }
}

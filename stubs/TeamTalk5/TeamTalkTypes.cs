// Stand-in for the TeamTalk 5 .NET SDK (BearWare), which no package registry serves: only the
// structs and enums, fields and values that the client code uses.
using System;

namespace BearWare
{
    public struct User
    {
        public int nUserID;
        public string szUsername;
        public string szNickname;
        public int nStatusMode;
        public string szStatusMsg;
        public UserType uUserType;
        public UserState uUserState;
        public int nChannelID;
        public int nVolumeVoice;
    }

    public struct Channel
    {
        public int nChannelID;
        public int nParentID;
        public string szName;
        public string szTopic;
    }

    public struct TextMessage
    {
        public TextMsgType nMsgType;
        public int nFromUserID;
        public string szFromUsername;
        public int nToUserID;
        public string szMessage;
        public bool bMore;
    }

    public struct ClientStatistics
    {
        public long nUdpBytesSent;
        public long nUdpBytesRecv;
        public int nUdpPingTimeMs;
        public int nTcpPingTimeMs;
    }

    /// <summary>
    /// The TeamTalk SDK's UserAccount carries account fields such as the username and password, but
    /// in this stub it has no fields at all.
    /// </summary>
    public struct UserAccount
    {
    }

    public struct ClientErrorMsg
    {
        public string szErrorMsg;
    }

    /// <summary>
    /// A queued client event; ProcessMsg raises it on the instance that queued it.
    /// </summary>
    public struct TTMessage
    {
        /// <summary>
        /// The SDK's TTMessage carries an event code, a source ID and event data, but this stub's
        /// TTMessage holds only this callback.
        /// </summary>
        internal Action raise;
    }

    public struct AudioBlock
    {
        public int nSamples;
        public int nChannels;
        public IntPtr lpRawAudio;
    }

    public struct AudioPreprocessor
    {
        public AudioPreprocessorType nPreprocessor;
    }

    public struct MediaFilePlayback
    {
        public uint uOffsetMSec;
        public bool bPaused;
        public AudioPreprocessor audioPreprocessor;
    }

    public struct SoundDevice
    {
        public int nDeviceID;
        public string szDeviceName;
        public int nMaxInputChannels;
        public int nMaxOutputChannels;
    }

    public enum StreamType
    {
        STREAMTYPE_VOICE = 1
    }

    public enum TextMsgType
    {
        MSGTYPE_USER = 1,
        MSGTYPE_CUSTOM = 4
    }

    [Flags]
    public enum UserState
    {
        USERSTATE_VOICE = 1,
        USERSTATE_MUTE_VOICE = 2
    }

    [Flags]
    public enum UserType
    {
        USERTYPE_DEFAULT = 1,
        USERTYPE_ADMIN = 2
    }

    public enum AudioPreprocessorType
    {
        NO_AUDIOPREPROCESSOR = 0
    }
}

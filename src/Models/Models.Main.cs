/*
 * Holds the client's shared models and pure helpers: a typed reader over loosely typed server JSON
 * maps, audio levels with change notification, loudness and meter math for 16-bit PCM, roster
 * animation choices, profile visibility checks, device records for the API, edge detection for
 * remote talkers, and the text envelope used for stage reactions and likes. Most helpers are
 * static and keep no state. AudioControlState, AudioMeterState and RemoteTxTransitions keep
 * per-instance state that callers feed in order, such as SetSource before ObservePcm, or one
 * Observe call per talker update.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Cyvitec.Windows.Models
{
    /// <summary>Small typed view over the server's generic JSON map.</summary>
    public sealed class ManagementData
    {
        /// <summary>
        /// Underlying map, never null after construction; the constructor keeps the passed
        /// dictionary itself, so views from Map and Rows wrap the nested dictionaries directly.
        /// </summary>
        public readonly Dictionary<string, object> Values;

        public ManagementData(Dictionary<string, object> values = null)
        {
            // A null argument yields an empty map, so every reader below can look up keys without
            // null checks; Map relies on this when the key is missing or holds no dictionary.
            Values = values ?? new Dictionary<string, object>();
        }

        public object Get(string key)
        {
            object value;
            // Missing keys and keys stored with a null value both come back as null; a null key
            // makes TryGetValue throw.
            return Values.TryGetValue(key, out value) ? value : null;
        }

        public string Text(string key, string fallback = "")
        {
            // Only a value that is already a string is returned; numbers or booleans are not
            // converted and give the fallback.
            return Get(key) as string ?? fallback;
        }

        public bool Flag(string key)
        {
            // True only for a boxed bool true; the string "true" or the number 1 read as false.
            return Get(key) is bool && (bool)Get(key);
        }

        public int Number(string key, int fallback = 0)
        {
            object value = Get(key);
            int result;
            // Accepts any value whose invariant text is a plain integer, so the int 7 and the
            // string "7" both give 7, while 3.5 becomes "3.5" and true becomes "True", both
            // failing the parse and returning the fallback.
            if (value == null || !int.TryParse(
                Convert.ToString(value, CultureInfo.InvariantCulture),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out result))
            {
                return fallback;
            }
            return result;
        }

        public ManagementData Map(string key)
        {
            // A missing key or a non-map value produces an empty view rather than null, so chained
            // calls such as Map(a).Text(b) never hit a null reference.
            return new ManagementData(Get(key) as Dictionary<string, object>);
        }

        /// <summary>
        /// Runs lazily as an iterator: the lookup happens only when the sequence is first
        /// enumerated.
        /// </summary>
        public IEnumerable<ManagementData> Rows(string key)
        {
            var array = Get(key) as System.Collections.IEnumerable;
            // Strings are enumerable as characters, so they are excluded explicitly; a missing key
            // or a non-list value yields an empty sequence.
            if (array == null || array is string)
            {
                yield break;
            }
            foreach (object item in array)
            {
                // Items that are not JSON objects, such as numbers or nested arrays, are skipped,
                // so the row count can be less than the list length.
                var map = item as Dictionary<string, object>;
                if (map != null)
                {
                    yield return new ManagementData(map);
                }
            }
        }
    }

    /// <summary>
    /// Audio levels and mute switches for the settings UI, raising PropertyChanged per property so
    /// bindings refresh; values round-trip with WindowsSettings through Load and CopyTo.
    /// </summary>
    public sealed class AudioControlState : INotifyPropertyChanged
    {
        /// <summary>
        /// Defaults used until Load is called: 80 for input and normal output, 50 for the output
        /// level while transmitting.
        /// </summary>
        private int _input = 80;
        private int _output = 80;
        private int _txOutput = 50;
        private bool _inputMuted;
        private bool _outputMuted;
        private bool _txOutputMuted;

        /// <summary>
        /// Every level setter clamps into 0..100 before storing, so 150 is stored as 100 and -5 as
        /// 0, and a notification fires only if the clamped value differs.
        /// </summary>
        public int Input { get { return _input; } set { Set(ref _input, Clamp(value)); } }
        public int Output { get { return _output; } set { Set(ref _output, Clamp(value)); } }
        public int TxOutput { get { return _txOutput; } set { Set(ref _txOutput, Clamp(value)); } }
        public bool InputMuted { get { return _inputMuted; } set { Set(ref _inputMuted, value); } }
        public bool OutputMuted { get { return _outputMuted; } set { Set(ref _outputMuted, value); } }
        public bool TxOutputMuted { get { return _txOutputMuted; } set { Set(ref _txOutputMuted, value); } }

        /// <summary>
        /// Muting forces 0 without touching the stored level, so unmuting restores it; this
        /// computed value raises no change event of its own, so a view showing it must re-read it
        /// when Input or InputMuted changes.
        /// </summary>
        public int EffectiveInput { get { return InputMuted ? 0 : Input; } }
        public int EffectiveOutput(bool transmitting)
        {
            // Picks the transmit pair while transmitting and the normal pair otherwise; with
            // TxOutput 50, Output 80 and OutputMuted true it gives 50 when transmitting and 0 when
            // not.
            return transmitting ? (TxOutputMuted ? 0 : TxOutput) : (OutputMuted ? 0 : Output);
        }

        /// <summary>
        /// Goes through the setters, so loaded values are clamped and each changed property raises
        /// its own event.
        /// </summary>
        public void Load(WindowsSettings settings)
        {
            Input = settings.InputVolume;
            Output = settings.OutputVolume;
            TxOutput = settings.TxOutputVolume;
            InputMuted = settings.InputMuted;
            OutputMuted = settings.OutputMuted;
            TxOutputMuted = settings.TxOutputMuted;
        }

        /// <summary>
        /// Writes the current values into an existing settings object; persisting it is left to the
        /// caller.
        /// </summary>
        public void CopyTo(WindowsSettings settings)
        {
            settings.InputVolume = Input;
            settings.OutputVolume = Output;
            settings.TxOutputVolume = TxOutput;
            settings.InputMuted = InputMuted;
            settings.OutputMuted = OutputMuted;
            settings.TxOutputMuted = TxOutputMuted;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The compiler fills name with the calling property's name, so each setter reports itself
        /// without a string literal.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // Returning early on equal values keeps repeated assignments from raising events;
            // Equals compares the boxed int or bool values.
            if (Equals(field, value))
            {
                return;
            }
            field = value;
            // Copied to a local so a handler removed on another thread between the check and the
            // call cannot cause a null invocation.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        private static int Clamp(int value)
        {
            return Math.Max(0, Math.Min(100, value));
        }
    }
    /// <summary>
    /// Turns PCM buffers into a 0..1 loudness for talking indicators and eases that value between
    /// frames.
    /// </summary>
    public static class VoiceAmplitude
    {
        /// <summary>Maps PCM loudness to 0..1 from RMS decibels, with a floor taken from the peak.</summary>
        public static double Measure(short[] samples, int count)
        {
            // Invalid buffers or counts give 0 instead of throwing; only the first count samples
            // are measured.
            if (samples == null || count <= 0 || count > samples.Length)
            {
                return 0;
            }
            double energy = 0;
            double peak = 0;
            for (int i = 0; i < count; i++)
            {
                double sample = samples[i];
                energy += sample * sample;
                peak = Math.Max(peak, Math.Abs(sample));
            }
            // RMS is scaled by 32768, the magnitude of the most negative 16-bit sample, so
            // full-scale sound is near 1.0.
            double rms = Math.Sqrt(energy / count) / 32768.0;
            // Clamping rms to 0.00001 keeps Log10 away from zero for silence, giving a floor of
            // -100 dB.
            double decibels = 20.0 * Math.Log10(Math.Max(rms, 0.00001));
            // Maps -55 dB to 0 and -5 dB to 1; an rms of 0.01 is -40 dB and gives 0.3.
            double normalized = (decibels + 55.0) / 50.0;
            // The peak term lifts short loud transients that RMS averages away: a peak of 8192
            // gives sqrt(0.25) * 0.78 = 0.39, which beats the 0.3 above; the outer clamp keeps the
            // result in 0..1.
            return Math.Max(0, Math.Min(1, Math.Max(normalized, Math.Sqrt(peak / 32768.0) * 0.78)));
        }

        public static double Smooth(double current, double measured)
        {
            // Rises fast and falls slowly: from 0.2 toward 0.7 one call moves to 0.56, while from
            // 0.7 toward 0.2 it only drops to 0.58.
            return current + (measured - current) * (measured > current ? 0.72 : 0.24);
        }
    }

    /// <summary>Platform-independent action choice between join, movement, and a new speaker.</summary>
    public sealed class UserMotionPlan
    {
        /// <summary>
        /// Animation chosen for one roster row; plans are built only by Create, which returns null
        /// when the row should not animate.
        /// </summary>
        public bool NewArrival { get; private set; }
        public bool Overshoot { get; private set; }
        public int Milliseconds { get; private set; }
        public double Opacity { get; private set; } = 1.0;
        public double Scale { get; private set; } = 1.0;
        /// <summary>Signed distance measured in roster rows, not pixels.</summary>
        public int TravelRows { get; private set; }

        /// <summary>
        /// Key combining the numeric id with the trimmed, upper-cased username, so a reused id with
        /// a different name is a different identity while changes of case or surrounding spaces are
        /// not; a null username counts as empty.
        /// </summary>
        public static string Identity(UserModel user) { return user.Id + ":" + (user.Username ?? "").Trim().ToUpperInvariant(); }

        /// <summary>
        /// Finds the identity that climbed the most rows; before maps identity to old index and
        /// after is the new order. A climb must exceed one row, identities absent from before are
        /// ignored, and ties keep the earliest entry in after. Example: before {A:3, B:0}, after
        /// [A, B] gives A with a climb of 3; a one-row swap gives null.
        /// </summary>
        public static string Promoted(IList<string> after, IDictionary<string, int> before)
        {
            string result = null;
            int best = 1;
            for (int index = 0; index < after.Count; index++)
            {
                int previous;
                if (before.TryGetValue(after[index], out previous) && previous - index > best)
                {
                    best = previous - index;
                    result = after[index];
                }
            }
            return result;
        }

        public static UserMotionPlan Create(string identity, int? before, int after, bool talking, string promoted)
        {
            // When a promoted identity exists, every other row gets no plan, so only the promoted
            // one moves.
            if (promoted != null && promoted != identity)
            {
                return null;
            }
            // No previous index means the user just joined: fade in from 0.35 opacity over 300 ms.
            if (!before.HasValue)
            {
                return new UserMotionPlan { NewArrival = true, Milliseconds = 300, Opacity = 0.35 };
            }
            // Positive delta means the row moved up toward index 0; moving from 5 to 2 gives 3.
            int delta = before.Value - after;
            if (delta == 0)
            {
                return null;
            }
            bool multiple = Math.Abs(delta) > 1;
            // A talker moving up gets an overshoot with travel capped at 3 rows, so deltas of 3
            // and 6 both travel 3; jumps of more than one row fade more and last longer.
            if (delta > 0 && talking)
            {
                return new UserMotionPlan
                {
                    Overshoot = true,
                    TravelRows = Math.Min(delta, 3),
                    Scale = 0.96,
                    Opacity = multiple ? 0.58 : 0.82,
                    Milliseconds = multiple ? 380 : 320
                };
            }
            // All other moves, including talkers moving down, travel a single row in the direction
            // of delta whatever the distance, fading to 0.45 only for multi-row jumps.
            return new UserMotionPlan
            {
                TravelRows = Math.Sign(delta),
                Opacity = multiple ? 0.45 : 1.0,
                Milliseconds = multiple ? 220 : 260
            };
        }
    }

    public static class ProfileAccess
    {
        /// <summary>
        /// Guests and sessions without a user are never admin; the role comparison ignores case, so
        /// "Admin" counts.
        /// </summary>
        public static bool IsAdmin(AuthSession session)
        {
            return session != null && !session.IsGuest && session.User != null && string.Equals(session.User.Role, "admin", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsOwn(AuthSession session, UserModel user, int nativeId)
        {
            if (user == null)
            {
                return false;
            }
            // Ownership holds when nativeId is positive and equals the user's id, or, for a
            // signed-in non-guest, when usernames match ignoring case; a blank target username
            // never matches by name, and a nativeId of 0 or less disables the id check.
            return (nativeId > 0 && user.Id == nativeId) ||
                (session != null && !session.IsGuest && session.User != null && !string.IsNullOrWhiteSpace(user.Username) &&
                    string.Equals(session.User.Username, user.Username, StringComparison.OrdinalIgnoreCase));
        }

        public static bool CanSeeIdentity(AuthSession session, UserModel user, int nativeId)
        {
            // Admins see every identity; other viewers see only their own.
            return IsAdmin(session) || IsOwn(session, user, nativeId);
        }
    }

    /// <summary>
    /// Response body for a device lookup: the common API result plus the device record.
    /// </summary>
    [DataContract]
    public sealed class DeviceResult : ApiResult
    {
        [DataMember(Name = "device")] public DeviceMetadata Device { get; set; }
    }

    [DataContract]
    public sealed class DeviceMetadata
    {
        [DataMember(Name = "last_ip")] public string LastIp { get; set; }
        [DataMember(Name = "device_name")] public string DeviceName { get; set; }
        /// <summary>
        /// The operating system text is read from the android_version field whatever the platform.
        /// </summary>
        [DataMember(Name = "android_version")] public string OperatingSystem { get; set; }
        [DataMember(Name = "app_version")] public string AppVersion { get; set; }
        [DataMember(Name = "apk_version_name")] public string VersionName { get; set; }
        [DataMember(Name = "apk_version_code")] public int? VersionCode { get; set; }
        /// <summary>
        /// Kept as raw text; no date parsing happens here.
        /// </summary>
        [DataMember(Name = "updated_at")] public string UpdatedAt { get; set; }

        public string Platform
        {
            get
            {
                // Classifies by case-insensitive prefix of the OS text; a null, empty or other
                // value shows an em dash placeholder.
                return (OperatingSystem ?? "").StartsWith("Windows", StringComparison.OrdinalIgnoreCase) ? "Windows"
                    : (OperatingSystem ?? "").StartsWith("Android", StringComparison.OrdinalIgnoreCase) ? "Android" : "—";
            }
        }

        public string VersionLabel
        {
            get
            {
                // AppVersion wins when present. Otherwise VersionName is used, with the code in
                // parentheses only when positive: "1.4" with code 12 gives "1.4 (12)", and a null
                // code drops the suffix because the lifted comparison is false.
                if (string.IsNullOrWhiteSpace(AppVersion))
                {
                    return string.IsNullOrWhiteSpace(VersionName) ? "—" : VersionName +
                        (VersionCode > 0 ? " (" + VersionCode + ")" : "");
                }
                return AppVersion;
            }
        }
    }

    /// <summary>
    /// Presence report for this installation, using the same field names as DeviceMetadata,
    /// including android_version for the OS text.
    /// </summary>
    [DataContract]
    public sealed class DevicePresenceRequest
    {
        [DataMember(Name = "server_id")] public int ServerId { get; set; }
        [DataMember(Name = "channel_id")] public int ChannelId { get; set; }
        [DataMember(Name = "installation_id")] public string InstallationId { get; set; }
        [DataMember(Name = "device_name")] public string DeviceName { get; set; }
        [DataMember(Name = "android_version")] public string OperatingSystem { get; set; }
        [DataMember(Name = "app_version")] public string AppVersion { get; set; }
        [DataMember(Name = "apk_version_name")] public string VersionName { get; set; }
        /// <summary>
        /// Non-nullable here, so 0 is sent when unset, unlike the nullable code in DeviceMetadata.
        /// </summary>
        [DataMember(Name = "apk_version_code")] public int VersionCode { get; set; }
        /// <summary>
        /// EmitDefaultValue false leaves ping_ms out of the JSON while it is null.
        /// </summary>
        [DataMember(Name = "ping_ms", EmitDefaultValue = false)] public int? PingMs { get; set; }
    }

    /// <summary>
    /// Peak meter for one selected audio source: callers pick the source with SetSource, feed
    /// buffers through ObservePcm, and call Advance on a timer so peaks drop and clip lights expire
    /// when no audio arrives.
    /// </summary>
    public sealed class AudioMeterState
    {
        public AudioMeterSource Source { get; private set; }
        public int SourceUserId { get; private set; }
        public double LeftPeak { get; private set; }
        public double RightPeak { get; private set; }
        public bool LeftClipped { get; private set; }
        public bool RightClipped { get; private set; }
        public bool IndependentOutput { get; set; }
        /// <summary>
        /// Time of the last accepted buffer and the instants until which each clip indicator stays
        /// lit; MinValue means none.
        /// </summary>
        private DateTime _lastSampleAt;
        private DateTime _leftClipUntil;
        private DateTime _rightClipUntil;

        public void SetSource(AudioMeterSource source, int userId)
        {
            // None and non-positive user ids collapse to the same (None, 0) pair, so disabling
            // twice changes nothing.
            if (source == AudioMeterSource.None || userId <= 0)
            {
                source = AudioMeterSource.None;
                userId = 0;
            }
            // Reselecting the current source keeps the readings; any real change wipes peaks, clip
            // flags and timers so values from the previous source are not shown.
            if (Source == source && SourceUserId == userId)
            {
                return;
            }
            Source = source;
            SourceUserId = userId;
            LeftPeak = RightPeak = 0;
            LeftClipped = RightClipped = false;
            _lastSampleAt = _leftClipUntil = _rightClipUntil = DateTime.MinValue;
        }

        public void ObservePcm(short[] samples, int count, int channels, DateTime now)
        {
            // Ignored while no source is selected or when the buffer is unusable; more than two
            // channels and counts not divisible by the channel count are rejected, which keeps i +
            // 1 in range for stereo.
            if (Source == AudioMeterSource.None || samples == null || count <= 0 || count > samples.Length ||
                channels <= 0 || channels > 2 || count % channels != 0)
            {
                return;
            }
            int left = 0, right = 0;
            for (int i = 0; i < count; i += channels)
            {
                // Samples are interleaved, left first. Casting to int before Math.Abs matters
                // because Math.Abs(short.MinValue) throws; -32768 becomes 32768, a peak of 1.0.
                left = Math.Max(left, Math.Abs((int)samples[i]));
                if (channels == 2) right = Math.Max(right, Math.Abs((int)samples[i + 1]));
            }
            LeftPeak = left / 32768.0;
            // Mono mirrors the single channel onto both sides.
            RightPeak = channels == 1 ? LeftPeak : right / 32768.0;
            _lastSampleAt = now;
            // 0.999 of 32768 means any sample magnitude of 32736 or more; the clip light then
            // holds for 1.2 seconds past this buffer.
            if (LeftPeak >= 0.999) _leftClipUntil = now.AddSeconds(1.2);
            if (RightPeak >= 0.999) _rightClipUntil = now.AddSeconds(1.2);
            // Advance refreshes the clip flags at once; peaks survive it because _lastSampleAt was
            // just set to now.
            Advance(now);
        }

        public void Advance(DateTime now)
        {
            // Peaks fall to zero once no buffer has arrived for more than 180 ms; right after
            // SetSource the MinValue timestamp makes this true immediately.
            if (now - _lastSampleAt > TimeSpan.FromMilliseconds(180))
            {
                LeftPeak = RightPeak = 0;
            }
            // Each clip flag stays true until its hold instant passes, independently of the peak
            // reset above.
            LeftClipped = now < _leftClipUntil;
            RightClipped = now < _rightClipUntil;
        }

        /// <summary>
        /// Peak of the first count samples in 0..1, channels not separated, with the same int cast
        /// so -32768 gives 1.0; bad arguments give 0.
        /// </summary>
        public static double PcmPeak(short[] samples, int count)
        {
            if (samples == null || count <= 0 || count > samples.Length)
            {
                return 0;
            }
            int peak = 0;
            for (int index = 0; index < count; index++)
            {
                peak = Math.Max(peak, Math.Abs((int)samples[index]));
            }
            return peak / 32768.0;
        }

        public static double Decibels(double peak)
        {
            // Clamps to 0.000001..1 first, so the result ranges from -120 dB to 0 dB; 0.5 gives
            // about -6 dB.
            return 20.0 * Math.Log10(Math.Max(0.000001, Math.Min(1.0, peak)));
        }
    }

    /// <summary>Tracks remote talking states so exactly one realtime TX stop event fires per talker.</summary>
    public sealed class RemoteTxTransitions
    {
        /// <summary>
        /// Per occupant id: the username last seen and whether that occupant was talking.
        /// </summary>
        private readonly Dictionary<int, Tuple<string, bool>> _states = new Dictionary<int, Tuple<string, bool>>();

        /// <summary>
        /// Returns true exactly once when the same identified occupant transitions
        /// from TX to not transmitting.
        /// </summary>
        public bool Observe(int id, string username, bool talking)
        {
            Tuple<string, bool> previous;
            // True only on a talking-to-silent edge under the same name, ignoring case; a first
            // sighting, repeated silence, or a new name under a reused id gives false. Example:
            // (7, "x", true) then (7, "X", false) gives true; a further (7, "x", false) gives
            // false.
            bool stopped = _states.TryGetValue(id, out previous) && previous.Item2 && !talking &&
                string.Equals(previous.Item1, username, StringComparison.OrdinalIgnoreCase);
            // State is recorded on every call, which is what limits the stop report to once per
            // edge.
            _states[id] = Tuple.Create(username, talking);
            return stopped;
        }

        public void Forget(int id)
        {
            // Dropping an occupant means a later stop under this id cannot fire without a new
            // talking observation first.
            _states.Remove(id);
        }

        public void Clear()
        {
            _states.Clear();
        }
    }

    /// <summary>
    /// Wraps a receipt in a text marker so reactions and likes can travel as chat messages: prefix,
    /// receipt, then "]]".
    /// </summary>
    public static class StageProtocol
    {
        public const string ReactionPrefix = "[[CYVITEC_STAGE_V2:";
        public const string LikePrefix = "[[CYVITEC_LIKE_V1:";

        public static bool ValidReceipt(string value)
        {
            // A receipt is exactly 64 lowercase hex characters; uppercase hex is rejected.
            if (value == null || value.Length != 64)
            {
                return false;
            }
            foreach (char c in value)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                {
                    return false;
                }
            }
            return true;
        }

        public static string Decode(string message, out bool like)
        {
            // like is set from the like prefix alone, so it can be true while the method returns
            // null for an invalid receipt.
            like = message != null && message.StartsWith(LikePrefix, StringComparison.Ordinal);
            string prefix = like ? LikePrefix : ReactionPrefix;
            if (message == null || !message.StartsWith(prefix, StringComparison.Ordinal) || !message.EndsWith("]]", StringComparison.Ordinal))
            {
                return null;
            }
            // Strips the prefix and the closing brackets; extra text inside the marker changes the
            // receipt length and fails validation.
            string receipt = message.Substring(prefix.Length, message.Length - prefix.Length - 2);
            return ValidReceipt(receipt) ? receipt : null;
        }

        public static string Encode(string receipt, bool like)
        {
            if (!ValidReceipt(receipt))
            {
                // Malformed receipts are refused here, so every encoded message decodes back to
                // the same receipt and like flag.
                throw new ArgumentException("Receipt tidak valid.");
            }
            return (like ? LikePrefix : ReactionPrefix) + receipt + "]]";
        }

        public static bool IsVip(int action)
        {
            // Actions 11 to 20 and 31 to 40 count as VIP.
            return (action >= 11 && action <= 20) || (action >= 31 && action <= 40);
        }

        public static bool DeliveredToLocalUser(int destination, int localUser)
        {
            // Destination 0 reaches any local user; otherwise only the matching id does. A local
            // id of 0 or less never receives.
            return localUser > 0 && (destination == 0 || destination == localUser);
        }

        public static bool ValidAction(int action)
        {
            // Valid action codes are 1 to 40 inclusive.
            return action >= 1 && action <= 40;
        }
    }

    /// <summary>
    /// Event payload for a decoded stage message: sender, channel, names, the receipt and whether
    /// it was a like.
    /// </summary>
    public sealed class StageControlMessage : EventArgs
    {
        public int SenderId { get; set; }
        public int ChannelId { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string Receipt { get; set; }
        public bool IsLike { get; set; }
    }
}

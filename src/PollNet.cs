/*
 * Relays the host's poll HUD state to other players over a Netcode named message, so clients can
 * show a poll they did not start. Update is called repeatedly with the current NetworkManager. On
 * a server or host it broadcasts through SendHostState and returns Hidden; on a client it keeps
 * OnMessage registered and returns the last received state. OnMessage only validates a message and
 * parks it in the pending fields; the next Update applies it, records its arrival time and may
 * play a sound. Open polls vanish when updates stop, and results expire after a fixed time.
 */
using System;
using System.Text;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace TelroNex
{
    internal sealed class PollNet
    {
        private const string MessageName = "TelroNex.Poll";
        private const int ProtocolVersion = 1;
        /// <summary>
        /// Byte limit for each encoded string in both directions. The largest payload is 11 ints,
        /// one float and four strings at 4 plus 128 bytes each, 576 bytes, well within the
        /// 2048-byte writer.
        /// </summary>
        private const int MaxStringBytes = 128;
        /// <summary>
        /// The host resends an open poll at most every 0.5 s, unless the phase changes.
        /// </summary>
        private const float OpenUpdateInterval = 0.5f;
        /// <summary>
        /// A client drops an open poll after 3 s without a fresh message, for example when the last
        /// arrival was at 10.0 and the time is now 13.1.
        /// </summary>
        private const float OpenTimeout = 3f;
        private const float ResultDisplaySeconds = 8f;
        /// <summary>
        /// No byte-order mark is written, and invalid bytes decode to replacement characters
        /// instead of throwing, which also covers a string cut mid-character at 128 bytes.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false, false);

        private readonly Action<string> _log;
        private NetworkManager _manager;
        private NetworkManager _registeredManager;
        private bool _handlerRegistered;
        private bool _wasListening;
        private bool _showRemote;
        private bool _widgetEnabled;
        private bool _hasPendingMessage;
        private bool _loggedProtocolMismatch;
        private bool _loggedMessageError;
        private int _nextSequence;
        /// <summary>
        /// -1 lets the first sequence number, 1, through; it is reset whenever listening starts.
        /// </summary>
        private int _lastReceivedSequence = -1;
        private float _lastHostOpenSendTime;
        private float _lastRemoteReceiveTime;
        private float _remoteResultExpiresAt;
        /// <summary>
        /// The phase last sent successfully; Hidden forces the next Open or Result to go out at
        /// once.
        /// </summary>
        private PollHudPhase _lastHostPhase;
        /// <summary>
        /// Written by OnMessage and moved into _remoteState by ApplyPendingMessage on the next
        /// Update.
        /// </summary>
        private PollHudState _pendingState;
        private PollHudState _remoteState = PollHudState.Hidden;

        internal PollNet(Action<string> log)
        {
            _log = log;
        }

        /// <summary>
        /// Order matters here: the manager and handler are synced first, the host path sends and
        /// returns, and only clients apply pending data and check expiry.
        /// </summary>
        internal PollHudState Update(NetworkManager manager, bool pollsEnabled, PollHudState hostState,
            bool showWhenNotHost, bool widgetEnabled, Action playSound)
        {
            try
            {
                UpdateManager(manager);
                _showRemote = showWhenNotHost;
                _widgetEnabled = widgetEnabled;
                if (_manager == null || !_manager.IsListening)
                {
                    ClearRemoteState();
                    return PollHudState.Hidden;
                }

                if (_manager.IsServer || _manager.IsHost)
                {
                    SendHostState(pollsEnabled, hostState);
                    return PollHudState.Hidden;
                }

                ApplyPendingMessage(playSound);
                if (!_showRemote)
                {
                    ClearRemoteState();
                    return PollHudState.Hidden;
                }
                // A disabled widget hides the display but keeps the remote state, so re-enabling
                // it before expiry shows the poll again; pending messages are still applied,
                // though without sound.
                if (!_widgetEnabled) return PollHudState.Hidden;

                float now = Time.unscaledTime;
                if (_remoteState.Phase == PollHudPhase.Open && now - _lastRemoteReceiveTime > OpenTimeout)
                {
                    ClearRemoteState();
                    return PollHudState.Hidden;
                }
                // Results expire by a fixed deadline: a result that arrived at 20.0 shows until
                // 28.0.
                if (_remoteState.Phase == PollHudPhase.Result && now >= _remoteResultExpiresAt)
                {
                    ClearRemoteState();
                    return PollHudState.Hidden;
                }
                return _remoteState;
            }
            catch (Exception ex)
            {
                // Errors clear the remote display, and they are logged only until a valid message
                // resets the flag.
                LogMessageError("Could not update poll networking: " + ex);
                ClearRemoteState();
                return PollHudState.Hidden;
            }
        }

        /// <summary>
        /// Unregisters from the manager the handler was registered on and forgets the current one,
        /// so a later Update starts from a fresh manager.
        /// </summary>
        internal void Dispose()
        {
            UnregisterHandler();
            _manager = null;
            _wasListening = false;
            ClearRemoteState();
        }

        /// <summary>
        /// Resets per-session state when the manager object changes, when listening stops after it
        /// was running, or when listening starts. Clients keep the named handler registered once
        /// per manager, while a server or host keeps none.
        /// </summary>
        private void UpdateManager(NetworkManager manager)
        {
            if (!ReferenceEquals(_manager, manager))
            {
                UnregisterHandler();
                _manager = manager;
                _wasListening = false;
                _lastHostPhase = PollHudPhase.Hidden;
                ClearRemoteState();
            }

            bool listening = _manager != null && _manager.IsListening;
            if (!listening)
            {
                UnregisterHandler();
                if (_wasListening)
                {
                    _lastHostPhase = PollHudPhase.Hidden;
                    ClearRemoteState();
                }
                _wasListening = false;
                return;
            }

            if (!_wasListening)
            {
                _lastHostPhase = PollHudPhase.Hidden;
                _lastReceivedSequence = -1;
                ClearRemoteState();
            }
            _wasListening = true;

            if (!_manager.IsServer && !_manager.IsHost)
            {
                // Registration is redone when the manager instance differs, and retried on later
                // calls while CustomMessagingManager is not yet available.
                if (!_handlerRegistered || !ReferenceEquals(_registeredManager, _manager))
                {
                    UnregisterHandler();
                    CustomMessagingManager messaging = _manager.CustomMessagingManager;
                    if (messaging != null)
                    {
                        messaging.RegisterNamedMessageHandler(MessageName, OnMessage);
                        _registeredManager = _manager;
                        _handlerRegistered = true;
                    }
                }
            }
            else
            {
                UnregisterHandler();
            }
        }

        /// <summary>
        /// A phase change always sends, an open poll also resends every 0.5 s, and a result goes
        /// out once per phase change. The last phase is recorded only after a send, so a failed
        /// send is retried on the next call.
        /// </summary>
        private void SendHostState(bool pollsEnabled, PollHudState state)
        {
            if (!pollsEnabled || state == null || state.Phase == PollHudPhase.Hidden)
            {
                _lastHostPhase = PollHudPhase.Hidden;
                return;
            }

            float now = Time.unscaledTime;
            bool due = state.Phase != _lastHostPhase;
            if (state.Phase == PollHudPhase.Open && (due || now - _lastHostOpenSendTime >= OpenUpdateInterval))
                due = true;
            if (!due) return;

            if (SendState(state))
            {
                _lastHostPhase = state.Phase;
                if (state.Phase == PollHudPhase.Open) _lastHostOpenSendTime = now;
            }
        }

        private bool SendState(PollHudState state)
        {
            // Returning false leaves _lastHostPhase unchanged, so SendHostState tries again.
            if (_manager == null || _manager.CustomMessagingManager == null) return false;
            FastBufferWriter writer = new FastBufferWriter(2048, Allocator.Temp);
            try
            {
                // Numbers start at 1 and only increase, matching the receiver's rule that a
                // sequence must exceed the last one it accepted.
                int sequence = ++_nextSequence;
                // The field order must match OnMessage's reads exactly.
                WriteInt(ref writer, ProtocolVersion);
                WriteInt(ref writer, sequence);
                WriteInt(ref writer, (int)state.Phase);
                WriteString(ref writer, state.Option1);
                WriteString(ref writer, state.Option2);
                int votes1 = Clamp(state.Votes1, 0, 10000);
                int votes2 = Clamp(state.Votes2, 0, 10000);
                WriteInt(ref writer, votes1);
                WriteInt(ref writer, votes2);
                WriteFloat(ref writer, Clamp(state.SecondsLeft, 0f, 300f));
                WriteString(ref writer, state.LatestVoteUsername);
                WriteInt(ref writer, Clamp(state.LatestVoteOptionIndex, -1, 1));
                WriteInt(ref writer, Clamp(state.WinnerIndex, -1, 1));
                // The vote counts are written a second time here; the receiver takes this second
                // pair as the final Votes1 and Votes2.
                WriteInt(ref writer, votes1);
                WriteInt(ref writer, votes2);
                WriteInt(ref writer, (int)state.ResultKind);
                WriteString(ref writer, state.TargetPlayerName);
                WriteInt(ref writer, (int)state.FailureReason);
                // ReliableSequenced delivery keeps the messages in send order for each client.
                _manager.CustomMessagingManager.SendNamedMessageToAll(MessageName, writer,
                    NetworkDelivery.ReliableSequenced);
            }
            finally
            {
                // The Temp-allocated buffer is released even when sending throws.
                writer.Dispose();
            }
            return true;
        }

        /// <summary>
        /// Runs from Netcode's message dispatch; it only validates and stores the state, and the
        /// next Update applies it to the display.
        /// </summary>
        private void OnMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                // Messages are accepted only from the server client id, never when that id is this
                // client itself, and are dropped unread while remote display is off.
                if (senderClientId != NetworkManager.ServerClientId || _manager == null ||
                    senderClientId == _manager.LocalClientId || !_showRemote)
                {
                    return;
                }

                int version = ReadInt(ref reader);
                if (version != ProtocolVersion)
                {
                    // A version mismatch is reported once per instance, and the message is
                    // dropped.
                    if (!_loggedProtocolMismatch)
                    {
                        _log("Poll message from host has protocol version " + version +
                            ", this client has " + ProtocolVersion + "; update the mod");
                        _loggedProtocolMismatch = true;
                    }
                    return;
                }

                int sequence = ReadInt(ref reader);
                // Duplicates and stale messages are dropped. The sequence is recorded only after
                // every check passes, so a rejected message does not block a later one.
                if (sequence <= 0 || sequence <= _lastReceivedSequence) return;

                int phaseValue = ReadInt(ref reader);
                if (!Enum.IsDefined(typeof(PollHudPhase), phaseValue)) return;
                PollHudState parsed = new PollHudState
                {
                    Phase = (PollHudPhase)phaseValue,
                    Option1 = ReadString(ref reader),
                    Option2 = ReadString(ref reader),
                    Votes1 = Clamp(ReadInt(ref reader), 0, 10000),
                    Votes2 = Clamp(ReadInt(ref reader), 0, 10000),
                    SecondsLeft = Clamp(ReadFloat(ref reader), 0f, 300f),
                    LatestVoteUsername = ReadString(ref reader),
                    LatestVoteOptionIndex = Clamp(ReadInt(ref reader), -1, 1),
                    WinnerIndex = Clamp(ReadInt(ref reader), -1, 1)
                };
                int winnerVotes1 = Clamp(ReadInt(ref reader), 0, 10000);
                int winnerVotes2 = Clamp(ReadInt(ref reader), 0, 10000);
                int resultKindValue = ReadInt(ref reader);
                parsed.Votes1 = winnerVotes1;
                parsed.Votes2 = winnerVotes2;
                // Unknown result kinds become None and unknown failure codes become Unknown,
                // instead of failing the read.
                parsed.ResultKind = Enum.IsDefined(typeof(PollResultKind), resultKindValue)
                    ? (PollResultKind)resultKindValue
                    : PollResultKind.None;
                parsed.TargetPlayerName = ReadString(ref reader);
                int failureReasonValue = ReadInt(ref reader);
                parsed.FailureReason = Enum.IsDefined(typeof(PollFailureReasonCode), failureReasonValue)
                    ? (PollFailureReasonCode)failureReasonValue
                    : PollFailureReasonCode.Unknown;
                // An open poll needs both option names, and a result needs a kind plus, unless it
                // was skipped, a winner index of 0 or 1.
                if (parsed.Phase == PollHudPhase.Open && (string.IsNullOrEmpty(parsed.Option1) ||
                    string.IsNullOrEmpty(parsed.Option2)))
                    return;
                if (parsed.Phase == PollHudPhase.Result &&
                    (parsed.ResultKind == PollResultKind.None ||
                    (parsed.ResultKind != PollResultKind.NoVotesSkipped && parsed.WinnerIndex < 0)))
                    return;

                _lastReceivedSequence = sequence;
                _pendingState = parsed;
                _hasPendingMessage = true;
                // A good message turns error logging back on.
                _loggedMessageError = false;
            }
            catch (Exception ex)
            {
                LogMessageError("Could not read poll message: " + ex.Message);
            }
        }

        /// <summary>
        /// The sound plays only on entering Open or Result: Hidden to Open or Open to Result plays
        /// once, while further Open updates do not.
        /// </summary>
        private void ApplyPendingMessage(Action playSound)
        {
            if (!_hasPendingMessage) return;
            _hasPendingMessage = false;
            if (!_showRemote || _pendingState == null) return;

            PollHudPhase previousPhase = _remoteState.Phase;
            _remoteState = _pendingState;
            _pendingState = null;
            _lastRemoteReceiveTime = Time.unscaledTime;
            // Only results get an expiry; an open poll is timed from its last receive time
            // instead.
            _remoteResultExpiresAt = _remoteState.Phase == PollHudPhase.Result
                ? _lastRemoteReceiveTime + ResultDisplaySeconds
                : 0f;
            bool openedNow = _remoteState.Phase == PollHudPhase.Open && previousPhase != PollHudPhase.Open;
            bool resultArrived = _remoteState.Phase == PollHudPhase.Result && previousPhase != PollHudPhase.Result;
            if ((openedNow || resultArrived) && _widgetEnabled)
            {
                try { playSound(); }
                catch (Exception ex) { LogMessageError("Could not play poll notification sound: " + ex.Message); }
            }
        }

        /// <summary>
        /// Unregisters from the manager the handler was registered on, which may differ from
        /// _manager after a switch; the flags are cleared even if that call throws.
        /// </summary>
        private void UnregisterHandler()
        {
            if (!_handlerRegistered) return;
            try
            {
                NetworkManager registered = _registeredManager;
                if (registered != null)
                {
                    CustomMessagingManager messaging = registered.CustomMessagingManager;
                    if (messaging != null)
                        messaging.UnregisterNamedMessageHandler(MessageName);
                }
            }
            catch (Exception ex) { LogMessageError("Could not unregister poll message handler: " + ex.Message); }
            _registeredManager = null;
            _handlerRegistered = false;
        }

        /// <summary>
        /// Also discards a parked message so it cannot reappear after a reset;
        /// _lastReceivedSequence is left alone.
        /// </summary>
        private void ClearRemoteState()
        {
            _remoteState = PollHudState.Hidden;
            _pendingState = null;
            _hasPendingMessage = false;
            _remoteResultExpiresAt = 0f;
        }

        /// <summary>
        /// Logs at most once until OnMessage accepts a valid message.
        /// </summary>
        private void LogMessageError(string message)
        {
            if (_loggedMessageError) return;
            _log(message);
            _loggedMessageError = true;
        }

        private static void WriteInt(ref FastBufferWriter writer, int value)
        {
            writer.WriteValueSafe(in value);
        }

        private static void WriteFloat(ref FastBufferWriter writer, float value)
        {
            writer.WriteValueSafe(in value);
        }

        /// <summary>
        /// Null is sent as empty. The byte length goes first, then at most 128 bytes, so a longer
        /// name is cut to its first 128 bytes.
        /// </summary>
        private static void WriteString(ref FastBufferWriter writer, string value)
        {
            byte[] bytes = Utf8.GetBytes(value ?? "");
            if (bytes.Length > MaxStringBytes) Array.Resize(ref bytes, MaxStringBytes);
            WriteInt(ref writer, bytes.Length);
            if (bytes.Length > 0) writer.WriteBytesSafe(bytes, bytes.Length, 0);
        }

        private static int ReadInt(ref FastBufferReader reader)
        {
            int value; reader.ReadValueSafe(out value); return value;
        }

        private static float ReadFloat(ref FastBufferReader reader)
        {
            float value; reader.ReadValueSafe(out value);
            // NaN and infinity are read as 0.
            if (float.IsNaN(value) || float.IsInfinity(value)) return 0f;
            return value;
        }

        private static string ReadString(ref FastBufferReader reader)
        {
            // A length outside 0 to 128 throws and ends the read; OnMessage catches the exception
            // and drops the message.
            int length = ReadInt(ref reader);
            if (length < 0 || length > MaxStringBytes)
                throw new InvalidOperationException("Poll message string length is invalid.");
            if (length == 0) return "";
            byte[] bytes = new byte[length];
            for (int i = 0; i < length; i++) reader.ReadByteSafe(out bytes[i]);
            return Utf8.GetString(bytes);
        }

        private static int Clamp(int value, int min, int max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        private static float Clamp(float value, float min, float max)
        {
            // NaN or infinite values return min, so an infinite SecondsLeft is sent as 0.
            if (float.IsNaN(value) || float.IsInfinity(value)) return min;
            return Math.Max(min, Math.Min(max, value));
        }
    }
}

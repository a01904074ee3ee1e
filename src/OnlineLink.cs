/*
 * Adds a layout channel to the game's network connection. A Harmony postfix on the game's message
 * registration, or EnsureAttached, subscribes each connection once. Every incoming message, and
 * each player's join, first resets state when the room or reload changes; a message then triggers
 * the one-off sync, and either records an ordered action index or reads a layout or request
 * message of the form kind|reloadId|body. A layout is stamped into Timeline and raises
 * LayoutSource.Changed, and the host also remembers it. The host answers requests and late joiners
 * with the newest layout, and in a fresh session offers its remembered hosted layout if the room
 * has none.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using HarmonyLib;

namespace BattleTactics
{
    /// <summary>
    /// Relays each layout committed in a room over the game's connection, held
    /// under a key no other message uses, and notes when a new one arrives.
    /// Only the host answers requests and updates late joiners, so a room
    /// gives one answer.
    /// </summary>
    internal static class OnlineLink
    {
        /// <summary>
        /// All layout traffic travels under this one key of the message dictionary; messages
        /// without it are ignored here.
        /// </summary>
        private const string MessageKey = "ftk2f";
        private const char FieldSeparator = '|';

        /// <summary>
        /// Kind field values: a layout, or a request for the host's current one.
        /// </summary>
        private const string LayoutKind = "1";
        private const string RequestKind = "1?";
        /// <summary>
        /// Kind, reload id and body; the split stops at three parts, so the body keeps any "|" it
        /// holds.
        /// </summary>
        private const int FieldCount = 3;

        /// <summary>
        /// Lives on the connection, which is rebuilt on reconnect, unlike this
        /// class which lives as long as the game.
        /// </summary>
        private static readonly ConditionalWeakTable<IConnectionAdapter, object> subscribedConnections =
            new ConditionalWeakTable<IConnectionAdapter, object>();

        /// <summary>
        /// Static, so it outlives connections; ResetOnNewSession clears it when the session key
        /// changes.
        /// </summary>
        internal static LayoutTimeline Timeline { get; } = new LayoutTimeline();

        /// <summary>Identifies the room: the reload id alone is not unique across rooms.</summary>
        private static string sessionKey;

        /// <summary>Set afresh for each new online session, so its layout is asked for once.</summary>
        private static bool needsSync;

        internal static void Install(Harmony harmony)
        {
            // If the method is not found, only this patch is skipped; EnsureAttached can still
            // subscribe a connection.
            var method = AccessTools.Method(typeof(NetworkHelper), "RegisterOnMessageReceived");
            if (method == null)
            {
                Plugin.Log.LogError("Network registration method not found, the game may have been updated. Online layouts are inactive.");
                return;
            }
            // Low priority, so the game's own handling runs first.
            HarmonyMethod postfix = new HarmonyMethod(typeof(OnlineLink), nameof(Subscribe))
            {
                priority = Priority.Last
            };
            harmony.Patch(method, postfix: postfix);
            Plugin.Note("Online layout patch installed");
        }

        /// <summary>
        /// Subscribes to the current connection, also where the game never
        /// called registration; a connection already subscribed is left as it is.
        /// </summary>
        internal static void EnsureAttached()
        {
            // Any missing link in this chain gives null, and then nothing is subscribed.
            IConnectionAdapter connection = RouterHelper.Env?.NetworkData?.Connection;
            if (connection != null) Subscribe(connection);
        }

        /// <summary>The round the game is about to play, as numbered by the match's own history.</summary>
        internal static int CurrentActionIndex()
        {
            // Read from the match's action history at the moment of the call.
            return NetworkHelper.GetLatestGameActionIndex(RouterHelper.Env.NetworkData.ActionHistory);
        }

        /// <summary>Offers a layout to the room.</summary>
        internal static bool Send(Dictionary<string, int> layout)
        {
            return SendMessage(LayoutKind, LayoutCodec.Format(layout));
        }

        private static bool SendMessage(string kind, string body)
        {
            try
            {
                EnsureAttached();
                NetworkData network = RouterHelper.Env?.NetworkData;
                // Returns false and sends nothing when there is no connection or no online match.
                if (network?.Connection == null || !network.PlayingOnlineMultiplayer) return false;
                // Example: a layout message in reload 7 reads "1|7|a=1;b=4".
                string text = string.Join(
                    FieldSeparator.ToString(), kind, network.CurrentReloadId, body);
                return network.Connection.SendMessage(
                    new Dictionary<string, object> { { MessageKey, text } }, false);
            }
            catch (Exception error)
            {
                Plugin.Log.LogError(error);
                return false;
            }
        }

        private static void Subscribe(IConnectionAdapter pConnection)
        {
            try
            {
                // A connection seen before returns at once, so handlers are never added twice even
                // when both the patch and EnsureAttached call this.
                if (pConnection == null || subscribedConnections.TryGetValue(pConnection, out _)) return;
                subscribedConnections.Add(pConnection, new object());
                // A newly attached connection may belong to a new session, so the one-off sync is
                // armed again.
                needsSync = true;
                pConnection.OnMessageReceived += OnMessage;
                // A player joining late is sent the current layout by the host.
                pConnection.OnRemotePlayerConnectToRoom += OnPlayerJoined;
                Plugin.Note("Online layout channel attached");
            }
            catch (Exception error)
            {
                Plugin.Log.LogError(error);
            }
        }

        private static void OnMessage(object sender, NetworkMessageEventArgs args)
        {
            try
            {
                Dictionary<string, object> message = args?.Message;
                if (message == null) return;
                // Runs before anything else on every message, so layouts from an earlier room are
                // cleared before this message is handled.
                ResetOnNewSession();
                // The sync rides on incoming traffic: the first message after attaching or after a
                // session change triggers the request or offer.
                SyncIfNeeded();
                // Ordered game actions are checked first, and such a message is never also read as
                // a layout.
                if (message.ContainsKey(NetworkHelper.ORDERED_GAME_ACTION_KEY))
                {
                    NoteOrderedAction(message);
                }
                else if (message.TryGetValue(MessageKey, out object value))
                {
                    Accept(value as string);
                }
            }
            catch (Exception error)
            {
                Plugin.Log.LogError(error);
            }
        }

        private static void NoteOrderedAction(Dictionary<string, object> message)
        {
            if (message.TryGetValue(NetworkHelper.ORDERED_GAME_ACTION_INDEX_KEY, out object value)
                && value is int messageIndex)
            {
                // A value that is not an int is ignored, keeping the previous index.
                Timeline.NoteOrdered(messageIndex);
            }
        }

        private static void Accept(string payload)
        {
            string[] fields = payload?.Split(new[] { FieldSeparator }, FieldCount);
            if (fields == null || fields.Length != FieldCount
                || (fields[0] != LayoutKind && fields[0] != RequestKind))
            {
                Plugin.Note("Layout update ignored: unknown format");
            }
            else if (fields[1] != RouterHelper.Env?.NetworkData?.CurrentReloadId.ToString())
            {
                Plugin.Note("Layout update ignored: from another game session ("
                    + fields[1] + " here " + RouterHelper.Env?.NetworkData?.CurrentReloadId + ")");
            }
            else if (fields[0] == RequestKind)
            {
                // Every player receives requests, but AnswerRequest sends only as host.
                AnswerRequest(RouterHelper.Env?.NetworkData);
            }
            else
            {
                Dictionary<string, int> layout = LayoutCodec.Parse(fields[2]);
                Plugin.Note("Layout update received: " + layout.Count + " entries");
                // The join offset, or 0 when unknown, is added to the last ordered index to form
                // the stamp.
                Timeline.Add(
                    layout,
                    RouterHelper.Env?.NetworkData?.JoinInProgressGameActionIndexOffset ?? 0);
                // Raised after recording, so the menu's poll finds the new layout in Timeline.
                LayoutSource.RaiseChanged();
                // Only the host keeps it, so that its next hosted session can offer it again.
                if (RouterHelper.Env?.NetworkData?.IsHost == true) RememberHosted(layout);
            }
        }

        /// <summary>Forgets everything when a new online session starts.</summary>
        private static void ResetOnNewSession()
        {
            string key = SessionKey();
            // With no room yet or the same session, nothing changes; a null key never replaces a
            // known one.
            if (string.IsNullOrEmpty(key) || key == sessionKey) return;
            sessionKey = key;
            needsSync = true;
            // Clearing and then raising Changed makes an open menu redraw with the emptied layout.
            Timeline.Clear();
            LayoutSource.RaiseChanged();
        }

        private static void RememberHosted(Dictionary<string, int> layout)
        {
            try
            {
                FormationStore.SaveHosted(layout);
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("Could not remember the hosted layout: " + error.Message);
            }
        }

        /// <summary>
        /// Once per session: a viewer asks the host for the current layout, and
        /// a host whose room has none yet offers the layout remembered from
        /// earlier hosting.
        /// </summary>
        private static void SyncIfNeeded()
        {
            if (!needsSync) return;
            NetworkData network = RouterHelper.Env?.NetworkData;
            if (network == null || !network.PlayingOnlineMultiplayer) return;
            // Cleared only once an online match is confirmed, so an earlier message does not use
            // up the sync.
            needsSync = false;

            if (!network.IsHost)
            {
                Plugin.Note("Asking the host for the current layout");
                // Viewers always ask, with an empty body.
                SendMessage(RequestKind, string.Empty);
                return;
            }
            Dictionary<string, int> hosted = FormationStore.LoadHosted();
            // The host offers only when it has a remembered layout and the room has received none,
            // so it never overrides a layout already offered.
            if (hosted.Count == 0 || !Timeline.IsEmpty) return;
            Plugin.Note("Offering the remembered hosted layout to the room");
            Send(hosted);
        }

        /// <summary>Only the host answers, so the room gives one answer.</summary>
        private static void AnswerRequest(NetworkData network)
        {
            // A host with nothing yet stays silent, and the requester keeps its empty timeline.
            if (network.IsHost && !Timeline.IsEmpty)
            {
                Plugin.Note("Answering a layout request");
                Send(Timeline.Latest());
            }
        }

        // The reload id together with the room id; null where no room is known
        // yet or the lookup fails.
        private static string SessionKey()
        {
            try
            {
                NetworkData network = RouterHelper.Env?.NetworkData;
                string roomId = network?.Connection?.QueryRoomId();
                // Example: reload 7 in room "r" gives "7/r".
                return string.IsNullOrEmpty(roomId)
                    ? null
                    : network.CurrentReloadId + "/" + roomId;
            }
            catch (Exception)
            {
                // Any failure counts as no room, so ResetOnNewSession leaves the session as it is.
                return null;
            }
        }

        private static Task OnPlayerJoined(object sender, string username, string connectionId)
        {
            try
            {
                // A join can be the first news of a new room, whose joiner must not get the last
                // room's layout.
                ResetOnNewSession();
                NetworkData network = RouterHelper.Env?.NetworkData;
                if (network != null && network.IsHost && !Timeline.IsEmpty)
                {
                    // Sent to the whole room through the usual layout message.
                    Send(Timeline.Latest());
                }
            }
            catch (Exception error)
            {
                Plugin.Log.LogError(error);
            }
            // Returns a completed task, since the work above runs synchronously.
            return Task.CompletedTask;
        }
    }
}

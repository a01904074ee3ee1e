/*
 * Stand-in for the game's online play and its relay server, which cannot be had here: the network
 * data the host's part sets, the game's own message registration that records ordered actions,
 * and rooms held in this process. A message sent to a room reaches every connection in it, the
 * sender's own included, in the order sent, and a connection that joins a room is announced to
 * those already there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

public static class RouterHelper
{
    public static RouterEnv Env { get; set; }
}

public sealed class RouterEnv
{
    public NetworkData NetworkData { get; set; }
}

public sealed class NetworkData
{
    public bool PlayingOnlineMultiplayer { get; set; }
    public bool IsHost { get; set; }
    public IConnectionAdapter Connection { get; set; }
    public int CurrentReloadId { get; set; }
    public int JoinInProgressGameActionIndexOffset { get; set; }
    /// <summary>The index of each ordered action received, plus the join offset.</summary>
    public List<int> ActionHistory { get; } = new List<int>();
}

public sealed class NetworkMessageEventArgs : EventArgs
{
    public NetworkMessageEventArgs(Dictionary<string, object> message)
    {
        Message = message;
    }

    public Dictionary<string, object> Message { get; }
}

public interface IConnectionAdapter
{
    event EventHandler<NetworkMessageEventArgs> OnMessageReceived;
    event Func<object, string, string, Task> OnRemotePlayerConnectToRoom;
    bool SendMessage(Dictionary<string, object> pMessage, bool pIsReliable);
    string QueryRoomId();
}

public static class NetworkHelper
{
    public const string ORDERED_GAME_ACTION_KEY = "ordered-action";
    public const string ORDERED_GAME_ACTION_INDEX_KEY = "ordered-action-index";

    /// <summary>The game's own subscription: each ordered action's index, plus the join offset, goes into the history.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RegisterOnMessageReceived(IConnectionAdapter pConnection)
    {
        pConnection.OnMessageReceived += (sender, args) =>
        {
            NetworkData network = RouterHelper.Env?.NetworkData;
            if (network != null && args.Message.ContainsKey(ORDERED_GAME_ACTION_KEY)
                && args.Message.TryGetValue(ORDERED_GAME_ACTION_INDEX_KEY, out object index) && index is int value)
            {
                network.ActionHistory.Add(value + network.JoinInProgressGameActionIndexOffset);
            }
        };
    }

    /// <summary>The newest index recorded, or -1.</summary>
    public static int GetLatestGameActionIndex(List<int> pHistory) => pHistory.Count == 0 ? -1 : pHistory[pHistory.Count - 1];
}

/// <summary>A connection to a room of the relay, held in this process.</summary>
public sealed class RoomConnection : IConnectionAdapter
{
    private static readonly Dictionary<string, List<RoomConnection>> rooms = new Dictionary<string, List<RoomConnection>>();
    private static readonly Queue<Action> deliveries = new Queue<Action>();
    private static bool isDelivering;
    private string roomId;

    public event EventHandler<NetworkMessageEventArgs> OnMessageReceived;
    public event Func<object, string, string, Task> OnRemotePlayerConnectToRoom;

    /// <summary>Leaves any room, joins this one and is announced to the players already in it.</summary>
    public void JoinRoom(string pRoomId, string pUsername)
    {
        if (roomId != null) rooms[roomId].Remove(this);
        roomId = pRoomId;
        if (!rooms.TryGetValue(roomId, out List<RoomConnection> members)) rooms[roomId] = members = new List<RoomConnection>();
        members.Add(this);
        foreach (RoomConnection member in members.Where(member => member != this).ToList())
            member.OnRemotePlayerConnectToRoom?.Invoke(member, pUsername, pUsername + "-connection").Wait();
    }

    /// <summary>Queues the message for every member; a message sent while one is handled arrives after it, in order.</summary>
    public bool SendMessage(Dictionary<string, object> pMessage, bool pIsReliable)
    {
        if (roomId == null) return false;
        foreach (RoomConnection member in rooms[roomId].ToList())
            deliveries.Enqueue(() => member.OnMessageReceived?.Invoke(member, new NetworkMessageEventArgs(pMessage)));
        if (isDelivering) return true;
        isDelivering = true;
        try
        {
            while (deliveries.Count > 0) deliveries.Dequeue()();
        }
        finally
        {
            isDelivering = false;
        }
        return true;
    }

    public string QueryRoomId() => roomId;
}

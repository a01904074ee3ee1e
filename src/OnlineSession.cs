/*
 * Reports whether an online match is in progress, reading the game's network data fresh on every
 * call and giving false when that data is missing.
 */
namespace BattleTactics
{
    /// <summary>
    /// True while playing an online match as either the host or a player who
    /// joined another's match.
    /// </summary>
    internal static class OnlineSession
    {
        internal static bool IsActive
        {
            get
            {
                NetworkData network = RouterHelper.Env?.NetworkData;
                return network != null && network.PlayingOnlineMultiplayer;
            }
        }
    }
}

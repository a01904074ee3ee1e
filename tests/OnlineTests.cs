/*
 * Online play: a drag is relayed through the room, stamped, and used by the menu and by the
 * fights that follow it; the sync asks, answers, greets late joiners, offers the remembered hosted
 * layout and starts over in a new session. Then the timeline's stamps and the messages ignored.
 */
using System.Collections.Generic;
using Xunit;

namespace BattleTactics.Tests
{
    /// <summary>
    /// Each test but the timeline one starts a fresh plug-in and puts this process in a room of its
    /// own before any message is sent.
    /// </summary>
    public class OnlineTests
    {
        [Fact]
        public void ADragIsRelayedStampedAndUsedByTheMenuAndTheNextFight()
        {
            Host.Start();
            Host.GoOnline(isHost: true, "sharing");
            OtherPlayer other = new OtherPlayer("sharing");
            // Two ordered actions reach this host before the drag, so the layout the drag makes is
            // stamped after them.
            other.SendOrderedAction(0);
            other.SendOrderedAction(1);
            List<Entity> party = Host.Party("Sif", "Boggart", "Maren");
            Menu menu = new Menu(party);

            menu.Drag(0, 5);

            // The relayed text is the format tag 1, the reload id 7 that GoOnline sets, and the
            // layout; [^1] takes the latest message, since others may come before it.
            Assert.Equal("1|7|Sif=5;Boggart=1;Maren=2", other.Received[^1]);
            Assert.Equal("-,Boggart,Maren,-,-,Sif,-,-", menu.Order);
            // Online, a drag leaves the offline Layout entry alone and is remembered as
            // HostedLayout instead.
            Assert.Equal("", Host.Entry("Layout"));
            Assert.Equal("Sif=5;Boggart=1;Maren=2", Host.Entry("HostedLayout"));
            // A fight before the next ordered action keeps the base slots; only after ordered
            // action 2 arrives does Sif go to slot 5.
            Assert.Equal(new[] { 0, 1, 2 }, Host.Fight(party));
            other.SendOrderedAction(2);
            Assert.Equal(new[] { 5, 1, 2 }, Host.Fight(party));
        }

        [Fact]
        public void AViewerAsksOnceAndTheHostAnswersGreetsLateJoinersAndOffersItsRememberedLayout()
        {
            Host.Start();
            Host.GoOnline(isHost: false, "viewing");
            OtherPlayer host = new OtherPlayer("viewing");
            host.SendOrderedAction(0);
            host.SendOrderedAction(1);
            // Two ordered actions bring a single question, "1?" with the reload id and no layout.
            Assert.Equal(new[] { "1?|7|" }, host.Received);

            // Start again unpatches and reloads in a new folder, here with a hosted layout left
            // from an earlier session.
            Host.Start("[General]\nHostedLayout = Sif=4\n");
            Host.GoOnline(isHost: true, "hosting");
            OtherPlayer viewer = new OtherPlayer("hosting");
            viewer.SendOrderedAction(0);
            viewer.Send("1?|7|");
            OtherPlayer lateJoiner = new OtherPlayer("hosting");
            // The remembered layout goes to the viewer three times and to the late joiner once,
            // though the late joiner never asks.
            Assert.Equal(new[] { "1|7|Sif=4", "1?|7|", "1|7|Sif=4", "1|7|Sif=4" }, viewer.Received);
            Assert.Equal(new[] { "1|7|Sif=4" }, lateJoiner.Received);
        }

        [Fact]
        public void ANewReloadOrRoomClearsTheTimelineAndRedrawsTheMenu()
        {
            Host.Start();
            NetworkData network = Host.GoOnline(isHost: false, "first-room");
            OtherPlayer host = new OtherPlayer("first-room");
            host.Send("1|7|Maren=0");
            Menu menu = new Menu(Host.Party("Sif", "Boggart", "Maren"));
            Assert.Equal("Maren,Sif,Boggart,-,-,-,-,-", menu.Order);

            // Raising the reload id makes the next ordered action clear the timeline, so the menu
            // falls back to party order and the viewer asks again with 8.
            network.CurrentReloadId = 8;
            host.SendOrderedAction(0);
            menu.Wait();
            Assert.Equal("Sif,Boggart,Maren,-,-,-,-,-", menu.Order);
            Assert.Equal(new[] { "1?|7|", "1?|8|" }, host.Received.FindAll(text => text.StartsWith("1?")));

            // Now hosting in another room, where the last room's layout must not reach a joiner.
            host.Send("1|8|Maren=0");
            menu.Wait();
            Assert.Equal("Maren,Sif,Boggart,-,-,-,-,-", menu.Order);
            // Becoming host of a new room must not greet its joiner with the layout taken from the
            // first room's host, and the menu redraws in party order.
            network.IsHost = true;
            ((RoomConnection)network.Connection).JoinRoom("second-room", "me");
            OtherPlayer joiner = new OtherPlayer("second-room");
            menu.Wait();
            Assert.Empty(joiner.Received);
            Assert.Equal("Sif,Boggart,Maren,-,-,-,-,-", menu.Order);
        }

        [Fact]
        public void TheTimelineStampsEachLayoutAfterTheLastOrderedActionPlusTheOffset()
        {
            LayoutTimeline timeline = new LayoutTimeline();
            Dictionary<string, int> first = LayoutCodec.Parse("a=1");
            Dictionary<string, int> second = LayoutCodec.Parse("a=2");
            timeline.NoteOrdered(10);
            timeline.Add(first, 3);
            timeline.NoteOrdered(12);
            timeline.Add(second, 3);

            // After ordered action 10 with offset 3, the first layout is not in effect at 13 but
            // is at 14; the second, added after 12, is in effect by 16.
            Assert.Empty(timeline.EffectiveFor(13));
            Assert.Same(first, timeline.EffectiveFor(14));
            // Latest ignores the stamps, and both lookups hand back the very dictionary that was
            // added.
            Assert.Same(second, timeline.Latest());
            Assert.Same(second, timeline.EffectiveFor(16));
            timeline.Clear();
            // After Clear, a layout added with offset 0 is in effect from index 0.
            timeline.Add(first, 0);
            Assert.Same(first, timeline.EffectiveFor(0));
        }

        [Theory]
        [InlineData("1|6|Sif=4", "from another game session (6 here 7)")]
        [InlineData("Sif=4", "unknown format")]
        [InlineData("2|7|Sif=4", "unknown format")]
        [InlineData(42, "unknown format")]
        public void MessagesOfAnotherReloadOrUnknownKindAreIgnoredAndLogged(object text, string reason)
        {
            var log = Host.Start();
            // Each case gets its own room, named after the text, the int 42 included.
            string room = "foreign-" + text;
            Host.GoOnline(isHost: true, room);
            OtherPlayer other = new OtherPlayer(room);
            other.SendOrderedAction(0);

            other.Send(text);

            Assert.Contains("Layout update ignored: " + reason, log.ToString());
            // An ignored message leaves nothing to display and no hosted layout saved.
            Assert.Empty(LayoutSource.ForDisplay());
            Assert.Equal("", Host.Entry("HostedLayout"));
        }
    }
}

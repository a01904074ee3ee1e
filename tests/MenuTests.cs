/*
 * The encounter menu: the party's portraits come up in the layout's order, and in an editable
 * menu a drag onto another slot swaps the units and saves the layout, which the next fight uses.
 * Then the drags that must change nothing, a menu shown while a portrait is held, a layout that
 * arrives mid-drag, and a view-only menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace BattleTactics.Tests
{
    public class MenuTests
    {
        [Fact]
        public void DraggingAPortraitOntoAnotherSwapsTheUnitsAndSavesTheLayout()
        {
            Host.Start();
            List<Entity> party = Host.Party("Sif", "Boggart", "Maren");
            Host.Edit("Layout", "Maren=0");
            Menu menu = new Menu(party);
            Assert.Equal("Maren,Sif,Boggart,-,-,-,-,-", menu.Order);

            menu.Drag(1, 0);
            Assert.Equal("Sif,Maren,Boggart,-,-,-,-,-", menu.Order);
            menu.Drag(2, 6);

            Assert.Equal("Sif,Maren,-,-,-,-,Boggart,-", menu.Order);
            Assert.Equal("Sif=0;Boggart=6;Maren=1", Host.Entry("Layout"));
            Assert.Equal(new[] { 0, 6, 1 }, Host.Fight(party));
        }

        public static IEnumerable<object[]> Gestures()
        {
            // The party holds slots 0 to 2. A drop outside the grid:
            yield return new object[] { (Action<Menu>)(menu => { menu.Press(menu.Center(0)); menu.MoveTo(new Vector2(700, 500)); menu.Release(new Vector2(700, 500)); }) };
            // A move of five pixels, across the edge between slots 0 and 1:
            yield return new object[] { (Action<Menu>)(menu => { Vector2 from = menu.Center(1) - new Vector2(42, 0); menu.Press(from); menu.MoveTo(from + new Vector2(5, 0)); menu.Release(from + new Vector2(5, 0)); }) };
            // The right button:
            yield return new object[] { (Action<Menu>)(menu => { menu.Press(menu.Center(0), button: 1); menu.MoveTo(menu.Center(4)); menu.Release(menu.Center(4)); }) };
            // A press on a preview:
            yield return new object[] { (Action<Menu>)(menu => { menu.Press(menu.Center(4)); menu.MoveTo(menu.Center(0)); menu.Release(menu.Center(0)); }) };
            // A capture lost mid-drag, before the release over slot 4:
            yield return new object[] { (Action<Menu>)(menu => { menu.Press(menu.Center(0)); menu.MoveTo(menu.Center(4)); menu.Container.Children().Last().ReleasePointer(0); menu.Release(menu.Center(4)); }) };
        }

        [Theory]
        [MemberData(nameof(Gestures))]
        public void GesturesThatAreNoDropOnASlotChangeNothing(Action<Menu> perform)
        {
            var log = Host.Start();
            Menu menu = new Menu(Host.Party("Sif", "Boggart", "Maren"));

            perform(menu);
            menu.Wait();

            Assert.Equal("Sif,Boggart,Maren,-,-,-,-,-", menu.Order);
            Assert.All(menu.Container.Children(), portrait => Assert.Null(portrait.style.position.value));
            Assert.Equal("", Host.Entry("Layout"));
            Assert.DoesNotContain("[Error", log.ToString());
            menu.Drag(0, 4);
            Assert.Equal("Sif=4;Boggart=1;Maren=2", Host.Entry("Layout"));
        }

        [Fact]
        public void AMenuShownWhileAPortraitIsHeldCanBeDragged()
        {
            Host.Start();
            List<Entity> party = Host.Party("Sif", "Boggart", "Maren");
            Menu menu = new Menu(party);
            menu.Press(menu.Center(0));

            Menu next = new Menu(party, beside: menu);
            next.Drag(0, 4);

            Assert.Equal("Sif=4;Boggart=1;Maren=2", Host.Entry("Layout"));
        }

        [Fact]
        public void ALayoutRelayedMidDragIsShownAfterTheDrop()
        {
            Host.Start();
            Host.GoOnline(isHost: false, "mid-drag");
            OtherPlayer host = new OtherPlayer("mid-drag");
            Menu menu = new Menu(Host.Party("Sif", "Boggart", "Maren"));

            menu.Press(menu.Center(0));
            menu.MoveTo(menu.Center(5));
            host.Send("1|7|Maren=7");
            menu.Wait();
            Assert.Equal("-,Boggart,Maren,-,-,-,-,-,Sif", menu.Order);
            menu.Release(new Vector2(700, 500));
            menu.Wait();

            Assert.Equal("Sif,Boggart,-,-,-,-,-,Maren", menu.Order);
        }

        [Fact]
        public void AViewOnlyMenuIsArrangedButNotDraggable()
        {
            Host.Start();
            Host.Edit("Layout", "Maren=0");
            Menu menu = new Menu(Host.Party("Sif", "Boggart", "Maren"), isViewOnly: true);

            menu.Drag(1, 5);

            Assert.Equal("Maren,Sif,Boggart,-,-,-,-,-", menu.Order);
            Assert.Equal("Maren=0", Host.Entry("Layout"));
        }
    }
}

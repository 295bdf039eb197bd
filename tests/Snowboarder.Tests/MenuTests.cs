/*
 * Drives the menu system as the game does. XMLMenuLoader builds a menu tree from a file,
 * MenuRenderer answers InputDispatcher messages arriving through the static BroadcastManager, and
 * the tests send those messages straight to it rather than reading a pad. Each test gets a fresh
 * tree and renderer from the constructor. Dispose disposes the renderer, which, as the "disposed"
 * case shows, stops it answering messages that later tests send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Elnevo.Input;
using Elnevo.Messaging;
using Elnevo.UI;
using Microsoft.Xna.Framework;
using Xunit;

// The engine routes input through static BroadcastManager receivers, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Snowboarder.Tests
{
    public class MenuTests : IDisposable
    {
        // One Game for the whole run: MenuRenderer and StorageManager need one; Run is never called.
        internal static readonly Game TestGame = new Game();

        /// <summary>
        /// One entry is added for each handler call, as "MenuID navigation", so tests can check
        /// which item saw which navigation.
        /// </summary>
        readonly List<string> events = new List<string>();
        readonly Menu root;
        readonly MenuRenderer renderer;

        public MenuTests()
        {
            // As the game loads Main.menu: its handler on every navigation of every item.
            root = XMLMenuLoader.loadFromXML("Data/Test.menu", (m, nav, player) => events.Add(m.MenuID + " " + nav),
                (Menu.Navigation[])Enum.GetValues(typeof(Menu.Navigation)), null);
            // The renderer gets a dispatcher of its own, but the tests feed it through Send.
            // MyMenu sets the tree it walks.
            renderer = new MenuRenderer(TestGame, null, new InputDispatcher(TestGame));
            renderer.MyMenu = root;
        }

        public void Dispose()
        {
            ((IDisposable)renderer).Dispose();
        }

        // What InputDispatcher sends on category 16 when a pad action changes.
        static void Send(string name, float val, float oldVal)
        {
            // Player 0 is the one the "player" case shuts out with PlayerIndex.One.
            BroadcastManager.messageTx(16, new InputDispatcher.InputMessage(0, name, val, oldVal));
        }

        /// <summary>
        /// Each name is pressed and then released with old value 1. The renderer sees a whole
        /// press, and a held direction never starts repeating.
        /// </summary>
        static void Tap(params string[] names)
        {
            foreach (string name in names)
            {
                Send(name, 1, 0);
                Send(name, 0, 1);
            }
        }

        [Fact]
        public void PadMessagesWalkTheMenuFile()
        {
            // The ids and starting values come from Data/Test.menu: drop list 20 starts on item
            // 23, and bool 16 starts true.
            Menu look = root.findMenu(20);
            Assert.Equal(23, ((Menu_DropList)look).SelectedItem.MenuID);
            Assert.True(((Menu_Bool)root.findMenu(16)).Setting);

            // The submenu's items run 26, 20, 16 from the top, as the stick and repeat tests also
            // show.
            Tap("DOWN", "OK");
            Menu_Value volume = (Menu_Value)renderer.CurrentSelection;
            Assert.Equal(26, volume.MenuID);

            // Right twice stops at max 1; Left steps back; OK keeps the value and the place.
            Tap("RIGHT", "RIGHT", "LEFT", "OK");
            // Clamped at 1, a single Left lands on 0.75, so each step is 0.25.
            Assert.Equal(0.75f, volume.Value);
            Assert.Same(volume, renderer.CurrentSelection);

            // Into the drop list, pick the second item, back out.
            Tap("DOWN", "OK", "DOWN", "OK", "CANCEL");
            Assert.Same(look, renderer.CurrentSelection);
            Assert.Equal(22, ((Menu_DropList)look).SelectedItem.MenuID);
            // The handler heard OK on drop item 22 as it was picked.
            Assert.Contains("22 OK", events);

            // Cancel during an edit puts the value back and leaves the submenu at its parent item.
            Tap("UP", "RIGHT", "CANCEL");
            Assert.Equal(0.75f, volume.Value);
            Assert.Equal(2, renderer.CurrentSelection.MenuID);
            // The Right during the edit still reached the handler, although Cancel undid its
            // value.
            Assert.Contains("26 Right", events);
        }

        [Fact]
        public void StickMovesOnceWhenItCrossesTheThreshold()
        {
            Tap("DOWN", "OK");
            // A negative A1_Y moves the cursor down, here from 26 to 20. The later move to -1 and
            // back to 0 never crosses the threshold again, so it moves nothing.
            Send("A1_Y", -0.9f, 0f);
            Assert.Equal(20, renderer.CurrentSelection.MenuID);
            Send("A1_Y", -1f, -0.9f);
            Send("A1_Y", 0f, -1f);
            Assert.Equal(20, renderer.CurrentSelection.MenuID);
            // A push the other way past the threshold moves back up to 26.
            Send("A1_Y", 0.9f, 0f);
            Assert.Equal(26, renderer.CurrentSelection.MenuID);
        }

        [Fact]
        public void HeldDirectionRepeatsAfterTheDelayUntilReleased()
        {
            Tap("DOWN", "OK");
            Send("DOWN", 1, 0);
            Assert.Equal(20, renderer.CurrentSelection.MenuID);
            // 0.3 s is short of the 0.4 s repeat delay, so the held DOWN has not repeated yet.
            renderer.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(0.3)));
            Assert.Equal(20, renderer.CurrentSelection.MenuID);
            // 0.45 s in all passes the delay, so one repeat moves from 20 to 16.
            renderer.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(0.15)));
            Assert.Equal(16, renderer.CurrentSelection.MenuID);

            Send("DOWN", 0, 1);
            Send("UP", 1, 0);
            Send("UP", 0, 1);
            // The UP tap moved back to 20. With DOWN released, a full second of updates moves
            // nothing more.
            renderer.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1)));
            Assert.Equal(20, renderer.CurrentSelection.MenuID);
        }

        [Theory]
        [InlineData("player")]
        [InlineData("analog")]
        [InlineData("disposed")]
        public void InputShutOutOfTheMenuMovesNothing(string how)
        {
            // Each case shuts input out in a different way: control off for player 0, analog input
            // off so the stick is ignored, or the renderer disposed.
            if (how == "player")
                renderer.setPlayerControl(PlayerIndex.One, false);
            else if (how == "analog")
                renderer.AllowAnalog = false;
            else
                renderer.Dispose();

            Send("A1_Y", -0.9f, 0f);
            // The selection stays on item 1, the root's first item.
            Assert.Equal(1, renderer.CurrentSelection.MenuID);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DropItemsAddedOneByOneFireTheirHandlerOnce(bool navArray)
        {
            Menu top = new Menu("Top");
            Menu_DropList look = new Menu_DropList("Look", new Menu_DropList.DropItem[0], top);
            int fired = 0;
            // Three items are added one at a time, through the single-navigation or the array
            // overload, all with the same counting handler.
            for (int id = 21; id <= 23; id++)
            {
                Menu_DropList.DropItem item = new Menu_DropList.DropItem { name = "Mode", id = id };
                if (navArray)
                    look.addDropItem(item, (m, nav, player) => fired++, new[] { Menu.Navigation.OK });
                else
                    look.addDropItem(item, (m, nav, player) => fired++, Menu.Navigation.OK);
            }

            renderer.MyMenu = top;
            // The first OK opens the list and the second picks item 21. Exactly one count then
            // shows that the later additions attached no extra calls.
            Tap("OK", "OK");
            Assert.Equal(21, look.SelectedItem.MenuID);
            Assert.Equal(1, fired);
        }

        [Fact]
        public void CommentsTextAndATextInputWithoutDefaultLoad()
        {
            // A null handler is allowed when only the tree's shape is checked.
            Menu loaded = XMLMenuLoader.loadFromXML("Data/LoaderComments.menu", null);
            Menu_TextInput name = (Menu_TextInput)loaded.findMenu(96);
            Assert.Equal("Options", name.ParentMenu.Name);
            // The file gives this text input no default, so Text is empty rather than null.
            Assert.Equal("", name.Text);
        }

        [Fact]
        public void EmptyIconListHasItsSizeAndTakesIconsLater()
        {
            Menu loaded = XMLMenuLoader.loadFromXML("Data/LoaderComments.menu", null);
            Menu_IconList heads = (Menu_IconList)loaded.findMenu(30);
            // The width comes from the file, although the list starts with no icons.
            Assert.Equal(408, heads.PixelWidth);

            // Left on the empty list, then icons arrive.
            renderer.MyMenu = loaded;
            // Left on the empty list must not fail, and the first icon added then becomes current.
            Tap("LEFT");
            heads.addIconItem(new Menu_IconList.IconItem { Name = "Cap" });
            heads.addIconItem(new Menu_IconList.IconItem { Name = "Helmet" });
            Assert.Equal("Cap", heads.CurrentName);

            // Cleared while on the second icon, then fewer icons than before.
            Tap("RIGHT");
            // The cursor sat on index 1. After the clear, the one new icon must still be current,
            // so the index comes back in range.
            heads.clearIconItems();
            heads.addIconItem(new Menu_IconList.IconItem { Name = "Beanie" });
            Assert.Equal("Beanie", heads.CurrentName);
        }

        [Fact]
        public void RootOtherThanMenuSetGivesNull()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<Menu><Menu id=\"1\" name=\"Play\"/></Menu>");
            try
            {
                // A root other than MenuSet gives null rather than an exception.
                Assert.Null(XMLMenuLoader.loadFromXML(file, null));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}

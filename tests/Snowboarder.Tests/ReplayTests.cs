using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Elnevo.Storage;
using Elnevo.UI;
using Elnevo.Utilities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using Xunit;

namespace Snowboarder.Tests
{
    // Instant replay, saving a replay, the saved-replay list, and score sharing (jobs 8, 9, 10, 13).
    [Collection("Game")]
    public class ReplayTests
    {
        readonly GameFixture game;

        public ReplayTests(GameFixture fixture) { game = fixture; }

        MainGameScene Scene { get { return game.Get<MainGameScene>("splineScene"); } }
        T Field<T>(string name) { return GameFixture.Get<T>(Scene, name); }
        MenuRenderer Menus { get { return game.Get<MenuRenderer>("menuRenderer"); } }
        Menu Selected { get { return Menus.CurrentSelection; } }
        string StorageFolder { get { return game.Get<StorageManager>("storageManager").Path; } }
        string[] SavedReplays { get { return Directory.GetFiles(StorageFolder, "*.replay"); } }

        static object Call(object owner, string method, params object[] args)
        {
            return owner.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(owner, args);
        }

        // Steps until no screen transition or menu move is running.
        void Settle()
        {
            FieldInfo busy = typeof(Transitioner).GetField("_InTransition", BindingFlags.Static | BindingFlags.NonPublic);
            Assert.True(game.StepUntil(() => !(bool)busy.GetValue(null) && !game.Get<bool>("_transitioning")));
        }

        // Moves the cursor up or down to the item whose name starts so, and presses OK on it.
        void Choose(string name)
        {
            Settle();
            // The next menu may come up a few frames after the last one's transition.
            Menu parent = null;
            int target = -1;
            Assert.True(game.StepUntil(() =>
            {
                parent = GameFixture.Get<Menu>(Menus, "mSelectedMenu");
                for (target = parent == null ? -1 : parent.ChildCount - 1; target >= 0 && !parent.getChildAt(target).Name.StartsWith(name); target--) ;
                return target >= 0;
            }, 300), name + " is on no menu");
            // On a slow machine one frame outlasts the 0.4 s repeat delay and a press moves twice;
            // the delay is lifted while the cursor moves.
            FieldInfo delay = typeof(MenuRenderer).GetField("mPadInitialRepeat", BindingFlags.Instance | BindingFlags.NonPublic);
            object repeat = delay.GetValue(Menus);
            delay.SetValue(Menus, float.MaxValue);
            for (int i = 0; i < 30 && !Selected.Name.StartsWith(name); i++)
                game.Press(GameFixture.Get<int>(Menus, "mHilightedMenu") < target ? "D_DOWN" : "D_UP");
            delay.SetValue(Menus, repeat);
            Assert.True(Selected.Name.StartsWith(name), name + " not reached in " + parent.Name + ": at " + Selected.Name);
            game.Press("A");
        }

        // From the main menu into the first easy level with the default rider, past its intro, riding.
        void PlayFirstLevel()
        {
            Choose("Play");
            Choose("Easy");
            Assert.True(game.StepUntil(() => game.Get<bool>("inScenePreview")));
            Settle();
            game.Press("A");
            Choose("Play!");
            Assert.True(game.StepUntil(() => game.Get<object>("oneShotAButton") != null));
            game.Press("A");
            Assert.True(game.StepUntil(() => Scene.Enabled));
            game.Press("A");
            Assert.True(game.StepUntil(() => !Field<bool>("_InIntro")));
        }

        // From the instant replay of a run: Done restarts the level, and the pause menu exits it.
        void LeaveRunFromReplay()
        {
            game.Press("START");
            Choose("Done");
            Assert.True(game.StepUntil(() => Field<bool>("_GameRecording")));
            Settle();
            game.Press("START");
            Choose("Exit To Menu");
            game.Press("A");
            Assert.True(game.AtMainMenu());
        }

        [Fact]
        public void InstantReplayPlaysChangesSpeedScrubsAndRewinds()
        {
            PlayFirstLevel();
            game.Frames(60);
            game.Press("START");
            Choose("View Replay");
            Assert.False(Field<bool>("_GameRecording"));
            Assert.Equal(0f, Field<float>("_GameTime"));
            Assert.True(Field<float>("_GameTimeDur") > 1f);

            // OK plays at normal speed; the bumpers step the speed by one, the triggers ramp it.
            game.Press("A");
            Assert.Equal(1f, Field<float>("_PlaybackSpeed"));
            Assert.True(Field<float>("_GameTime") > 0f);
            game.Press("RB");
            Assert.Equal(2f, Field<float>("_PlaybackSpeed"));
            game.Press("LB");
            game.Press("LB");
            Assert.Equal(0f, Field<float>("_PlaybackSpeed"));
            game.Press("RT");
            Assert.Equal(1f, Field<float>("_PlaybackSpeed"));
            game.Press("LT");
            Assert.Equal(0f, Field<float>("_PlaybackSpeed"));

            // A stick turned round scrubs: how fast it turns sets the speed.
            game.Press("A");
            game.Frames(10);
            float before = Field<float>("_GameTime");
            foreach (Vector2 p in new[] { new Vector2(1, 0), new Vector2(0, 1), new Vector2(-1, 0), new Vector2(0, -1), new Vector2(1, 0) })
            {
                game.Pad.Set("LS_X", p.X);
                game.Pad.Set("LS_Y", p.Y);
                game.Frames(1);
            }
            Assert.True(Field<bool>("_ReplayScrub"));
            Assert.NotEqual(before, Field<float>("_GameTime"));
            game.Pad.Set("LS_X", 0);
            game.Pad.Set("LS_Y", 0);

            // RESET_REPLAY goes back to the start; REPLAY_HUD_TOGGLE fades the HUD out and in,
            // each fade in about a second.
            game.Press("X");
            Assert.Equal(0f, Field<float>("_GameTime"));
            game.Press("Y");
            Assert.True(game.StepUntil(() => Field<float>("_ReplayHUDAlpha") == 0f));
            game.Press("Y");
            Assert.True(game.StepUntil(() => Field<float>("_ReplayHUDAlpha") == 1f));

            // PAUSE opens Replay.menu (with Save Replay for a run of this session); Resume goes on.
            game.Press("START");
            Assert.True(Field<bool>("_Paused"));
            Assert.Equal(3, GameFixture.Get<Menu>(Menus, "mSelectedMenu").ChildCount);
            Choose("Resume");
            Assert.False(Field<bool>("_Paused"));

            LeaveRunFromReplay();
        }

        [Fact]
        public void SavedReplayIsListedPlayedAndDeleted()
        {
            foreach (string old in SavedReplays)
                File.Delete(old);
            PlayFirstLevel();
            game.Frames(40);
            game.Press("START");
            Choose("View Replay");

            // A typed name of one character is refused: a message, and nothing written.
            game.Press("START");
            Choose("Save Replay");
            Settle();
            ((Menu_TextInput)Selected).Text = "A";
            game.Press("A");
            Choose("Save!");
            Assert.True(game.Game.messageBox.Visible);
            Assert.Equal("Please enter a longer name!", GameFixture.Get<string>(game.Game.messageBox, "_Message"));
            game.Frames(30);
            Assert.Empty(SavedReplays);
            game.Press("A");

            // The menu's default name through the keyboard; Save! writes the replay file.
            game.Press("START");
            Choose("Save Replay");
            Choose("Name");
            Choose("Save!");
            Assert.True(game.StepUntil(() => SavedReplays.Length == 1));
            Settle();
            string file = SavedReplays[0];
            using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
            {
                Assert.Equal(1, reader.ReadInt32());
                Assert.Equal("New Replay", reader.ReadString());
                Assert.Equal("Easy/01_First_Run.xml", reader.ReadString());
            }
            float recorded = Field<float>("_GameTimeDur");
            LeaveRunFromReplay();

            // Main menu 3 lists it; OK plays it through loadReplay, with no Save in its menu.
            Choose("Replays");
            Assert.True(game.StepUntil(() => game.Get<bool>("inRepayMenu")));
            Choose("New Replay");
            Assert.True(game.StepUntil(() => Scene.Enabled && Field<bool>("_NativeReplay")));
            Assert.False(Field<bool>("_GameRecording"));
            Assert.Equal(recorded, Field<float>("_GameTimeDur"));
            Settle();
            game.Press("A");
            Assert.True(Field<float>("_GameTime") > 0f);
            game.Press("START");
            Assert.Equal(2, GameFixture.Get<Menu>(Menus, "mSelectedMenu").ChildCount);
            Choose("Done");
            Assert.True(game.AtMainMenu());

            // DELETE_REPLAY asks first, then deletes the file and lists what is left.
            Choose("Replays");
            Assert.True(game.StepUntil(() => game.Get<bool>("inRepayMenu")));
            Settle();
            game.Press("Y");
            Assert.Equal("Really delete this replay?", GameFixture.Get<string>(game.Game.messageBox, "_Message"));
            game.Press("A");
            Assert.False(File.Exists(file));
            Assert.Equal(1, GameFixture.Get<Menu>(Menus, "mSelectedMenu").ChildCount);
            game.Press("A");
            Choose("Back");
            Assert.True(game.AtMainMenu());
        }

        [Fact]
        public void ReplayCatapultTextAndPickupBlocksReadBackAsWritten()
        {
            // The game's own level scene, loaded while it is off; saveReplay writes the blocks in
            // the order _loadReplayVersion1_0 reads them.
            MainGameScene scene = Scene;
            scene.loadScene("Unique/95_Everything.xml", FileFinder.getFullPathTo("Content/Ragdoll/a_Standard.ragsprite"), "Content/Ragdoll/HEAD-A-MAN01a.pixelsprite", 0, 1, 1);
            try
            {
                Catapult catapult = Field<List<Catapult>>("_Catapults")[0];
                TextKeyframe text = new TextKeyframe();
                text._text = "NICE JUMP! +120";
                text._pos = new Vector2(640, 250);
                text._scale = new Vector2(3, 3);
                text._life = 2;
                text._color = Color.GreenYellow;
                Field<List<TextKeyframe>>("_addedText").Add(text);
                typeof(GameScene).GetField("_GrabbedPickup", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(scene, 1);
                scene.addKeyframe(1.5f, true);
                catapult.addKeyframe(2.0f, true);

                MemoryStream stream = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(stream);
                scene.saveReplay(writer);
                catapult.saveReplay(writer);
                stream.Position = 0;
                BinaryReader reader = new BinaryReader(stream);
                Assert.Equal((int)ReplayObjectType.ScreenTexts, reader.ReadInt32());
                stream.Position = 0;

                scene.clearKeyframes();
                catapult.clearKeyframes();
                float last = 0;
                Assert.True(scene.loadReplay(reader, ref last));
                Assert.True(catapult.loadReplay(reader, ref last));
                Assert.Equal(stream.Length, stream.Position);
                Assert.Equal(2.0f, last);

                TextKeyframe back = Field<SortedList<float, List<TextKeyframe>>>("_TextKeyframes")[1.5f][0];
                Assert.Equal(text._text, back._text);
                Assert.Equal(text._pos, back._pos);
                Assert.Equal(Color.GreenYellow, back._color);
                Assert.Equal(1, Field<SortedList<float, int>>("_PickupKeyframes")[1.5f]);

                // Played back past the grab, the second rocket is gone and the text is on screen.
                scene.setPlaybackTime(1.6f);
                List<PixelSpriteNode> pickups = Field<List<PixelSpriteNode>>("_Pickups");
                Assert.True(pickups[0].Visible);
                Assert.False(pickups[1].Visible);
                Assert.Contains(Field<ScreenText[]>("_ScreenTexts"), t => t.Life > 0);
            }
            finally
            {
                scene.unloadScene();
            }
            Assert.True(game.AtMainMenu());
        }

        [Fact]
        public void ScoreShareWaitsForALiveGamerWhileRunning()
        {
            // Started when the storage device was chosen; with nobody on Live it cools down and
            // tries again, never holding a session.
            ScoreShare share = game.Get<ScoreShare>("_scoreShare");
            Assert.True(GameFixture.Get<bool>(share, "_Running"));
            Assert.True(SpinWait.SpinUntil(() => GameFixture.Get<int>(share, "_coolDownMS") > 0, 2000));
            Assert.True(GameFixture.Get<Thread>(share, "_Thread").IsAlive);
            Assert.Null(GameFixture.Get<NetworkSession>(share, "_NetSession"));
            Assert.True(game.AtMainMenu());
        }

        [Fact]
        public void ScoreShareSendsTheGlobalTableFiveAPacketAndMergesWhatArrives()
        {
            // Two local profiles in one session stand for the two machines.
            SignedInGamer a = new SignedInGamer("ShareA", PlayerIndex.Three), b = new SignedInGamer("ShareB", PlayerIndex.Four);
            SignedInGamer.signIn(a);
            SignedInGamer.signIn(b);
            HighScores scores = HighScores.Instance;
            try
            {
                NetworkSession session = NetworkSession.Create(NetworkSessionType.PlayerMatch, 4, 8, 0, null);
                LocalNetworkGamer sender = null, receiver = null;
                foreach (LocalNetworkGamer g in session.LocalGamers)
                {
                    if (g.Gamertag == "ShareA") sender = g;
                    if (g.Gamertag == "ShareB") receiver = g;
                }

                scores.clearGlobal();
                for (int i = 0; i < 7; i++)
                    scores.AddScoreGlobal("Easy/ride2.xml", 100 * i, "P" + i);
                ScoreShare from = new ScoreShare(), to = new ScoreShare();
                Call(from, "_sendNextPacket", sender);
                Call(from, "_sendNextPacket", sender);

                // The sender's own copies are turned away; the other gamer's merge into the table.
                scores.clearGlobal();
                while (sender.IsDataAvailable)
                    Call(to, "_readPacket", sender);
                Assert.False(to.ScoresReceived);
                int packets = 0;
                for (; receiver.IsDataAvailable; packets++)
                    Call(to, "_readPacket", receiver);
                Assert.Equal(2, packets);
                Assert.True(to.ScoresReceived);
                List<HighScores.HighScoreTables.Entry> table = scores.GlobalScores.Tables["Easy/ride2.xml"];
                Assert.Equal(7, table.Count);
                Assert.Contains(table, e => e.Name == "P6" && e.Score == 600);
            }
            finally
            {
                scores.clearGlobal();
                List<SignedInGamer> signedIn = GameFixture.Get<List<SignedInGamer>>(Gamer.SignedInGamers, "_Gamers");
                signedIn.Remove(a);
                signedIn.Remove(b);
            }
        }
    }
}

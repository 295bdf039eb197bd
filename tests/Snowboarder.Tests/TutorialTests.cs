using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using Elnevo.UI;
using Elnevo.Utilities;
using Microsoft.Xna.Framework;
using Xunit;

namespace Snowboarder.Tests
{
    [Collection("Game")]
    public class TutorialTests
    {
        readonly GameFixture game;

        public TutorialTests(GameFixture fixture) { game = fixture; }

        static XmlElement Xml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        object Tutorial { get { return game.Get<object>("tutorialScene"); } }
        string Text { get { return GameFixture.Get<object>(Tutorial, "_showingText").ToString(); } }
        int Step { get { return GameFixture.Get<int>(Tutorial, "_CurrentStep"); } }

        string MenuTitle()
        {
            object renderer = game.Get<object>("menuRenderer");
            Menu menu = GameFixture.Get<Menu>(renderer, "mSelectedMenu");
            return ((GameComponent)renderer).Enabled && menu != null ? menu.getDisplayText() : null;
        }

        // Main menu 2 opens the series menu (once the screen transition is over).
        void OpenSeriesMenu()
        {
            Assert.True(game.AtMainMenu());
            FieldInfo busy = typeof(Transitioner).GetField("_InTransition", BindingFlags.Static | BindingFlags.NonPublic);
            Assert.True(game.StepUntil(() => !(bool)busy.GetValue(null)));
            object renderer = game.Get<object>("menuRenderer");
            Menu main = GameFixture.Get<Menu>(renderer, "mSelectedMenu");
            int tutorial = 0;
            while (main.getChildAt(tutorial).MenuID != 2)
                tutorial++;
            for (int i = 0; i < 8 && GameFixture.Get<int>(renderer, "mHilightedMenu") != tutorial; i++)
                game.Press(GameFixture.Get<int>(renderer, "mHilightedMenu") > tutorial ? "D_UP" : "D_DOWN");
            game.Press("A");
            Assert.True(game.StepUntil(() => MenuTitle() == "Choose A Tutorial" && !game.Get<bool>("_transitioning"), 200));
            Assert.Equal(-1, Step);
        }

        // The pause menu's Exit Tutorial returns to the main menu.
        void ExitTutorial()
        {
            game.Press("START");
            Assert.Equal("PAUSED", MenuTitle());
            game.Press("D_DOWN");
            game.Press("D_DOWN");
            game.Press("A");
            Assert.True(game.AtMainMenu());
        }

        // Balance shows its first step's pretext, RB (TUT_OK) dismisses it, holding the riding
        // stance passes the step, and RB on its posttext shows the next step's pretext.
        [Fact]
        public void TutorialStepPassesAndTheNextIsShown()
        {
            OpenSeriesMenu();
            game.Press("A");
            Assert.Equal(0, Step);
            Assert.Equal("PreText", Text);
            game.Press("RB");
            Assert.Equal("None", Text);
            Assert.True(game.StepUntil(() => Text == "PostText", 300));
            Assert.Equal(0, Step);
            game.Press("RB");
            Assert.Equal(1, Step);
            Assert.Equal("PreText", Text);
            ExitTutorial();
        }

        // Steps of the test's own in place of the tutorial's (any pose matches a MatchPose with no
        // RagdollPose): a last requirement with no posttext passes its step on; RB on the posttext
        // of a step's first requirement shows its second one's pretext, in the same step; RB on
        // the fail restarts a step whose first requirement has no pretext, with no text up.
        [Fact]
        public void OwnStepsGoOnThroughEachRequirementAndRestartAfterAFail()
        {
            OpenSeriesMenu();
            List<TutorialScene.TutorialStep> steps = GameFixture.Get<List<TutorialScene.TutorialStep>>(Tutorial, "_TutorialSteps");
            steps[0] = new TutorialScene.TutorialStep(Xml("<TutorialStep spawn=\"5 1.3\" lockBoard=\"1\"><MatchPose duration=\"0.5\"/></TutorialStep>"));
            steps[1] = new TutorialScene.TutorialStep(Xml("<TutorialStep spawn=\"5 1.3\" lockBoard=\"1\"><MatchPose posttext=\"Held.\" duration=\"0.5\"/>" +
                "<Trigger pretext=\"Wait.\" triggername=\"Nowhere\" timelimit=\"0.5\"/></TutorialStep>"));

            game.Press("A");
            Assert.Equal(0, Step);
            Assert.Equal("None", Text);
            Assert.True(game.StepUntil(() => Step == 1, 300));
            Assert.True(game.StepUntil(() => Text == "PostText", 300));
            game.Press("RB");
            Assert.Equal(1, Step);
            Assert.Equal("PreText", Text);
            game.Press("RB");
            Assert.True(game.StepUntil(() => Text == "Fail", 300));
            game.Press("RB");
            Assert.Equal(1, Step);
            Assert.Equal("None", Text);
            ExitTutorial();
        }

        // MatchPose on the rider of a small level: out of the pose the time limit fails it; held
        // within the threshold for the duration it passes; with immediateFail, leaving a matched
        // pose fails at once.
        [Fact]
        public void MatchPosePassesWhenHeldAndFailsOnTimeOrLeaving()
        {
            SlopeScene scene = new SlopeScene(game.Game);
            scene.Initialize();
            scene.loadScene("Slope.xml", FileFinder.getFullPathTo("Content/Ragdoll/Standard.ragsprite"), "Content/Ragdoll/HEAD-A-MAN01a.pixelsprite", 0, 1, 1);
            try
            {
                string reach = File.ReadAllText(FileFinder.getFullPathTo("Data/Reach.pose"));
                reach = reach.Substring(reach.IndexOf("<RagdollPose"));
                XmlElement xml = Xml("<MatchPose duration=\"0.5\" threshold=\"5\" timelimit=\"2\" immediateFail=\"1\">" + reach + "</MatchPose>");
                RagdollPose pose = new RagdollPose();
                pose.load(FileFinder.getFullPathTo("Data/Reach.pose"));
                Ragdoll rider = scene.Rider;
                rider.immobilizeSnowboard();

                TutorialScene.TutorialRequirement_MatchPose match = new TutorialScene.TutorialRequirement_MatchPose(xml);
                Assert.Equal(0, match.evaluatePose(rider));
                Assert.Equal(0, match.update(1.5f));
                Assert.Equal(-1, match.update(0.5f));

                Hold(scene, pose);
                match.reset();
                Assert.Equal(0, match.evaluatePose(rider));
                Assert.Equal(0, match.update(0.3f));
                Assert.Equal(1, match.update(0.3f));

                match.reset();
                Assert.Equal(0, match.evaluatePose(rider));
                Hold(scene, rider.BasePose);
                Assert.Equal(-1, match.evaluatePose(rider));
            }
            finally
            {
                scene.unloadScene();
            }
        }

        static void Hold(SlopeScene scene, RagdollPose pose)
        {
            for (int i = 0; i < 200; i++)
            {
                scene.World.Step(0.01f, 25, 25);
                scene.Rider.update(0.01f);
                scene.Rider.setGoalPose(pose);
            }
        }

        // A landed jump is judged once the delay has run: flips exactly, airtime and style at least.
        [Theory]
        [InlineData(1.0f, 1, 60, 1)]
        [InlineData(1.0f, 2, 60, -1)]
        [InlineData(0.4f, 1, 60, -1)]
        [InlineData(1.0f, 1, 40, -1)]
        public void JumpIsJudgedAfterTheDelay(float airtime, int flips, int style, int verdict)
        {
            TutorialScene.TutorialRequirement_Jump jump = new TutorialScene.TutorialRequirement_Jump(Xml(
                "<Jump><Flips value=\"1\"/><Airtime value=\"0.5\"/><Style value=\"50\"/><Delay value=\"1\"/></Jump>"));
            Assert.Equal(0, jump.evaluateJump(airtime, flips, style));
            // Only the first landing counts.
            Assert.Equal(0, jump.evaluateJump(1.0f, 1, 60));
            Assert.Equal(0, jump.update(0.6f));
            Assert.Equal(verdict, jump.update(0.6f));
        }

        // Pickup and Trigger pass on their own pickup id or trigger name (an unnamed trigger
        // passes any), ignore others, and fail when the time limit runs out.
        [Fact]
        public void PickupAndTriggerPassOnTheirOwnAndFailOnTime()
        {
            TutorialScene.TutorialRequirement_Pickup pickup = new TutorialScene.TutorialRequirement_Pickup(Xml("<Pickup pickupid=\"16\" timelimit=\"2\"/>"));
            Assert.Equal(0, pickup.evaluateGotPickup(3));
            Assert.Equal(1, pickup.evaluateGotPickup(16));
            Assert.Equal(0, pickup.update(1.5f));
            Assert.Equal(-1, pickup.update(0.5f));

            TutorialScene.TutorialRequirement_Trigger trigger = new TutorialScene.TutorialRequirement_Trigger(Xml("<Trigger triggername=\"Finish\" timelimit=\"2\"/>"));
            Assert.Equal(0, trigger.evaluateHitTrigger("FirstMarker", 1));
            Assert.Equal(1, trigger.evaluateHitTrigger("Finish", 2));
            Assert.Equal(1, trigger.evaluateHitTrigger(null, 0));
            Assert.Equal(0, trigger.update(1.5f));
            Assert.Equal(-1, trigger.update(0.5f));
        }
    }
}

using System;
using System.IO;
using System.Reflection;
using Elnevo.UI;
using Elnevo.Utilities;
using Microsoft.Xna.Framework;
using Xunit;

namespace Snowboarder.Tests
{
    // The two developer scenes of main menu > Extras, entered and left with the pad as a player
    // does, and the pose file they write and read.
    [Collection("Game")]
    public class DevSceneTests
    {
        readonly GameFixture game;

        public DevSceneTests(GameFixture fixture) { game = fixture; }

        // A press of one frame that follows an undrawn frame, so it is short as on a machine at
        // full speed: a slow drawn frame would pass the menu's 0.4 s repeat delay and move twice.
        void Tap(string control)
        {
            game.Game.SuppressDraw();
            game.Frames(1);
            game.Pad.Set(control, 1);
            game.Game.SuppressDraw();
            game.Frames(1);
            game.Pad.Set(control, 0);
            game.Frames(1);
        }

        // Moves the renderer's cursor with the pad onto the item of its current list that matches.
        void Select(string renderer, Func<Menu, bool> match)
        {
            MenuRenderer r = game.Get<MenuRenderer>(renderer);
            for (int i = 0; i < 20 && !match(r.CurrentSelection); i++)
            {
                Menu list = GameFixture.Get<Menu>(r, "mSelectedMenu");
                int at = GameFixture.Get<int>(r, "mHilightedMenu");
                int want = 0;
                while (want < list.ChildCount && !match(list.getChildAt(want)))
                    want++;
                Tap(want > at ? "D_DOWN" : "D_UP");
            }
            Assert.True(match(r.CurrentSelection));
        }

        void Select(int id) { Select("debugRenderer", m => m.MenuID == id); }

        // Main menu > Extras > the item with this id (5 poser, 6 sprite viewer).
        void OpenExtra(int id)
        {
            Assert.True(game.AtMainMenu());
            Select("menuRenderer", m => m.findMenu(id) != null);
            Tap("A");
            Select("menuRenderer", m => m.MenuID == id);
            Tap("A");
            Assert.False(game.Get<bool>("onLogoScreen"));
        }

        static float[] Goals()
        {
            RagdollPose goal = (RagdollPose)typeof(Ragdoll).GetField("_CurrentPose", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            float[] values = new float[(int)BodyPartType.BP_SIZE];
            for (int i = 0; i < values.Length; i++)
                values[i] = goal.getJointPoseValue((BodyPartType)i);
            return values;
        }

        [Fact]
        public void PoserPoseSetWithTheSlidersSavesAndLoadsBackTheSameJointGoals()
        {
            string file = FileFinder.getFullPathTo("Content/Ragdoll/DevSceneTest.pose");
            try
            {
                OpenExtra(5);
                // Head 180 + 2 steps of 5, Arm L 70 - 5; the ragdoll's goals are relative to its base pose.
                Select(1);
                Tap("D_RIGHT");
                Tap("D_RIGHT");
                Select(2);
                Tap("D_LEFT");
                float[] posed = Goals();
                Assert.Equal(10f, posed[(int)BodyPartType.BP_HEAD]);
                Assert.Equal(-5f, posed[(int)BodyPartType.BP_ARM_L]);

                // The name the on-screen keyboard would return.
                ((Menu_TextInput)game.Get<MenuRenderer>("debugRenderer").MyMenu.findMenu(96)).Text = "DevSceneTest";
                Select(97);
                Tap("A");
                Assert.True(File.Exists(file));

                Select(98);
                Tap("A");
                Assert.Equal(new float[(int)BodyPartType.BP_SIZE], Goals());

                Select(100);
                Tap("A");
                Select("debugRenderer", m => m.Name == "DevSceneTest.pose");
                Tap("A");
                Assert.Equal(posed, Goals());
                Tap("B");
                Assert.Equal(190f, ((Menu_Value)game.Get<MenuRenderer>("debugRenderer").MyMenu.findMenu(1)).Value);

                Select(99);
                Tap("A");
                Assert.True(game.AtMainMenu());
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ViewerSunEnergySetInItsMenuLightsTheScene()
        {
            OpenExtra(6);
            // The A that opened the viewer also opened its first item (Ambient's R G B): back out.
            Tap("B");
            Select(12);
            Tap("D_RIGHT");
            Tap("D_RIGHT");
            object viewer = game.Get<object>("pixelScene");
            float energy = GameFixture.Get<float>(viewer, "_SunEnergy");
            Assert.Equal(1.1f, energy, 4);
            Assert.Equal(GameFixture.Get<Color>(viewer, "_SunColor").ToVector3() * energy,
                GameFixture.Get<Microsoft.Xna.Framework.Graphics.BasicEffect>(viewer, "_BasicEffect").DirectionalLight0.DiffuseColor);

            Select(999);
            Tap("A");
            Assert.True(game.AtMainMenu());
        }

        [Fact]
        public void PoseFileWithEveryPartLoadsEachJoint()
        {
            RagdollPose pose = new RagdollPose();
            pose.load(FileFinder.getFullPathTo("Data/DevEveryPart.pose"));
            for (int i = 0; i < (int)BodyPartType.BP_SIZE; i++)
            {
                pose.getJointPose((BodyPartType)i, out float value, out float mask);
                Assert.Equal(10f * (i + 1), value);
                Assert.Equal(i % 2 == 0 ? 1f : 0.5f, mask);
            }
        }

        // A pose file names each part and gives it a value and a mask; an unknown part or a missing
        // value stops the load.
        [Theory]
        [InlineData("part=\"BP_TAIL\" value=\"5\" mask=\"1\"", typeof(IndexOutOfRangeException))]
        [InlineData("part=\"BP_HEAD\" mask=\"1\"", typeof(FormatException))]
        public void PoseFileWithAnUnknownPartOrNoValueIsRefused(string attributes, Type error)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<RagdollPose><JointPose " + attributes + "/></RagdollPose>");
            try
            {
                Assert.Throws(error, () => new RagdollPose().load(file));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}

/*
 * Checks the input layer from three sides: InputTranslator360 reading its action config and
 * reporting which actions changed, the config loader refusing bad files, and InputDispatcher
 * turning a translator's changes into broadcast messages. PanelTranslator stands in for a pad by
 * holding action values in a dictionary, so the dispatcher test can set exact values between
 * Update calls. Receivers go on the static BroadcastManager, so the dispatcher test removes them
 * in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Elnevo.Input;
using Elnevo.Messaging;
using Microsoft.Xna.Framework;
using Xunit;

namespace Snowboarder.Tests
{
    public class InputTests
    {
        // A translator over a settable control panel, reporting changes the way InputTranslator360 does.
        class PanelTranslator : InputTranslator
        {
            public Dictionary<string, float> Panel = new Dictionary<string, float>();

            public PanelTranslator() : base(null) { }

            /// <summary>
            /// Only keys whose panel value differs from the current state are reported. For each,
            /// the old value moves into LastState before CurrentState takes the new one, so a
            /// message can carry both. A key missing from CurrentState counts as 0, so setting A1_X
            /// to 0 on the first update reports nothing.
            /// </summary>
            public override List<string> updateState(GameTime time, ref InputDispatcher.InputState state)
            {
                List<string> changed = new List<string>();
                foreach (KeyValuePair<string, float> kvp in Panel)
                {
                    float oldVal = state.CurrentState.ContainsKey(kvp.Key) ? state.CurrentState[kvp.Key] : 0f;
                    if (oldVal != kvp.Value)
                    {
                        changed.Add(kvp.Key);
                        state.LastState[kvp.Key] = oldVal;
                        state.CurrentState[kvp.Key] = kvp.Value;
                    }
                }
                return changed;
            }
        }

        [Fact]
        public void ConfigNamesAreTheActionsReported()
        {
            InputTranslator360 t = new InputTranslator360("Data/Input360.xml", 0);
            InputDispatcher.InputState state = new InputDispatcher.InputState(0);
            // NOT_MAPPED is not in the config, so the translator leaves it at 1 and it is absent
            // from the changed list. That is why only the first four names are expected.
            List<string> names = new List<string> { "OK", "CANCEL", "TUT_OK", "A1_Y", "NOT_MAPPED" };
            foreach (string name in names)
                state.CurrentState[name] = 1f;

            // No pad is attached, so every mapped action reads 0 and is reported as changed.
            Assert.Equal(names.GetRange(0, 4), t.updateState(new GameTime(), ref state));
            Assert.Equal(0f, state.CurrentState["TUT_OK"]);
            Assert.Equal(1f, state.LastState["TUT_OK"]);
            // With the pad still idle, every mapped action already reads 0, so a second update
            // reports nothing.
            Assert.Empty(t.updateState(new GameTime(), ref state));
        }

        /// <summary>
        /// The first file has the wrong root element. The second maps OK twice, and the error is
        /// expected to name the duplicated action.
        /// </summary>
        [Theory]
        [InlineData("<Input360><Input name=\"OK\" controller=\"A\"/></Input360>", "not an InputConfig file")]
        [InlineData("<InputConfig><Input name=\"OK\" controller=\"A\"/><Input name=\"OK\" controller=\"B\"/></InputConfig>", "OK")]
        public void BadConfigThrows(string xml, string message)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, xml);
            try
            {
                Exception e = Assert.ThrowsAny<Exception>(() => new InputTranslator360(file, 0));
                Assert.Contains(message, e.Message);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void DispatcherBroadcastsChangedActionsOnInputCategory()
        {
            List<InputDispatcher.InputMessage> got = new List<InputDispatcher.InputMessage>();
            object input = new object(), other = new object();
            BroadcastManager.registerReceiver(input, (int)MessageCategories.Input, m => { got.Add((InputDispatcher.InputMessage)m); return false; });
            // This receiver hears every category but Input, so a message sent anywhere else fails
            // the test by throwing.
            BroadcastManager.registerReceiver(other, (int)(MessageCategories.ALL & ~MessageCategories.Input), m => throw new Exception("wrong category"));
            try
            {
                InputDispatcher dispatcher = new InputDispatcher(MenuTests.TestGame);
                PanelTranslator pad = new PanelTranslator();
                dispatcher.setTranslator(1, pad);

                pad.Panel["OK"] = 1f;
                pad.Panel["A1_X"] = 0f;
                dispatcher.Update(new GameTime());
                Assert.Single(got);
                Assert.Equal((1, "OK", 1f, 0f, true), (got[0].Player, got[0].Name, got[0].ValueFloat, got[0].OldValueFloat, got[0].ValueBool));

                // Nothing on the panel changed, so no message is sent.
                dispatcher.Update(new GameTime());
                Assert.Single(got);

                pad.Panel["OK"] = 0f;
                pad.Panel["A1_X"] = -0.5f;
                dispatcher.Update(new GameTime());
                // OK falling to 0 and A1_X moving to -0.5 each give one message, taking the count
                // from 1 to 3.
                Assert.Equal(3, got.Count);
                Assert.Equal(("OK", 0f, 1f, false), (got[1].Name, got[1].ValueFloat, got[1].OldValueFloat, got[1].ValueBool));
                // The vector joins the current values of the two actions. A1_Y was never set, so
                // it reads 0.
                Assert.Equal(new Vector2(-0.5f, 0f), dispatcher.getInputStateVector2Current(1, "A1_X", "A1_Y"));
            }
            finally
            {
                BroadcastManager.removeReceiver(input);
                BroadcastManager.removeReceiver(other);
            }
        }
    }
}

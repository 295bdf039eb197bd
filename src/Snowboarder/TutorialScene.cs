using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Box2DX.Common;
using Box2DX.Collision;
using Box2DX.Dynamics;

using Elnevo;
using Elnevo.Audio;
using Elnevo.Graphics;
using Elnevo.Messaging;
using Elnevo.Utilities;
using Elnevo.Input;
using Elnevo.Physics;
using Elnevo.UI;


namespace Snowboarder
{
    /// <summary>
    /// Tutorial mode scene. Steps come from steps.xml in document order, and each Series node
    /// records the step index where that series starts.
    /// </summary>
    class TutorialScene : GameScene
    {
        /// <summary>
        /// Which overlay text is up. Any value other than None stops physics updates (see
        /// _allowPhysicsUpdate) until the player dismisses it.
        /// </summary>
        public enum ShowingText
        {
            None = 0,
            PreText = 1,
            PostText = 2,
            Fail = 3
        }

        /// <summary>
        /// Base for one goal inside a step. Every evaluate method returns 1 for done, -1 for failed
        /// and anything else to keep going. The defaults return 0, so a subclass only reacts to the
        /// events it overrides.
        /// </summary>
        public abstract class TutorialRequirement
        {
            #region members_and_properties

            private bool _hasPreText;
            /// <summary>
            /// Gets whether this tutorial has pretext.
            /// </summary>
            public bool HasPreText
            {
                get { return _hasPreText; }
            }

            private string _preText;
            /// <summary>
            /// Gets the PreText for this Requirement.
            /// </summary>
            public string PreText
            {
                get { return _preText; }
            }

            private bool _hasPostText;
            /// <summary>
            /// Gets whether this tutorial has PostText.
            /// </summary>
            public bool HasPostText
            {
                get { return _hasPostText; }
            }

            private string _postText;
            /// <summary>
            /// Gets the PostText for this Requirement.
            /// </summary>
            public string PostText
            {
                get { return _postText; }
            }

            #endregion members_and_properties


            #region construct_destruct

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="xmlData">XmlElement containing requirement data.</param>
            public TutorialRequirement(System.Xml.XmlElement xmlData)
            {
                // Text is optional per requirement. When an attribute is absent the Has flag stays
                // false and the string stays null, and the step checks the flag before showing
                // anything.
                if (xmlData.HasAttribute("pretext"))
                {
                    _hasPreText = true;
                    _preText = xmlData.GetAttribute("pretext");
                }

                if (xmlData.HasAttribute("posttext"))
                {
                    _hasPostText = true;
                    _postText = xmlData.GetAttribute("posttext");
                }
            }

            #endregion construct_destruct


            #region methods

            /// <summary>
            /// Called each update with the current pose of the ragdoll.
            /// </summary>
            /// <param name="ragdoll">Ragdoll to evaluate.</param>
            /// 
            /// <returns>1 for completed, -1 for failed, any other value implies continue.</returns>
            public virtual int evaluatePose(Ragdoll ragdoll)
            {
                return 0;
            }

            /// <summary>
            /// Called when the player lands from a jump.
            /// </summary>
            /// <param name="airtime">Airtime in seconds.</param>
            /// <param name="flips">Number of flips.</param>
            /// <param name="stylePoints">Style points.</param>
            /// 
            /// <returns>1 for completed, -1 for failed, any other value implies continue.</returns>
            public virtual int evaluateJump(float airtime, int flips, int stylePoints)
            {
                return 0;
            }

            /// <summary>
            /// Called when the player picks up a pickup.
            /// </summary>
            /// <param name="pickupType">ID of pickup.</param>
            /// 
            /// <returns>1 for completed, -1 for failed, any other value implies continue.</returns>
            public virtual int evaluateGotPickup(int pickupType)
            {
                return 0;
            }

            /// <summary>
            /// Called when the player hits a TriggerShape.
            /// </summary>
            /// <param name="name">TriggerShape key.</param>
            /// <param name="id">TriggerShape ID.</param>
            /// 
            /// <returns>1 for completed, -1 for failed, any other value implies continue.</returns>
            public virtual int evaluateHitTrigger(string name, int id)
            {
                return 0;
            }

            /// <summary>
            /// Called each update.
            /// </summary>
            /// <returns>1 for completed, -1 for failed, any other value implies continue.</returns>
            public virtual int update(float elapsed)
            {
                return 0;
            }

            /// <summary>
            /// Called to reset the requirement to its initial state.
            /// </summary>
            public virtual void reset()
            {
            }

            #endregion methods


            #region helper_methods
            #endregion helper_methods

        }


        /// <summary>
        /// Passes once the ragdoll stays inside the pose threshold for the duration. It fails when
        /// the time limit runs out, or, with immediateFail set, as soon as the ragdoll drifts out
        /// of a pose it had matched.
        /// </summary>
        public class TutorialRequirement_MatchPose : TutorialRequirement
        {
            private RagdollPose _goalPose;
            private float _goalTime = 1.0f;
            /// <summary>
            /// A negative value means not currently matching. A non-negative value is the time left
            /// to hold the pose.
            /// </summary>
            private float _goalTimer = -1.0f;
            private float _matchThreshold = 3.0f;
            private float _maxTime;
            private float _totalTime = 0.0f;
            private bool _immediateFail = false;


            #region construct_destruct

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="xmlData">XmlElement containing requirement data.</param>
            public TutorialRequirement_MatchPose(System.Xml.XmlElement xmlData)
                : base(xmlData)
            {
                _goalTime = XmlValueParser.parseFloat(xmlData, "duration", 1.0f);
                _matchThreshold = XmlValueParser.parseFloat(xmlData, "threshold", 3.0f);
                // The default time limit of 999 seconds means there is in practice no limit.
                _maxTime = XmlValueParser.parseFloat(xmlData, "timelimit", 999.0f);

                if (xmlData.HasAttribute("immediateFail"))
                    _immediateFail = XmlValueParser.parseBool(xmlData, "immediateFail", false);

                _goalPose = new RagdollPose();
                // Only the first RagdollPose child counts, and any later ones are ignored. With
                // none, the goal stays a default-constructed RagdollPose.
                foreach (System.Xml.XmlElement ele in xmlData.ChildNodes)
                {
                    if (ele.Name == "RagdollPose")
                    {
                        _goalPose.load(ele);
                        break;
                    }
                }
            }

            #endregion construct_destruct


            #region methods

            /// <summary>
            /// Called each update with the current pose of the ragdoll.
            /// </summary>
            /// <param name="ragdoll">Ragdoll to evaluate.</param>
            /// 
            /// <returns>1 for completed, -1 for failed, any other value implies continue.</returns>
            public override int evaluatePose(Ragdoll ragdoll)
            {
                // The sign of the compare result is dropped, so only the size of the difference
                // counts against the threshold.
                float diff = Math.Abs(ragdoll.poseCompare(ref _goalPose));

                if (diff < _matchThreshold)
                {
                    // Check to see if this is the first time inside the threshold.
                    if (_goalTimer < 0.0f)
                        _goalTimer = _goalTime;
                }
                else
                {
                    // If we've left the threshold, check to see if we're supposed to immediately fail.
                    if (_goalTimer >= 0.0f)
                    {
                        if (_immediateFail)
                            return -1;
                    }

                    _goalTimer = -1.0f;
                }

                return 0;
            }

            /// <summary>
            /// Called each update.
            /// </summary>
            /// <returns>1 for completed, -1 for failed, any other value implies continue.</returns>
            public override int update(float elapsed)
            {
                // A timer at exactly 0 is not counted down here. Once a match finishes, 1 has
                // already been returned and the step moves on.
                if (_goalTimer > 0.0f)
                {
                    _goalTimer -= elapsed;
                    if (_goalTimer <= 0.0f)
                        return 1;
                }

                // The time limit keeps running whether or not the pose is matched, and it still
                // counts while holding. For example, with a 5 s limit and 1 s of holding from 4.5
                // s, the attempt fails at 5 s.
                _totalTime += elapsed;
                if (_totalTime >= _maxTime)
                    return -1;

                return 0;
            }

            /// <summary>
            /// Called to reset the requirement to its initial state.
            /// </summary>
            public override void reset()
            {
                _totalTime = 0.0f;
                _goalTimer = -1.0f;
            }

            #endregion methods
        }


        /// <summary>
        /// Judges one landed jump against optional flip, airtime and style goals. The verdict is
        /// held back by the landing delay so the rider sees the landing before the result.
        /// </summary>
        public class TutorialRequirement_Jump : TutorialRequirement
        {
            private int _flips = 1;
            private float _airtime = 1.0f;
            private int _style = 50;
            private bool _flipsRequired;
            private bool _airtimeRequired;
            private bool _styleRequired;
            private float _landDelay = 1.5f;
            private float _landTimer = -1.0f;
            /// <summary>
            /// 0 means no landing judged yet. Otherwise it holds the pending verdict, 1 or -1,
            /// until the delay runs out.
            /// </summary>
            private int _landRet;


            #region construct_destruct

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="xmlData">XmlElement containing requirement data.</param>
            public TutorialRequirement_Jump(System.Xml.XmlElement xmlData)
                : base(xmlData)
            {
                // Only the criteria with a child element are checked. A Jump with no criteria
                // succeeds on any landing.
                foreach (System.Xml.XmlElement ele in xmlData.ChildNodes)
                {
                    if (ele.Name == "Flips")
                    {
                        _flipsRequired = true;
                        _flips = XmlValueParser.parseInt(ele, "value", 1);
                    }
                    else if (ele.Name == "Airtime")
                    {
                        _airtimeRequired = true;
                        _airtime = XmlValueParser.parseFloat(ele, "value", 1.0f);
                    }
                    else if (ele.Name == "Style")
                    {
                        _styleRequired = true;
                        _style = XmlValueParser.parseInt(ele, "value", 50);
                    }
                    else if (ele.Name == "Delay")
                    {
                        _landDelay = XmlValueParser.parseFloat(ele, "value", 1.5f);
                    }
                }
            }

            #endregion construct_destruct


            #region methods

            /// <summary>
            /// Called when the player lands from a jump.
            /// </summary>
            /// <param name="airtime">Airtime in seconds.</param>
            /// <param name="flips">Number of flips.</param>
            /// <param name="stylePoints">Style points.</param>
            /// 
            /// <returns>1 for completed, -1 for failed, any other value implies continue.</returns>
            public override int evaluateJump(float airtime, int flips, int stylePoints)
            {
                // Only the first landing after a reset is judged, and later landings are ignored
                // until reset clears _landRet.
                if (_landRet == 0)
                {
                    // Flips must match exactly, while airtime and style are minimums. For example,
                    // with a goal of 1 flip, landing 2 flips fails.
                    bool success = (_flipsRequired) ? flips == _flips : true;
                    success = (success && _airtimeRequired) ? airtime >= _airtime : success;
                    success = (success && _styleRequired) ? stylePoints >= _style : success;

                    _landRet = (success) ? 1 : -1;
                    _landTimer = _landDelay;
                }

                // The verdict is never returned from here. It comes out of update once the delay
                // has passed.
                return 0;
            }

            /// <summary>
            /// Called each update.
            /// </summary>
            /// <returns>1 for completed, -1 for failed, any other value implies continue.</returns>
            public override int update(float elapsed)
            {
                if (_landRet != 0)
                {
                    _landTimer -= elapsed;
                    if (_landTimer <= 0.0f)
                        return _landRet;
                }

                return 0;
            }

            /// <summary>
            /// Called to reset the requirement to its initial state.
            /// </summary>
            public override void reset()
            {
                // _landTimer is not cleared here, but it is reloaded on the next landing before it
                // is used.
                _landRet = 0;
            }

            #endregion methods
        }


        /// <summary>
        /// Completes when a pickup with the configured ID is collected, with an optional time
        /// limit.
        /// </summary>
        public class TutorialRequirement_Pickup : TutorialRequirement
        {
            private int _PickupID = 16; // Default to rocket pickup.
            private float _MaxTime = -1;
            private float _Timer;


            #region construct_destruct

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="xmlData">XmlElement containing requirement data.</param>
            public TutorialRequirement_Pickup(System.Xml.XmlElement xmlData)
                : base(xmlData)
            {
                _PickupID = XmlValueParser.parseInt(xmlData, "pickupid", 16);
                // A time limit of zero or less, including the default of -1, turns off the timeout
                // in update.
                _MaxTime = XmlValueParser.parseFloat(xmlData, "timelimit", -1.0f);

                _Timer = 0;
            }

            #endregion construct_destruct


            #region methods

            /// <summary>
            /// Called when the player picks up a pickup.
            /// </summary>
            /// <param name="pickupType">ID of pickup.</param>
            /// 
            /// <returns>1 for completed, -1 for failed, any other value implies continue.</returns>
            public override int evaluateGotPickup(int pickupType)
            {
                // Other pickup types leave the requirement running. They never fail it.
                return (pickupType == _PickupID) ? 1 : 0;
            }

            /// <summary>
            /// Called each update.
            /// </summary>
            /// <returns>1 for completed, -1 for failed, any other value implies continue.</returns>
            public override int update(float elapsed)
            {
                if (_MaxTime > 0.0f)
                {
                    _Timer += elapsed;
                    if (_Timer >= _MaxTime)
                        return -1;
                }

                return 0;
            }

            /// <summary>
            /// Called to reset the requirement to its initial state.
            /// </summary>
            public override void reset()
            {
                _Timer = 0.0f;
            }

            #endregion methods
        }

        /// <summary>
        /// Completes when the rider touches the configured trigger shape, with an optional time
        /// limit.
        /// </summary>
        public class TutorialRequirement_Trigger : TutorialRequirement
        {
            private string _Name;
            private float _MaxTime = -1;
            private float _Timer;


            #region construct_destruct

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="xmlData">XmlElement containing requirement data.</param>
            public TutorialRequirement_Trigger(System.Xml.XmlElement xmlData)
                : base(xmlData)
            {
                _MaxTime = XmlValueParser.parseFloat(xmlData, "timelimit", -1.0f);

                if (xmlData.HasAttribute("triggername"))
                    _Name = xmlData.GetAttribute("triggername");
            }

            #endregion construct_destruct


            #region methods

            /// <summary>
            /// Called when the player hits a TriggerShape.
            /// </summary>
            /// <param name="name">TriggerShape key.</param>
            /// <param name="id">TriggerShape ID.</param>
            /// 
            /// <returns>1 for completed, -1 for failed, any other value implies continue.</returns>
            public override int evaluateHitTrigger(string name, int id)
            {
                // A trigger with no name completes any trigger requirement, whatever name is
                // configured.
                if (name == null)
                    return 1;

                // Without a triggername attribute _Name stays null, so only unnamed triggers,
                // caught above, can complete it.
                return (name == _Name) ? 1 : 0;
            }

            /// <summary>
            /// Called each update.
            /// </summary>
            /// <returns>1 for completed, -1 for failed, any other value implies continue.</returns>
            public override int update(float elapsed)
            {
                if (_MaxTime > 0.0f)
                {
                    _Timer += elapsed;
                    if (_Timer >= _MaxTime)
                        return -1;
                }

                return 0;
            }

            /// <summary>
            /// Called to reset the requirement to its initial state.
            /// </summary>
            public override void reset()
            {
                _Timer = 0.0f;
            }

            #endregion methods
        }


        /// <summary>
        /// One tutorial attempt. It holds a spawn point, board lock settings and an ordered list of
        /// requirements that must be passed one at a time.
        /// </summary>
        public class TutorialStep
        {
            #region members_and_properties

            private Vector2 _spawnPos;
            public Vector2 SpawnPos
            {
                get { return _spawnPos; }
            }


            private List<TutorialRequirement> _requirements = new List<TutorialRequirement>();
            private int _currentRequirement = 0;

            /// <summary>
            /// PreText for the current requirement.
            /// </summary>
            public string PreText
            {
                // These text properties index the current requirement directly. They throw on a
                // step with no requirements, so Draw must not ask for them then.
                get { return _requirements[_currentRequirement].PreText; }
            }

            /// <summary>
            /// Gets whether this step has pretext.
            /// </summary>
            public bool HasPreText
            {
                get { return _requirements[_currentRequirement].HasPreText; }
            }

            /// <summary>
            /// PostText for the current requirement.
            /// </summary>
            public string PostText
            {
                get { return _requirements[_currentRequirement].PostText; }
            }

            /// <summary>
            /// Gets whether this step has posttext.
            /// </summary>
            public bool HasPostText
            {
                get { return _requirements[_currentRequirement].HasPostText; }
            }

            private bool _lockBoard = false;
            private bool _noJump = false;

            public bool NoJump
            {
                get { return _noJump; }
            }

            #endregion members_and_properties

            #region construct_destruct

            /// <summary>
            /// Constructor.
            /// </summary>
            /// <param name="xmlData">XmlElement containing requirement data.</param>
            public TutorialStep(System.Xml.XmlElement xmlData)
            {
                // A mismatched element leaves the step with no requirements and a zero spawn, and
                // every evaluate call on it then reports failure.
                if (xmlData.Name != "TutorialStep")
                    return;

                _spawnPos = XmlValueParser.parseVector2(xmlData, "spawn");

                if (xmlData.HasAttribute("lockBoard"))
                    _lockBoard = XmlValueParser.parseBool(xmlData, "lockBoard", false);
                if (xmlData.HasAttribute("noJump"))
                    _noJump = XmlValueParser.parseBool(xmlData, "noJump", false);

                // Parse xml data to get step requirements.
                foreach (System.Xml.XmlElement ele in xmlData.ChildNodes)
                {
                    if (ele.Name == "MatchPose")
                    {
                        TutorialRequirement_MatchPose newMatch = new TutorialRequirement_MatchPose(ele);
                        _requirements.Add(newMatch);
                    }
                    else if (ele.Name == "Jump")
                    {
                        TutorialRequirement_Jump newJump = new TutorialRequirement_Jump(ele);
                        _requirements.Add(newJump);
                    }
                    else if (ele.Name == "Pickup")
                    {
                        TutorialRequirement_Pickup newPickup = new TutorialRequirement_Pickup(ele);
                        _requirements.Add(newPickup);
                    }
                    else if (ele.Name == "Trigger")
                    {
                        TutorialRequirement_Trigger newTrigger = new TutorialRequirement_Trigger(ele);
                        _requirements.Add(newTrigger);
                    }
                }

                _currentRequirement = 0;
            }

            #endregion construct_destruct


            #region methods

            /// <summary>
            /// Reset the step to its initial state.
            /// </summary>
            /// <param name="rag">Ragdoll to reset.</param>
            public void reset(Ragdoll rag)
            {
                _currentRequirement = 0;

                // Board lock is applied on every reset, so a retry gets the same board state as
                // the first attempt.
                if (_lockBoard)
                    rag.immobilizeSnowboard();
                else
                    rag.mobilizeSnowboard();

                for (int i = 0; i < _requirements.Count; ++i)
                    _requirements[i].reset();
            }


            /// <summary>
            /// Called to evaluate the pose of the ragdoll.
            /// </summary>
            /// <param name="ragdoll">Ragdoll to evaluate.</param>
            /// <param name="text">Out value for showing text.</param>
            /// 
            /// <returns>0 to continue, 1 if the step is complete, -1 if the step fails.</returns>
            public int evaluatePose(Ragdoll ragdoll, ref ShowingText text)
            {
                // A step without a valid current requirement reports failure instead of throwing.
                if (_haveRequirement())
                {
                    int res = _requirements[_currentRequirement].evaluatePose(ragdoll);
                    return _handleRequirementResult(res, ref text);
                }

                return -1;
            }


            /// <summary>
            /// Called once when the player lands a jump.
            /// </summary>
            /// <param name="airtime">Airtime in seconds.</param>
            /// <param name="flips">Number of flips.</param>
            /// <param name="stylePoints">Style points.</param>
            /// <param name="text">Out value for showing text.</param>
            /// 
            /// <returns>0 to continue, 1 if the step is complete, -1 if the step fails.</returns>
            public int evaluateJump(float airtime, int flips, int stylePoints, ref ShowingText text)
            {
                if (_haveRequirement())
                {
                    int res = _requirements[_currentRequirement].evaluateJump(airtime, flips, stylePoints);
                    return _handleRequirementResult(res, ref text);
                }

                return -1;
            }


            /// <summary>
            /// Called to evaluate the pickups the player has picked up.
            /// </summary>
            /// <param name="pickup">ID of pickup.</param>
            /// <param name="text">Out value for showing text.</param>
            /// 
            /// <returns>0 to continue, 1 if the step is complete, -1 if the step fails.</returns>
            public int evaluatePickup(int pickup, ref ShowingText text)
            {
                if (_haveRequirement())
                {
                    int res = _requirements[_currentRequirement].evaluateGotPickup(pickup);
                    return _handleRequirementResult(res, ref text);
                }

                return -1;
            }


            /// <summary>
            /// Called when the player hits a special trigger shape.
            /// </summary>
            /// <param name="name">Key of trigger shape.</param>
            /// <param name="id">ID of trigger shape.</param>
            /// <param name="text">Out value for showing text.</param>
            /// 
            /// <returns>0 to continue, 1 if the step is complete, -1 if the step fails.</returns>
            public int evaluateTrigger(string name, int id, ref ShowingText text)
            {
                if (_haveRequirement())
                {
                    int res = _requirements[_currentRequirement].evaluateHitTrigger(name, id);
                    return _handleRequirementResult(res, ref text);
                }

                return -1;
            }
            

            /// <summary>
            /// Called each update to allow for timed events to evaluate themselves.
            /// </summary>
            /// <param name="text">Out value for showing text.</param>
            /// 
            /// <returns>0 to continue, 1 if the step is complete, -1 if the step fails.</returns>
            public int update(float elapsed, ref ShowingText text)
            {
                if (_haveRequirement())
                {
                    int res = _requirements[_currentRequirement].update(elapsed);
                    return _handleRequirementResult(res, ref text);
                }

                return -1;
            }

            #endregion methods

            #region helper_methods

            /// <summary>
            /// Internal method.  Called to reset the current requirement when a failure occurs.
            /// </summary>
            public void _resetCurrentRequirement()
            {
                if (_haveRequirement())
                    _requirements[_currentRequirement].reset();
            }


            /// <summary>
            /// Internal method.  To check if there's a valid requirement.
            /// </summary>
            private bool _haveRequirement()
            {
                if (_requirements.Count <= 0)
                    return false;

                if (_currentRequirement < 0 || _currentRequirement >= _requirements.Count)
                    return false;

                return true;
            }


            /// <summary>
            /// Internal method.  To decide what to show for text depending on the state of the step.
            /// </summary>
            /// <param name="ret">Return value from requirement.</param>
            /// <param name="text">Out value for showing text.</param>
            /// 
            /// <returns>0 to continue, 1 if the step is complete, -1 if the step fails.</returns>
            private int _handleRequirementResult(int ret, ref ShowingText text)
            {
                // On success, if this requirement has post text, the step shows it first and
                // returns 0. The scene goes on when the player confirms it (see TUT_OK).
                if (ret == 1)
                {
                    // Check for posttext
                    if (text == ShowingText.None)
                    {
                        if (_requirements[_currentRequirement].HasPostText)
                        {
                            text = ShowingText.PostText;
                            return 0;
                        }
                    }

                    // The last requirement is complete, so the whole step is complete and any text
                    // is cleared.
                    if (!_goNextRequirement())
                    {
                        text = ShowingText.None;
                        return 1;
                    }

                    // After advancing, the new requirement's pre text is shown when it has some.
                    // Otherwise the step carries on silently.
                    if (_requirements[_currentRequirement].HasPreText)
                    {
                        text = ShowingText.PreText;
                        return 0;
                    }
                }
                else if (ret == -1)
                {
                    text = ShowingText.Fail;
                    return -1;
                }

                return 0;
            }


            /// <summary>
            /// Internal method.  Go to the next requirement.
            /// </summary>
            public bool _goNextRequirement()
            {
                // The index stops on the last requirement, so _currentRequirement stays in range
                // after the step completes.
                if (_currentRequirement == _requirements.Count - 1)
                    return false;

                _currentRequirement++;
                return true;
            }

            #endregion helper_methods

        } // class TutorialStep


        #region members_and_properties

        /// <summary>
        /// Series name paired with the index of the first step in that series. Entries are in
        /// ascending index order because they are recorded while reading the file.
        /// </summary>
        private List<KeyValuePair<string, int>> _TutorialSeries = new List<KeyValuePair<string, int>>();
        private List<TutorialStep> _TutorialSteps = new List<TutorialStep>();
        private ShowingText _showingText;
        private Texture2D _BackTex;
        private int _CurrentSeries;
        private int _CurrentStep;
        /// <summary>
        /// Holds the start step indices of finished series. The series menu uses it to mark
        /// entries.
        /// </summary>
        private List<int> _CompletedSeries = new List<int>();

        #endregion members_and_properties

        #region construct_destruct

        /// <summary>
        /// Constructor.
        /// </summary>
        public TutorialScene(Game game, InputDispatcher dispatch, float aspect)
            : base(game, dispatch, aspect)
        {
        }

        #endregion construct_destruct

        #region methods

        /// <summary>
        /// Initializes the scene.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
        }

        /// <summary>
        /// Loads content for this scene.  Called immediately before the scene's first update.
        /// </summary>
        protected override void LoadContent()
        {
            base.LoadContent();

            // BackTex
            _BackTex = new Texture2D(this.GraphicsDevice, 2, 2, false, SurfaceFormat.Color);
            // A 2x2 white texture, tinted by Draw to give both the dark panel and the white
            // border.
            Color[] backTexData = new Color[] { Color.White, Color.White,
                                                Color.White, Color.White };
            _BackTex.SetData<Color>(backTexData);
        }


        #region update_evaluation

        /// <summary>
        /// Internal method.  Called to see if we are allowed to do physics updates.  GameScene calls this internally before each Update.
        /// </summary>
        protected override bool _allowPhysicsUpdate()
        {
            // Freezing physics while text shows keeps the rider from moving, and timed
            // requirements from counting down, while the player reads.
            return (_showingText == ShowingText.None);
        }

        /// <summary>
        /// Handles the in air state.
        /// </summary>
        protected override void _handleInAir()
        {
            base._handleInAir();
        }

        /// <summary>
        /// Handles the landed state.
        /// </summary>
        protected override void _handleLanded()
        {
            base._handleLanded();
        }

        /// <summary>
        /// Handles the on ground state.
        /// </summary>
        protected override void _handleOnGround()
        {
            base._handleOnGround();
        }

        /// <summary>
        /// Handles the takeoff state.
        /// </summary>
        protected override void _handleTakeoff()
        {
            base._handleTakeoff();
        }

        /// <summary>
        /// Handles anything that should be evaluated once on every Visible Physics frame.
        /// </summary>
        /// <param name="elapsed">Elapsed physics time.</param>
        protected override void _oncePerPhysicsUpdate(float elapsed)
        {
            base._oncePerPhysicsUpdate(elapsed);

            // The pose is evaluated before update, so a hold armed this frame starts counting down
            // on the same frame. Poses and jumps are done in update, so its result is passed on.
            // Nothing is judged while text is up: the rest of the frame's physics steps still run
            // after text goes up, and a requirement that keeps passing would skip its post text.
            if (haveValidStep() && _showingText == ShowingText.None)
            {
                _TutorialSteps[_CurrentStep].evaluatePose(_Ragdoll, ref _showingText);
                handleStepResult(_TutorialSteps[_CurrentStep].update(elapsed, ref _showingText));
            }
        }

        /// <summary>
        /// Handles anything that should be evaluated once on every No-Physics frame.
        /// </summary>
        /// <param name="elapsed">Elapsed physics time.</param>
        protected override void _oncePerNoPhysicsUpdate(float elapsed)
        {
            base._oncePerNoPhysicsUpdate(elapsed);
        }

        /// <summary>
        /// Internal method.  Handles anything that should be evaluated at the end of every Update.
        /// </summary>
        /// <param name="elapsed">Elapsed time since last Update.</param>
        protected override void _oncePerFrame(float elapsed)
        {
            base._oncePerFrame(elapsed);
        }

        /// <summary>
        /// Internal method.  Called when the player's ragdoll contacts a pickup sensor for a rocket.
        /// </summary>
        protected override void _onHitRocket()
        {
            // 16 matches the default pickup ID of TutorialRequirement_Pickup, so a Pickup
            // requirement with no pickupid waits for this event.
            if (haveValidStep())
            {
                // Our rocket pickup ID is 16
                handleStepResult(_TutorialSteps[_CurrentStep].evaluatePickup(16, ref _showingText));
            }
        }

        /// <summary>
        /// Called when any rigid body from the ragdoll contacts a special trigger.
        /// </summary>
        protected override void _onHitTrigger(string name, int id)
        {
            // A trigger passes again as each part of the rider reaches it, so nothing is judged
            // while text is up.
            if (haveValidStep() && _showingText == ShowingText.None)
            {
                handleStepResult(_TutorialSteps[_CurrentStep].evaluateTrigger(name, id, ref _showingText));
            }
        }

        /// <summary>
        /// Called when the rider lands a jump.
        /// </summary>
        protected override void _handleJumpLanded(float airtime, int flips, float stylepoints)
        {
            base._handleJumpLanded(airtime, flips, stylepoints);

            if (haveValidStep())
            {
                // The scene's own tracked timer, flip count and style total are passed instead of
                // the handler's arguments. Style is truncated to an int.
                int evalRes = _TutorialSteps[_CurrentStep].evaluateJump(_RagdollCurrentTimer, _RagdollJumpFlipCount, (int)_StylePointsAccumulated, ref _showingText);
                handleStepResult(evalRes);
            }
        }

        /// <summary>
        /// Kills the player's rider.
        /// </summary>
        protected override void _killRagdoll()
        {
            // Guards against crashing the ragdoll twice. The Fail text then blocks physics until
            // the player retries.
            if (!_RagdollAlive)
                return;

            _RagdollAlive = false;
            _Ragdoll.crash();
            _showingText = ShowingText.Fail;
        }

        #endregion update_evaluation

        /// <summary>
        /// For Drawing this scene.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            if (!_Paused)
            {
                string showEventText = null;

                // Draw reads the text of the current step, so _CurrentStep must point at a step
                // with a current requirement whenever _showingText is not None.
                if (_showingText == ShowingText.PreText)
                {
                    showEventText = _TutorialSteps[_CurrentStep].PreText + "\n\n{col:255,255,255}Press ┐ to continue.";
                }
                else if (_showingText == ShowingText.PostText)
                {
                    showEventText = _TutorialSteps[_CurrentStep].PostText + "\n\n{col:255,255,255}Press ┐ to continue.";
                }
                else if (_showingText == ShowingText.Fail)
                {
                    showEventText = "{col:255,255,255}OOPS!\n\nPress ┐ to try again.";
                }

                
                // Submit events for text
                if (showEventText != null)
                {
                    // The text height is measured first so the panel can be centred vertically
                    // around the middle of the screen with 10 px of padding above and below.
                    float strHeight = _Font.stringHeightWrap(showEventText,
                                                             new Vector2(4, 4) * ScreenCoord.ResConvertFactor,
                                                             ScreenCoord.toScreen(new ScreenCoord(0.6f, 0.0f)).X,
                                                             1.5f);
                    Rectangle backRect = ScreenCoord.toRectangle(new ScreenCoord(0.2f, 0.5f, -10.0f, -strHeight / 2.0f - 10),
                                                                 new ScreenCoord(0.8f, 0.5f, 10.0f, strHeight / 2.0f + 10));

                    _SB.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.None, Matrix.Identity);
                    _SB.Draw(_BackTex, backRect, new Color(0f, 0f, 0f, 0.8f));
                    // Draw edges
                    _SB.Draw(_BackTex, new Rectangle(backRect.Left, backRect.Top, (int)(4 * ScreenCoord.ResConvertFactor.X), backRect.Height), Color.White);
                    _SB.Draw(_BackTex, new Rectangle((int)(backRect.Left + backRect.Width - (4 * ScreenCoord.ResConvertFactor.X)), backRect.Top, (int)(4 * ScreenCoord.ResConvertFactor.X), backRect.Height), Color.White);
                    _SB.Draw(_BackTex, new Rectangle(backRect.Left, backRect.Top, backRect.Width, (int)(4 * ScreenCoord.ResConvertFactor.Y)), Color.White);
                    _SB.Draw(_BackTex, new Rectangle(backRect.Left, (int)(backRect.Bottom - (4 * ScreenCoord.ResConvertFactor.Y)), backRect.Width, (int)(4 * ScreenCoord.ResConvertFactor.Y)), Color.White);
                    _SB.End();
                    _Font.begin();
                    // Point filtering keeps the scaled bitmap font crisp. It is set after
                    // _Font.begin so begin does not override it.
                    GraphicsDevice.SamplerStates[0] = SamplerState.PointClamp;
                    // Draw shadow
                    _Font.drawStringWrap(showEventText, ScreenCoord.toScreen(new ScreenCoord(0.2f, 0.5f, 0.0f, -strHeight / 2.0f)) + new Vector2(4 * ScreenCoord.ResConvertFactor.X, 0.0f), new Vector2(4, 4) * ScreenCoord.ResConvertFactor, Color.Black, true, ScreenCoord.toScreen(new ScreenCoord(0.6f, 0.0f)).X, 1.5f);
                    // Draw text
                    _Font.drawStringWrap(showEventText, ScreenCoord.toScreen(new ScreenCoord(0.2f, 0.5f, 0.0f, -strHeight / 2.0f)), new Vector2(4, 4) * ScreenCoord.ResConvertFactor, Color.Red, false, ScreenCoord.toScreen(new ScreenCoord(0.6f, 0.0f)).X, 1.5f);
                    _Font.end();
                }
            }
        }

        /// <summary>
        /// Internal Use Only.  For Messages (received from InputDispatcher).
        /// </summary>
        public override bool messageRx(Elnevo.Messaging.Message msg)
        {
            if (base.messageRx(msg) == true)
                return true;

            if (_World == null)
                return false;

            if (!Enabled)
                return false;


            if (msg.MessageType == (int)MessageTypes.Input)
            {
                InputDispatcher.InputMessage im = (InputDispatcher.InputMessage)msg;

                if (im.Name == "RESET")
                {
                    if (im.Player != _FirstPlayer)
                        return false;

                    // Only the press edge counts, so holding the button restarts once. It is
                    // ignored while a menu is on top.
                    if (im.ValueBool && !im.OldValueBool && _OnTop)
                    {
                        goTutorial(_CurrentStep);
                    }
                }

                else if (im.Name == "TUT_OK")
                {
                    if (im.Player != _FirstPlayer)
                        return false;

                    // The edge check keeps one press from both dismissing the text and acting
                    // again on the next message.
                    if (im.ValueBool && !im.OldValueBool)
                    {
                        if (_showingText != ShowingText.None)
                        {
                            if (_showingText == ShowingText.Fail)
                            {
                                // Fail always restarts the whole current step, not just the failed
                                // requirement.
                                goTutorial(_CurrentStep);
                            }
                            else if (_showingText == ShowingText.PostText)
                            {
                                _showingText = ShowingText.None;

                                // Post text before the step's last requirement leads on to the
                                // next requirement, and its pre text if it has some.
                                if (_TutorialSteps[_CurrentStep]._goNextRequirement())
                                {
                                    if (_TutorialSteps[_CurrentStep].HasPreText)
                                        _showingText = ShowingText.PreText;
                                    return false;
                                }
                                
                                // Check to see if we're at the end of the series
                                if (_CurrentSeries < _TutorialSeries.Count - 1)
                                {
                                    // Next series?
                                    if (_CurrentStep + 1 >= _TutorialSeries[_CurrentSeries + 1].Value)
                                    {
                                        _CompletedSeries.Add(_TutorialSeries[_CurrentSeries].Value);
                                        _CurrentSeries++;
                                        _goSeriesMenu();
                                        return false;
                                    }
                                }

                                // We're safe to do the next tutorial.
                                if (!goTutorial(_CurrentStep + 1))
                                {
                                    _showingText = ShowingText.None;
                                    _ExitDelegate();
                                }
                            }
                            else
                                _showingText = ShowingText.None;
                        }
                    }
                }

                else if (im.Name == "PAUSE")
                {
                    if (im.Player != _FirstPlayer)
                        return false;

                    // Pause toggles on the pressed value alone, with no edge check.
                    if (im.ValueBool == true)
                    {
                        if (!_Paused)
                        {
                            _goPause();
                            SoundManager.Play("MenuClick");
                        }
                        else
                        {
                            _endPause();
                            SoundManager.Play("MenuBack");
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Loads a scene from a .scene file.
        /// </summary>
        public override void loadScene(string sceneFile, string characterFile, string headFile, float boardHue, float boardSat, float boardVal)
        {
            base.loadScene(sceneFile, characterFile, headFile, boardHue, boardSat, boardVal);

            // Clear tutorial steps
            _TutorialSteps.Clear();
            _TutorialSeries.Clear();

            // Parse tutorial step file
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.Load(FileFinder.getFullPathTo("Content/Tutorial/steps.xml"));
            System.Xml.XmlElement root = doc.DocumentElement;
            if (root != null && root.Name == "TutorialSteps")
            {
                foreach (System.Xml.XmlElement node in root.ChildNodes)
                {
                    if (node.Name == "TutorialStep")
                    {
                        TutorialStep newStep = new TutorialStep(node);
                        _TutorialSteps.Add(newStep);
                    }
                    else if (node.Name == "Series")
                    {
                        // A Series marks where the steps that follow it begin. A Series with no
                        // steps after it gets an index equal to the step count, and goTutorial
                        // rejects that index.
                        _TutorialSeries.Add(new KeyValuePair<string, int>(node.GetAttribute("name"), _TutorialSteps.Count));
                    }
                }
            }

            _showingText = ShowingText.None;
            _CompletedSeries.Clear();
            _CurrentSeries = 0;
            _goSeriesMenu();
        }

        private void _goSeriesMenu()
        {
            // This indexes step 0 with no bounds check, so steps.xml must define at least one
            // step.
            _RagdollSpawnPos = _TutorialSteps[0].SpawnPos;
            _resetLevel();
            _Ragdoll.immobilizeSnowboard();
            // No step runs under the series menu.
            _CurrentStep = -1;

            // Create a menu to select the current series.
            Menu topMenu = new Menu("Choose A Tutorial");

            foreach (KeyValuePair<string, int> kvp in _TutorialSeries)
            {
                // The MenuID is the series start step index, and selecting the entry goes straight
                // to that step.
                Menu newMenu = new Menu(kvp.Key + ((_CompletedSeries.Contains(kvp.Value)) ? " {col:255,255,255}¶" : ""), topMenu, kvp.Value);
                newMenu.addEvent(new Menu.MenuEvent(seriesMenuEvent), Menu.Navigation.OK);
                newMenu.addEvent(new Menu.MenuEvent(seriesMenuEvent), Menu.Navigation.Cancel);
                newMenu.addEvent(new Menu.MenuEvent(seriesMenuEvent), Menu.Navigation.Up);
                newMenu.addEvent(new Menu.MenuEvent(seriesMenuEvent), Menu.Navigation.Down);
            }
            {
                // Exit uses ID -1, which cannot collide with a step index.
                Menu exitMenu = new Menu("Exit", topMenu, -1);
                exitMenu.addEvent(new Menu.MenuEvent(seriesMenuEvent), Menu.Navigation.OK);
                exitMenu.addEvent(new Menu.MenuEvent(seriesMenuEvent), Menu.Navigation.Cancel);
                exitMenu.addEvent(new Menu.MenuEvent(seriesMenuEvent), Menu.Navigation.Up);
                exitMenu.addEvent(new Menu.MenuEvent(seriesMenuEvent), Menu.Navigation.Down);

                _ShowHideMenuDelegate(true, topMenu);

                {
                    // The entries are in series order, so the series' list position picks its
                    // entry. When there is none, the first entry is chosen if it is above 0, else
                    // whatever getChildAt(-1) returns.
                    Menu selMenu = topMenu.getChildAt(_CurrentSeries);
                    if (selMenu == null)
                        if (_CurrentSeries > 0)
                            selMenu = topMenu.getChildAt(0);
                        else
                            selMenu = topMenu.getChildAt(-1);
                    ((SnowboarderGame)Game).setSelectedMenu(selMenu);
                    ((SnowboarderGame)Game).MenuPos = ScreenCoord.toScreen(new ScreenCoord(0.35f, 0.4f, 0.0f, 0.0f));
                    ((SnowboarderGame)Game).MenuGoalPos = ScreenCoord.toScreen(new ScreenCoord(0.35f, 0.3f, 0.0f, 0.0f));
                    ((SnowboarderGame)Game).startTransition(0.25f);
                    _OnTop = false;
                }
            }
        }

        /// <summary>
        /// Handles action when player makes a selection on the "Series" menu.
        /// </summary>
        private void seriesMenuEvent(Menu m, Menu.Navigation nav, int player)
        { 
            if (nav == Menu.Navigation.OK)
            {
                if (m.MenuID == -1)
                {
                    _endPause();
                    _OnTop = false;
                    _ExitDelegate();
                }
                else
                {
                    _ShowHideMenuDelegate(false, null);
                    // The series list position is recovered from the start index so the
                    // end-of-series checks compare against the right next entry.
                    _CurrentSeries = 0;
                    for (int i = 0; i < _TutorialSeries.Count; i++)
                    {
                        if (m.MenuID == _TutorialSeries[i].Value)
                        {
                            _CurrentSeries = i;
                            break;
                        }
                    }

                    goTutorial(m.MenuID);
                   _OnTop = true;
                }
                
                SoundManager.Play("MenuClick");
            }
            else if (nav == Menu.Navigation.Cancel)
            {
                SoundManager.Play("MenuBack");
            }
            else
            {
                SoundManager.Play("MenuToggle");
            }
        }

        /// <summary>
        /// Checks whether the step index we have is valid.
        /// </summary>
        private bool haveValidStep()
        {
            if (_TutorialSteps.Count <= 0)
                return false;

            return (_CurrentStep >= 0 && _CurrentStep < _TutorialSteps.Count);
        }

        /// <summary>
        /// Proceeds to the tutorial step specified.
        /// </summary>
        private bool goTutorial(int t)
        {
            // An out-of-range index leaves the current step unchanged and returns false. Callers
            // use that to detect the end of all steps.
            if (t >= 0 && t < _TutorialSteps.Count)
            {
                _CurrentStep = t;
                _RagdollSpawnPos = _TutorialSteps[_CurrentStep].SpawnPos;
                // The level is reset before the step so the step's board lock and requirement
                // resets apply to the fresh ragdoll.
                _resetLevel();
                _TutorialSteps[_CurrentStep].reset(_Ragdoll);

                // A step without pre text starts with no text up, so a Fail the caller left is
                // cleared.
                _showingText = ShowingText.None;
                if (_TutorialSteps[_CurrentStep].HasPreText)
                {
                    _showingText = ShowingText.PreText;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Handles a step result.
        /// </summary>
        /// <param name="ret">1 = Step Complete.  -1 = Step Failed.</param>
        private bool handleStepResult(int ret)
        {
            // Step success
            if (ret == 1)
            {
                Console.WriteLine("Step Complete!  Attempting next step...");

                // Check to see if we're at the end of the series
                if (_CurrentSeries < _TutorialSeries.Count - 1)
                {
                    // Next series?
                    if (_CurrentStep + 1 >= _TutorialSeries[_CurrentSeries + 1].Value)
                    {
                        _CompletedSeries.Add(_TutorialSeries[_CurrentSeries].Value);
                        _CurrentSeries++;
                        _goSeriesMenu();
                        return false;
                    }
                }

                // We're safe to do the next tutorial.
                if (!goTutorial(_CurrentStep + 1))
                {
                    Console.WriteLine("No more steps!  Exiting...");
                    _ExitDelegate();
                    _OnTop = false;
                    // No step runs while the tutorial closes, so a requirement that keeps passing
                    // does not start the exit again.
                    _CurrentStep = -1;
                    return false;
                }
            }

            // Step fail
            else if (ret == -1)
            {
                Console.WriteLine("Step failed!  Retrying...");
                // A failure waits for the player to confirm before goTutorial restarts the step.
                _showingText = ShowingText.Fail;
            }

            return true;
        }

        private void pauseMenuAction(Menu m, Menu.Navigation nav, int player)
        {
            if (nav == Menu.Navigation.Cancel)
            {
                _endPause();
                SoundManager.Play("MenuBack");
            }
            else if (nav == Menu.Navigation.OK)
            {
                // IDs 1, 2 and 3 are the resume, series menu and exit entries loaded from
                // TutorialPause.menu.
                if (m.MenuID == 1)
                {
                    _endPause();
                }
                else if (m.MenuID == 2)
                {
                    _endPause();
                    _goSeriesMenu();
                    // Text is cleared after the menu reset so leftover step text does not block
                    // physics or draw behind the menu.
                    _showingText = ShowingText.None;
                }
                else if (m.MenuID == 3)
                {
                    _endPause();
                    _OnTop = false;
                    _ExitDelegate();
                }

                SoundManager.Play("MenuClick");
            }
            else
            {
                SoundManager.Play("MenuToggle");
            }
        }

        /// <summary>
        /// Pauses the game and shows the Pause menu.
        /// </summary>
        protected override void _goPause()
        {
            _Paused = true;
            Menu.Navigation[] okNav = new Menu.Navigation[] { Menu.Navigation.OK,
                                                              Menu.Navigation.Cancel,
                                                              Menu.Navigation.Up,
                                                              Menu.Navigation.Down };
            Menu pauseMenu = XMLMenuLoader.loadFromXML(FileFinder.getFullPathTo("Content/Menus/TutorialPause.menu"), new Menu.MenuEvent(pauseMenuAction), okNav, Content);

            _ShowHideMenuDelegate(true, pauseMenu);

            ((SnowboarderGame)Game).MenuPos = ScreenCoord.toScreen(new ScreenCoord(0.35f, 0.5f, 0.0f, 0.0f));
            ((SnowboarderGame)Game).MenuGoalPos = ScreenCoord.toScreen(new ScreenCoord(0.35f, 0.4f, 0.0f, 0.0f));
            ((SnowboarderGame)Game).startTransition(0.25f);

            // The chase camera is frozen while paused, and _endPause turns it back on.
            _ChaseCam.Enabled = false;
        }

        /// <summary>
        /// Ends pausing.
        /// </summary>
        private void _endPause()
        {
            _ShowHideMenuDelegate(false, null);
            _Paused = false;
            _ChaseCam.Enabled = true;
        }

        protected override string _getScenePath()
        {
            return "Content/Tutorial/";
        }

        #endregion methods

    }
}

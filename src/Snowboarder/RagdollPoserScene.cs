/*
 * Lets a user pose a ragdoll by hand. Menu values with IDs 1 to 10 set joint targets on a
 * RagdollPose, which is then applied to the ragdoll as its goal pose. Each update steps physics
 * and pins the ragdoll's body at the origin, so only the limbs move. The right stick orbits the
 * chase camera and the triggers swing the light. Poses can be saved under a typed name, reset to
 * the base pose, or loaded from a list of .pose files. initScene must run before anything happens,
 * and unloadScene nulls the world, which turns update and message handling back into no-ops.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Box2DX.Collision;
using Box2DX.Common;
using Box2DX.Dynamics;
using Elnevo.Graphics;
using Elnevo.Scene;
using Elnevo.UI;
using Elnevo.Input;
using Elnevo.Utilities;
using Elnevo.Messaging;

namespace Snowboarder
{
    class RagdollPoserScene : SceneView2D, SnowScene
    {
        /// <summary>
        /// Null before initScene and after unloadScene. sceneUpdate and messageRx test it to decide
        /// whether the scene is loaded.
        /// </summary>
        private World _World;
        private Box2DDebugDrawNode _DebugDrawNode;
        private Ragdoll _Ragdoll;
        private RagdollPose _RagdollPose;
        private SnowboarderCam _ChaseCam;  // The camera used to follow the ragdoll.
        private Menu _Menu;
        private bool _DebugOn;
        /// <summary>
        /// Accumulated from the triggers and used to rotate the light direction around the view
        /// axis.
        /// </summary>
        private float _LightAngle;

        public RagdollPoserScene(Game game, InputDispatcher dispatch, float aspect, Menu m)
            : base(game, dispatch, null, aspect)
        {
            _Menu = m;

            _ChaseCam = new SnowboarderCam(null, aspect);
            // Input broadcasts feed messageRx, which toggles the physics debug view.
            BroadcastManager.registerReceiver(this, (int)MessageCategories.Input, new BroadcastManager.messageRxDelegate(messageRx));
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        public override void sceneUpdate(GameTime gameTime)
        {
            if (_World != null)
            {
                // A fixed step of 1/120 second is used whatever the frame time, with 20 velocity
                // and 20 position iterations.
                _World.Step(0.008333334f, 20, 20);

                _Ragdoll.update(0.008333334f);
                // The body is reset to the origin with zero velocity after every step. The ragdoll
                // then stays in place while its joints drive toward the goal pose.
                _Ragdoll.setBodyPosAngle(Vector2.Zero, 0.0f);
                _Ragdoll.setBodyVelOmega(Vector2.Zero, 0.0f);

                // A full stick deflection of 1 asks for a yaw of 90 and a pitch of -75. Releasing
                // the stick asks for 0.
                float reqX = _InputDispatch.getInputStateFloatCurrent(0, "A2_X") * 90.0f;
                float reqY = _InputDispatch.getInputStateFloatCurrent(0, "A2_Y") * -75.0f;
                // Left trigger minus right trigger, scaled by 3 and by real elapsed seconds.
                // Holding only LT fully adds 3 to the angle per second.
                float reqLight = (_InputDispatch.getInputStateFloatCurrent(0, "LT") - _InputDispatch.getInputStateFloatCurrent(0, "RT")) * 3.0f * (float)gameTime.ElapsedRealTime.TotalSeconds;

                _LightAngle += reqLight;

                // Each update closes 0.8% of the gap to the target. From yaw 0 toward 90, the
                // first update reaches 0.72, so the speed depends on how often updates run.
                _ChaseCam.CamYaw += (reqX - _ChaseCam.CamYaw) * 0.008f;
                _ChaseCam.CamPitch += (reqY - _ChaseCam.CamPitch) * 0.008f;

                _BasicEffect.DirectionalLight0.DiffuseColor = new Vector3(1.0f, 1.0f, 1.0f);
                // The vector (0,-1) is rotated by the light angle and given z = -0.5, then
                // normalized. At angle 0 this gives about (0, -0.894, -0.447).
                _BasicEffect.DirectionalLight0.Direction = Vector3.Normalize(new Vector3(MathHelpers.rotateVector(new Vector2(0.0f, -1.0f), _LightAngle), -0.5f));
            }
        }

        public override void Draw(GameTime gameTime)
        {            
            // With blending off and alpha test set to Greater against 40, texels with alpha of 40
            // or less are discarded rather than blended. Depth testing and writing then order the
            // sprites.
            GraphicsDevice.RenderState.AlphaBlendEnable = false;
            GraphicsDevice.RenderState.AlphaTestEnable = true;
            GraphicsDevice.RenderState.AlphaFunction = CompareFunction.Greater;
            GraphicsDevice.RenderState.ReferenceAlpha = 40;
            GraphicsDevice.RenderState.PointSpriteEnable = true;
            GraphicsDevice.RenderState.DepthBufferEnable = true;
            GraphicsDevice.RenderState.DepthBufferWriteEnable = true;

            base.Draw(gameTime);
            
            // Draw light direction indicators.

            VertexPositionColor[] lineData = new VertexPositionColor[2];

            // Marks the light direction with a short segment centred at (-1,1,0), running from
            // black at the tail to red at the head.
            Vector3 offsetPos = new Vector3(-1.0f, 1.0f, 0.0f);
            lineData[0] = new VertexPositionColor(offsetPos - _BasicEffect.DirectionalLight0.Direction * 0.1f, Color.Black);
            lineData[1] = new VertexPositionColor(offsetPos + _BasicEffect.DirectionalLight0.Direction * 0.1f, Color.Red);

            GraphicsDevice.RenderState.PointSize = 6.0f;
            
            _BasicEffect.Begin();
            _BasicEffect.CurrentTechnique.Passes[0].Begin();

            GraphicsDevice.DrawUserPrimitives<VertexPositionColor>(PrimitiveType.LineList, lineData, 0, 1);
            // Starting at vertex 1 with a count of 1 draws only the red head vertex as a 6-pixel
            // point.
            GraphicsDevice.DrawUserPrimitives<VertexPositionColor>(PrimitiveType.PointList, lineData, 1, 1);

            _BasicEffect.CurrentTechnique.Passes[0].End();
            _BasicEffect.End();
        }

        public Menu Menu
        {
            get
            {
                return _Menu;
            }
            set
            {
                _Menu = value;
            }
        }

        public void menuEvent(Menu menu, Menu.Navigation nav, int player)
        {
            // IDs -1, 99 and 96 do nothing here. 96 is the text field that ID 97 reads when
            // saving.
            if (menu.MenuID == -1 || menu.MenuID == 99 || menu.MenuID == 96)
                return;
            
            if (menu.MenuID == 97)
            {
                string str = ((Menu_TextInput)_Menu.findMenu(96)).Text;

                // The typed text becomes the file name, as Content/Ragdoll/<text>.pose.
                _RagdollPose.save(FileFinder.getFullPathTo(@"Content/Ragdoll/" + str + ".pose"));
            }
            else if (menu.MenuID == 98)
            {
                // Works on a clone, so later slider edits do not change the ragdoll's base pose.
                _RagdollPose = _Ragdoll.BasePose.Clone();
                _updateRadollPoseAndMenus();
            }
            else if (menu.MenuID == 100)
            {
                // The load list is rebuilt only on OK, so it reflects the files present when the
                // menu is opened.
                if (nav == Menu.Navigation.OK)
                    refreshLoadMenu();
            }
            else
            {
                // Every other ID is cast to Menu_Value. IDs 1 to 10 each map to one joint, and the
                // whole pose is reapplied afterwards.
                Menu_Value menuVal = (Menu_Value)menu;

                if (menu.MenuID == 1)
                    _RagdollPose.setJointPose(BodyPartType.BP_HEAD, menuVal.Value);
                if (menu.MenuID == 2)
                    _RagdollPose.setJointPose(BodyPartType.BP_ARM_L, menuVal.Value);
                if (menu.MenuID == 3)
                    _RagdollPose.setJointPose(BodyPartType.BP_ARM_R, menuVal.Value);
                if (menu.MenuID == 4)
                    _RagdollPose.setJointPose(BodyPartType.BP_FOREARM_L, menuVal.Value);
                if (menu.MenuID == 5)
                    _RagdollPose.setJointPose(BodyPartType.BP_FOREARM_R, menuVal.Value);
                if (menu.MenuID == 6)
                    _RagdollPose.setJointPose(BodyPartType.BP_PELVIS, menuVal.Value);
                if (menu.MenuID == 7)
                    _RagdollPose.setJointPose(BodyPartType.BP_FEMUR_L, menuVal.Value);
                if (menu.MenuID == 8)
                    _RagdollPose.setJointPose(BodyPartType.BP_FEMUR_R, menuVal.Value);
                if (menu.MenuID == 9)
                    _RagdollPose.setJointPose(BodyPartType.BP_CALF_L, menuVal.Value);
                if (menu.MenuID == 10)
                    _RagdollPose.setJointPose(BodyPartType.BP_CALF_R, menuVal.Value);

                _Ragdoll.setGoalPose(_RagdollPose);
            }
        }

        void refreshLoadMenu()
        {
            Menu m = _Menu.findMenu(100);
            m.clearChildren();

            DirectoryInfo di = new DirectoryInfo(FileFinder.getFullPathTo(@"Content/Ragdoll"));
            FileInfo[] fi = di.GetFiles("*.pose");

            // Generated entries take IDs from 200 upward, one per file in the order GetFiles
            // returns them. Each entry's name is the file name with its extension, which
            // loadPoseSelected joins to the directory.
            int id = 200;
            Menu mm;
            foreach (FileInfo f in fi)
            {
                mm = new Menu(f.Name, m, id++);
                mm.addEvent(new Menu.MenuEvent(loadPoseSelected), Menu.Navigation.OK);
            }
        }

        public void loadPoseSelected(Menu menu, Menu.Navigation nav, int player)
        {
            // Loads into the existing pose object, then pushes it to the ragdoll and the sliders.
            _RagdollPose.load(FileFinder.getFullPathTo(@"Content/Ragdoll/" + menu.Name));
            _updateRadollPoseAndMenus();
        }

        /// <summary>
        /// Receives a message sent to this class and performs the appropriate action.
        /// </summary>
        /// <param name="msg">The message to process.</param>
        /// <returns>True if the message was accepted, or false to pass on the "accepted" message to other receivers that have
        /// the same broadcast ID.</returns>
        public bool messageRx(Message msg)
        {
            // Ignored while no scene is loaded. It always returns false, so other receivers still
            // see every message.
            if (_World == null)
                return false;

            if (msg.MessageType == (int)MessageTypes.Input)
            {
                InputDispatcher.InputMessage message = (InputDispatcher.InputMessage)msg;

                // Toggles only on the press edge, where the old value was false and the new one is
                // true, so holding the key flips the view once.
                if (message.OldValueBool == false && message.ValueBool == true && message.Name == "DEBUG")
                {
                    _DebugOn = !_DebugOn;
                    _DebugDrawNode.Visible = _DebugOn;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Constant scene lighting: ambient grey of 0.1, with fog from 20 to 50.
        /// </summary>
        public Color AmbientColor
        {
            get {
                return new Color(new Vector3(0.1f, 0.1f, 0.1f));
            }
        }

        public float FogStart
        {
            get {
                return 20.0f;
            }
        }

        public float FogEnd
        {
            get {
                return 50.0f;
            }
        }

        public void initScene()
        {
            AABB worldAABB = new AABB();
            // The physics world spans -100 to 100 on both axes around the origin, where the
            // ragdoll is held.
            worldAABB.LowerBound.Set(-100.0f, -100.0f);
            worldAABB.UpperBound.Set(100.0f, 100.0f);

            Vec2 gravity = new Vec2(0.0f, PhysicsConstants.Gravity);
            bool doSleep = true;
            _World = new World(worldAABB, gravity, doSleep);

            _DebugDrawNode = new Box2DDebugDrawNode(RootNode, this, _World, worldAABB);
            _DebugDrawNode.Visible = false;

            RagdollSpriteDescription spriteDesc = new RagdollSpriteDescription("Content/Ragdoll/Standard.ragsprite");
            _Ragdoll = new Ragdoll(Game, RootNode, this, Content, _World, _RagdollSpawnPos, 0.0f, spriteDesc, "Content/Ragdoll/HEAD-A-MAN01a.pixelsprite", false);
            _RagdollPose = new RagdollPose();

            // The starting pose is read from the current slider values, so the ragdoll and the
            // menu agree from the first frame.
            _RagdollPose.setJointPose(BodyPartType.BP_HEAD, ((Menu_Value)_Menu.findMenu(1)).Value);
            _RagdollPose.setJointPose(BodyPartType.BP_ARM_L, ((Menu_Value)_Menu.findMenu(2)).Value);
            _RagdollPose.setJointPose(BodyPartType.BP_ARM_R, ((Menu_Value)_Menu.findMenu(3)).Value);
            _RagdollPose.setJointPose(BodyPartType.BP_FOREARM_L, ((Menu_Value)_Menu.findMenu(4)).Value);
            _RagdollPose.setJointPose(BodyPartType.BP_FOREARM_R, ((Menu_Value)_Menu.findMenu(5)).Value);
            _RagdollPose.setJointPose(BodyPartType.BP_PELVIS, ((Menu_Value)_Menu.findMenu(6)).Value);
            _RagdollPose.setJointPose(BodyPartType.BP_FEMUR_L, ((Menu_Value)_Menu.findMenu(7)).Value);
            _RagdollPose.setJointPose(BodyPartType.BP_FEMUR_R, ((Menu_Value)_Menu.findMenu(8)).Value);
            _RagdollPose.setJointPose(BodyPartType.BP_CALF_L, ((Menu_Value)_Menu.findMenu(9)).Value);
            _RagdollPose.setJointPose(BodyPartType.BP_CALF_R, ((Menu_Value)_Menu.findMenu(10)).Value);
            _Ragdoll.setGoalPose(_RagdollPose);

            _ChaseCam.ChaseNode = _Ragdoll;
            Camera = _ChaseCam;

            // The camera starts 3 units from the ragdoll, facing it straight on with no look
            // offset.
            _ChaseCam.CamDistance = 3.0f;
            _ChaseCam.CamYaw = 0.0f;
            _ChaseCam.CamPitch = 0.0f;
            _ChaseCam.LookOffset = Vector3.Zero;
        }

        public void unloadScene()
        {
            // The camera, debug node and ragdoll were all built on the world, so they are detached
            // before the world is disposed and nulled.
            _ChaseCam.ChaseNode = null;
            _DebugDrawNode.Parent.removeChild(_DebugDrawNode);
            _DebugDrawNode = null;
            _Ragdoll.Parent.removeChild(_Ragdoll);
            _Ragdoll = null;
            _RagdollPose = null;
            _RootNode.removeAllChildren();
            _World.Dispose();
            _World = null;
        }

        /// <summary>
        /// Applies the pose to the ragdoll, then writes each joint value back to sliders 1 to 10.
        /// It uses the same mapping as menuEvent, so the menu shows a loaded or reset pose.
        /// </summary>
        private void _updateRadollPoseAndMenus()
        {
            _Ragdoll.setGoalPose(_RagdollPose);

            ((Menu_Value)_Menu.findMenu(1)).Value = _RagdollPose.getJointPoseValue(BodyPartType.BP_HEAD);
            ((Menu_Value)_Menu.findMenu(2)).Value = _RagdollPose.getJointPoseValue(BodyPartType.BP_ARM_L);
            ((Menu_Value)_Menu.findMenu(3)).Value = _RagdollPose.getJointPoseValue(BodyPartType.BP_ARM_R);
            ((Menu_Value)_Menu.findMenu(4)).Value = _RagdollPose.getJointPoseValue(BodyPartType.BP_FOREARM_L);
            ((Menu_Value)_Menu.findMenu(5)).Value = _RagdollPose.getJointPoseValue(BodyPartType.BP_FOREARM_R);
            ((Menu_Value)_Menu.findMenu(6)).Value = _RagdollPose.getJointPoseValue(BodyPartType.BP_PELVIS);
            ((Menu_Value)_Menu.findMenu(7)).Value = _RagdollPose.getJointPoseValue(BodyPartType.BP_FEMUR_L);
            ((Menu_Value)_Menu.findMenu(8)).Value = _RagdollPose.getJointPoseValue(BodyPartType.BP_FEMUR_R);
            ((Menu_Value)_Menu.findMenu(9)).Value = _RagdollPose.getJointPoseValue(BodyPartType.BP_CALF_L);
            ((Menu_Value)_Menu.findMenu(10)).Value = _RagdollPose.getJointPoseValue(BodyPartType.BP_CALF_R);
        }

        /// <summary>
        /// Field initializers run before the constructor, so the spawn point is set before
        /// initScene places the ragdoll there.
        /// </summary>
        private Vector2 _RagdollSpawnPos = Vector2.Zero;
    }
}

/*
 * Shows a player's avatar, or a random one, in a small off-screen image drawn enlarged over the
 * frame, and lets input move, zoom and change its expression. Enabling the component loads the
 * avatar and disabling it releases the renderer. Update moves the view from the analog sticks, and
 * Draw renders into a 32-pixel target and composites it. messageRx, subscribed to input
 * broadcasts, reloads the avatar or cycles expressions. FirstPlayer picks both the input player
 * and the signed-in gamer, so it should be set before the component is enabled.
 */
using System;
using System.Collections.Generic;

using Elnevo;
using Elnevo.Input;
using Elnevo.Messaging;
using Elnevo.Graphics;
using Elnevo.Utilities;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;

namespace Snowboarder
{
    public class AvatarImporter : DrawableGameComponent
    {
        /// <summary>
        /// Side in pixels of the square avatar target. The image is later drawn with a size of six
        /// times this, 192.
        /// </summary>
        const int _RTSize = 32;

        RenderTarget2D _AvatarRT;
        DepthStencilBuffer _AvatarDB;
        AvatarDescription _AvatarDesc;
        AvatarRenderer _AvatarRenderer;
        AvatarAnimation _AvatarAnimation;
        /// <summary>
        /// Index into _AvatarExpressions. It starts at 0, the neutral face, and messageRx wraps it
        /// so it stays inside the list.
        /// </summary>
        int _CurrentExpression;

        #region Avatar Positioning Data...
        float _AvatarXOffset;
        #endregion

        #region View Size Data...
        /// <summary>
        /// _ViewSize is the width and height of the orthographic view, so lowering it toward 0.35
        /// zooms in on the avatar.
        /// </summary>
        float _ViewSize = 1.0f;
        float _ViewSizeMax = 1.0f;
        float _ViewSizeMin = 0.35f;
        float _ViewSizeSpeed = 0.5f;

        /// <summary>
        /// The Y and X offsets move the avatar through its world translation. Each is clamped to
        /// its Min..Max pair and changes at its Speed, in units per second at full stick.
        /// </summary>
        float _AvatarYOffset = -1.0f;
        float _AvatarYOffsetMax = -0.5f;
        float _AvatarYOffsetMin = -1.5f;
        float _AvatarYSpeed = 0.5f;

        float _AvatarXOffsetMax = 0.5f;
        float _AvatarXOffsetMin = -0.5f;
        float _AvatarXSpeed = 0.5f;
        #endregion

        int _FirstPlayer;
        List<AvatarExpression> _AvatarExpressions = new List<AvatarExpression>();

        SpriteBatch _SB;

        public AvatarImporter(Game game)
            : base(game)
        {
            // Subscribes messageRx to the input message category so avatar and expression commands
            // reach this component.
            BroadcastManager.registerReceiver(this, (int)MessageCategories.Input, this.messageRx);
        }

        #region DrawableGameComponent Implementation
        public override void Initialize()
        {
            // Hooking EnabledChanged ties loading and unloading the avatar to the component being
            // switched on and off.
            this.EnabledChanged += new EventHandler<EventArgs>(AvatarImporter_EnabledChanged);

            // AvatarExpression is a value type, so each Add stores a copy and reusing one local
            // leaves earlier entries unchanged. The order of the adds fixes the indices 0 to 5
            // that _CurrentExpression walks through.
            AvatarExpression avatarExpr = new AvatarExpression();

            //neutral
            avatarExpr.LeftEye = AvatarEye.LookUp;
            avatarExpr.LeftEyebrow = AvatarEyebrow.Neutral;
            avatarExpr.RightEye = AvatarEye.LookUp;
            avatarExpr.RightEyebrow = AvatarEyebrow.Neutral;
            avatarExpr.Mouth = AvatarMouth.Neutral;
            _AvatarExpressions.Add(avatarExpr);

            //happy
            avatarExpr.LeftEye = AvatarEye.Happy;
            avatarExpr.LeftEyebrow = AvatarEyebrow.Raised;
            avatarExpr.RightEye = AvatarEye.Happy;
            avatarExpr.RightEyebrow = AvatarEyebrow.Raised;
            avatarExpr.Mouth = AvatarMouth.Happy;
            _AvatarExpressions.Add(avatarExpr);

            //confused
            avatarExpr.LeftEye = AvatarEye.Confused;
            avatarExpr.LeftEyebrow = AvatarEyebrow.Confused;
            avatarExpr.RightEye = AvatarEye.Confused;
            avatarExpr.RightEyebrow = AvatarEyebrow.Confused;
            avatarExpr.Mouth = AvatarMouth.Confused;
            _AvatarExpressions.Add(avatarExpr);

            //sad
            avatarExpr.LeftEye = AvatarEye.Shocked;
            avatarExpr.LeftEyebrow = AvatarEyebrow.Raised;
            avatarExpr.RightEye = AvatarEye.Shocked;
            avatarExpr.RightEyebrow = AvatarEyebrow.Raised;
            avatarExpr.Mouth = AvatarMouth.Shocked;
            _AvatarExpressions.Add(avatarExpr);

            //angry
            avatarExpr.LeftEye = AvatarEye.Angry;
            avatarExpr.LeftEyebrow = AvatarEyebrow.Angry;
            avatarExpr.RightEye = AvatarEye.Angry;
            avatarExpr.RightEyebrow = AvatarEyebrow.Angry;
            avatarExpr.Mouth = AvatarMouth.Angry;
            _AvatarExpressions.Add(avatarExpr);

            //sleepy
            avatarExpr.LeftEye = AvatarEye.Happy;
            avatarExpr.LeftEyebrow = AvatarEyebrow.Raised;
            avatarExpr.RightEye = AvatarEye.Happy;
            avatarExpr.RightEyebrow = AvatarEyebrow.Raised;
            avatarExpr.Mouth = AvatarMouth.Laughing;
            _AvatarExpressions.Add(avatarExpr);

            base.Initialize();
        }

        protected override void LoadContent()
        {

            _SB = new SpriteBatch( (Game.GraphicsDevice));

            // The avatar target and its depth-stencil buffer share the 32 by 32 size, and Draw
            // swaps both in together.
            _AvatarRT = new RenderTarget2D(this.Game.GraphicsDevice, _RTSize, _RTSize, false, 
                 base.GraphicsDevice.PresentationParameters.BackBufferFormat, DepthFormat.Depth24Stencil8);
            _AvatarDB = new DepthStencilBuffer(this.Game.GraphicsDevice, _AvatarRT.Width, _AvatarRT.Height, DepthFormat.Depth24Stencil8);

            base.LoadContent();
        }

        /// <summary>
        /// Each value moves by input × speed × real elapsed seconds and is then clamped. For
        /// example, A1_Y at 1.0 for half a second raises the Y offset by 0.25, from -1.0 to -0.75.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            InputDispatcher id = ((SnowboarderGame)this.Game).inputDispatcher;

            float delta = (float)gameTime.ElapsedRealTime.TotalSeconds;

            //adjust view size...
            float val = id.getInputStateFloatCurrent(_FirstPlayer, "A1_Y");
            _AvatarYOffset = MathHelpers.clipToLimits(_AvatarYOffset + (val * _AvatarYSpeed * delta),
                                                      _AvatarYOffsetMin, _AvatarYOffsetMax);

            // The X stick and the second stick's Y are negated. Full positive A2_Y for one second
            // therefore shrinks _ViewSize by 0.5, from 1.0 to 0.5, zooming in.
            val = -id.getInputStateFloatCurrent(_FirstPlayer, "A1_X");
            _AvatarXOffset = MathHelpers.clipToLimits(_AvatarXOffset + (val * _AvatarXSpeed * delta),
                                                            _AvatarXOffsetMin, _AvatarXOffsetMax);
            val = -id.getInputStateFloatCurrent(_FirstPlayer, "A2_Y");
            _ViewSize = MathHelpers.clipToLimits(_ViewSize + (val * _ViewSizeSpeed * delta),
                                                        _ViewSizeMin, _ViewSizeMax);

            base.Update(gameTime);
        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            // Drawing needs a loaded avatar. Before the component is enabled, or after it is
            // disabled, the renderer and animation are null and nothing is drawn.
            if (_AvatarRenderer == null)
                return;

            // The current render target and depth buffer are saved so they can be put back after
            // the avatar pass. Draw expects a render target, not the back buffer, at index 0,
            // because that target's texture is read below.
            RenderTarget2D oldRT = (RenderTarget2D)base.GraphicsDevice.GetRenderTarget(0);
            DepthStencilBuffer oldDB = base.GraphicsDevice.DepthStencilBuffer;

            base.GraphicsDevice.SetRenderTarget(0, _AvatarRT);
            base.GraphicsDevice.DepthStencilBuffer = _AvatarDB;

            // The previous target's image is taken after that target has been swapped out. It is
            // redrawn full size first, so whatever was drawn before this component stays behind
            // the avatar.
            Texture2D oldImg = oldRT.GetTexture();

            base.GraphicsDevice.Clear(Color.CornflowerBlue);
            // The camera sits at z = -2 looking at the origin, and the orthographic box is
            // _ViewSize units square. As _ViewSize shrinks, the avatar fills more of the 32-pixel
            // image.
            _AvatarRenderer.Projection = Matrix.CreateOrthographic(_ViewSize, _ViewSize, 0.1f, 100.0f);
            _AvatarRenderer.View = Matrix.CreateLookAt(new Vector3(0, 0, -2.0f), Vector3.Zero, Vector3.Up);
            _AvatarRenderer.World = Matrix.CreateTranslation(new Vector3(_AvatarXOffset, _AvatarYOffset, 0));

            _AvatarRenderer.Draw(_AvatarAnimation.BoneTransforms, _AvatarExpressions[_CurrentExpression]);

            base.GraphicsDevice.SetRenderTarget(0, oldRT);
            base.GraphicsDevice.DepthStencilBuffer = oldDB;

            // draw...
            _SB.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.None, Matrix.Identity);

            // Point sampling keeps the 32-pixel image blocky when it is stretched.
            this.Game.GraphicsDevice.SamplerStates[0] = SamplerState.PointClamp;
            _SB.Draw(oldImg, new Rectangle(0, 0, oldRT.Width, oldRT.Height), Color.White);
            _SB.Draw(_AvatarRT.GetTexture(), ScreenCoord.toRectangle(new ScreenCoord(0.4f, 0.4f), new ScreenCoord(0.4f, 0.4f, _RTSize * 6.0f, _RTSize * 6.0f)), Color.White);
            _SB.End();

        }

        #endregion

        #region Load/Unload Avatar
        /// <summary>
        /// Switching on loads the signed-in gamer's avatar where possible. Switching off frees the
        /// renderer, so Draw stops at its null check.
        /// </summary>
        private void AvatarImporter_EnabledChanged(object sender, EventArgs e)
        {
            if (this.Enabled)
            {
                loadAvatar(false);
            }
            else
            {
                unloadAvatar();
            }
        }

        /// <summary>
        /// randomOnly forces a random avatar. Otherwise the gamer at _FirstPlayer is used, falling
        /// back to a random avatar when nobody is signed in there or the gamer has none.
        /// </summary>
        private void loadAvatar(bool randomOnly)
        {
            SignedInGamer sg = Gamer.SignedInGamers[(PlayerIndex)_FirstPlayer];
            if (!randomOnly && sg != null && sg.Avatar != null)
            {
                _AvatarDesc = sg.Avatar;
            }
            else
            {
                _AvatarDesc = AvatarDescription.CreateRandom();
            }
            // The old renderer is disposed before it is replaced, since loading can repeat through
            // input messages.
            if (_AvatarRenderer != null)
                _AvatarRenderer.Dispose();
            _AvatarRenderer = new AvatarRenderer(_AvatarDesc, true);
            _AvatarRenderer.LightDirection = new Vector3(0, 0, 1);
            _AvatarRenderer.AmbientLightColor = new Vector3(.5f, .5f, .5f);
            // Sets the Stand0 preset at its start; this animation supplies the bone transforms
            // that Draw passes to the renderer.
            _AvatarAnimation = new AvatarAnimation(AvatarAnimationPreset.Stand0);
            _AvatarAnimation.CurrentPosition = new TimeSpan(0);
        }

        private void unloadAvatar()
        {
            _AvatarDesc = null;
            if (_AvatarRenderer != null)
                _AvatarRenderer.Dispose();
            _AvatarRenderer = null;
            _AvatarAnimation = null;
        }

        #endregion

        #region Rx from Input Dispatcher
        public bool messageRx(Message m)
        {
            // Only input messages are handled, and each action fires only when its value is true.
            // NEXT and PREV wrap around the list of expressions.
            if (m.MessageType == (int)MessageTypes.Input)
            {
                InputDispatcher.InputMessage im = (InputDispatcher.InputMessage)m;

                if (im.Name == "RANDOM_AVATAR")
                {
                    if (im.ValueBool == true)
                    {
                        this.loadAvatar(true);
                    }
                }
                else if (im.Name == "MY_AVATAR")
                {
                    if (im.ValueBool == true)
                    {
                        this.loadAvatar(false);
                    }
                }
                else if (im.Name == "NEXT_EXPRESSION")
                {
                    if (im.ValueBool == true)
                    {
                        // With six expressions, index 5 steps to 6 and wraps to 0.
                        _CurrentExpression++;
                        if (_CurrentExpression >= _AvatarExpressions.Count)
                        {
                            _CurrentExpression = 0;
                        }
                    }
                }
                else if (im.Name == "PREV_EXPRESSION")
                {
                    if (im.ValueBool == true)
                    {
                        // Index 0 steps to -1 and wraps to the last index, 5.
                        _CurrentExpression--;

                        if (_CurrentExpression < 0)
                        {
                            _CurrentExpression = _AvatarExpressions.Count - 1;
                        }
                    }
                }

            }

            // The handler returns false for every message.
            return false;
        }
        #endregion

        /// <summary>
        /// Write-only. The value is used as the input player index and, cast to PlayerIndex, to
        /// pick the signed-in gamer.
        /// </summary>
        public int FirstPlayer
        {
            set
            {
                _FirstPlayer = value;
            }
        }
    }
}

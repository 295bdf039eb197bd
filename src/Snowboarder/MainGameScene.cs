/*
 * Runs a play session of a level on top of GameScene: an optional intro camera flight along a
 * spline, the live run, a game-over menu with high-score saving, and a replay mode. While
 * recording, each physics step keyframes the ragdoll, particles, chase camera, controller overlay,
 * this scene's texts and pickups, and every catapult at one shared _GameTime. Replay stops physics
 * and seeks all of them to a playhead driven by triggers, bumpers and stick turning. Menus loaded
 * from XML answer through callbacks that change the shared _Paused and _OnTop flags. Replays save
 * to and load from a versioned binary file in one fixed recorder order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Box2DX.Dynamics;
using Box2DX.Common;
using System.Threading;
using System.IO;

using Elnevo.Graphics;
using Elnevo.Input;
using Elnevo.Threading;
using Elnevo.UI;
using Elnevo.Audio;
using Elnevo.Utilities;
using Elnevo.Messaging;
using Elnevo.Storage;

using Microsoft.Xna.Framework.GamerServices;

namespace Snowboarder
{
	/// <summary>
	/// Main game screen and action
	/// </summary>
	class MainGameScene : GameScene
    {
        //
        // DELEGATES
        //
        public delegate bool HighScoreCheck(int score);
        /// <summary>
        /// Called with the score and a name; this scene passes the gamertag of the signed-in first
        /// player as the name.
        /// </summary>
        public delegate void SaveHighScore(int score, string name);

        /// <summary>
        /// Seconds between reaching the end trigger and the game-over menu appearing; physics also
        /// stops once the timer passes this value.
        /// </summary>
        const float _GameOverTimerDuration = 1.5f;
        /// <summary>
        /// Camera used while the intro flies along the intro spline; the chase camera replaces it
        /// when the intro ends.
        /// </summary>
        IntroCam _IntroCam = null;
        ControllerOverlay _ControllerOverlay = null;
        /// <summary>
        /// Invoked once per finished run, when the game-over timer passes its duration, to decide
        /// whether the score is waiting to be saved.
        /// </summary>
        HighScoreCheck _HighScoreCheckDelegate = null;
        SaveHighScore _SaveHighScoreDelegate = null;

        /// <summary>
        /// _GameOver is set by the first end-trigger hit of a run, and _GameOverTimer counts up
        /// from 0 after that.
        /// </summary>
        bool _GameOver = false;
        float _GameOverTimer = 0;

        /// <summary>
        /// True while the run is being played and keyframed; false in replay mode, where physics is
        /// off and input moves the playhead.
        /// </summary>
        bool _GameRecording = true;
        /// <summary>
        /// _GameTime is the recording clock while recording and the replay playhead afterwards;
        /// _GameTimeDur is the length of what was recorded or loaded, and it bounds the playhead.
        /// </summary>
        float _GameTime = 0;
        float _GameTimeDur = 0;

        Texture2D _ReplayNumbers = null;
        Texture2D _ReplayDial = null;
        /// <summary>
        /// Replay speed in recorded seconds per real second, kept within -5 to 5; negative values
        /// play backwards and 0 holds the current frame.
        /// </summary>
        float _PlaybackSpeed = 0;
        /// <summary>
        /// Speed latched on updates with no trigger or stick input. Trigger and bumper changes are
        /// measured from it, so a half-pressed trigger gives a speed between it and the next whole
        /// step.
        /// </summary>
        float _PlaybackSpeedBase = 0;
        /// <summary>
        /// While true, stick rotation sets the speed directly instead of the triggers.
        /// </summary>
        bool _ReplayScrub = false;
        /// <summary>
        /// Opacity of the replay HUD, from 0 to 1, changed gradually by the fade tasks.
        /// </summary>
        float _ReplayHUDAlpha = 1.0f;
        PixelProgressBar _ReplayBar = null;
        /// <summary>
        /// Stick vectors from the previous update, compared with the current ones to measure how
        /// far each stick has turned.
        /// </summary>
        Vector2 _lsL = Vector2.Zero;
        Vector2 _rsL = Vector2.Zero;

        bool _InIntro = false;
        /// <summary>
        /// _IntroTimer counts seconds into the intro; _IntroDuration is its total, set in
        /// _resetLevel from the spline length.
        /// </summary>
        float _IntroTimer = 0;
        float _IntroDuration = 0;
        /// <summary>
        /// Set when the player skips the intro; _resetLevel then leaves the intro out on retries
        /// until the next loadScene clears the flag.
        /// </summary>
        bool _SkippedIntro = false;

        /// <summary>
        /// True when the finished run's score passed the high-score check and has not yet been
        /// saved or declined.
        /// </summary>
        bool _HighScore = false;

        /// <summary>
        /// True when the current replay was read from a file; the replay menu then offers no save
        /// entry, and leaving the replay exits the scene.
        /// </summary>
        bool _NativeReplay = false;
        string _ReplayName = String.Empty;

		public MainGameScene( Microsoft.Xna.Framework.Game game, InputDispatcher dispatch, float aspect )
			: base( game, dispatch, aspect )
		{
            // The intro camera is built here so it exists before any scene load; each intro update
            // replaces its position.
            _IntroCam = new IntroCam(new Vector3(0, -2, -5), aspect);
		}

		public override void Initialize()
		{
			base.Initialize();
		}

		protected override void LoadContent()
		{
            base.LoadContent();

            _ReplayDial = Content.Load<Texture2D>("Textures/replay_dial");
            _ReplayNumbers = Content.Load<Texture2D>("Textures/replay_numbers");

            // The overlay is created here, so the FirstPlayer setter, which uses it, must not run
            // before LoadContent.
            _ControllerOverlay = new ControllerOverlay(Content, _InputDispatch, _FirstPlayer);
            // The replay bar spans 10% to 90% of the screen width and 10% to 14% of its height.
            _ReplayBar = new PixelProgressBar(ScreenCoord.toRectangle(new ScreenCoord(0.1f, 0.1f), new ScreenCoord(0.9f, 0.14f)),
                PixelProgressBar.ProgressBarDirection.Horizontal, 64, 3, GraphicsDevice);
		}

        protected override void _oncePerFrame(float elapsed)
        {
            // Counts the shown score up toward the real score. Example: a speed of 1000 and a
            // 0.016 s frame add 16 points, capped at _CurrentScore; the product is truncated to an
            // int first.
            if (_DisplayScore < _CurrentScore)
            {
                int elapsedscore = (int)(_DisplayScoreCountSpeed * elapsed);
                _DisplayScore = Math.Min(_DisplayScore + elapsedscore, _CurrentScore);
            }

            // The <= test keeps this block running until the timer passes the duration, so the
            // menu setup inside runs exactly once per game over.
            if (_GameOver && _GameOverTimer <= _GameOverTimerDuration)
            {
                _GameOverTimer += elapsed;

                if (_GameOverTimer > _GameOverTimerDuration)
                {
                    // The high-score result is taken before the menu opens, because
                    // gameOverMenuAction reads _HighScore when a choice is confirmed.
                    _HighScore = _HighScoreCheckDelegate(_CurrentScore);

                    Menu.Navigation[] acceptable = new Menu.Navigation[4];
                    acceptable[0] = Menu.Navigation.OK;
                    acceptable[1] = Menu.Navigation.Cancel;
                    acceptable[2] = Menu.Navigation.Up;
                    acceptable[3] = Menu.Navigation.Down;

                    // The game-over menu accepts only OK, Cancel, Up and Down, and
                    // gameOverMenuAction handles its choices.
                    Menu m = XMLMenuLoader.loadFromXML(FileFinder.getFullPathTo("Content/Menus/GameOverMenu.menu"), gameOverMenuAction, acceptable, Content);
                    _ShowHideMenuDelegate(true, m);
                    ((SnowboarderGame)Game).MenuPos = ScreenCoord.toScreen(new ScreenCoord(0.32f, 0.5f));
                    ((SnowboarderGame)Game).MenuGoalPos = ScreenCoord.toScreen(new ScreenCoord(0.32f, 0.4f));
                    ((SnowboarderGame)Game).startTransition(0.25f);
                    // Clearing _OnTop stops replay input and the RESET and REPLAY buttons from
                    // acting while the menu covers the scene.
                    _OnTop = false;

                    // The ragdoll slide and rocket sounds are paused while the menu is up.
                    _RagdollSlideCue.Pause();
                    _RocketCue.Pause();
                    SoundManager.Play("MenuClick");
                }
            }
        }

        protected override void _oncePerNoPhysicsUpdate(float elapsed)
        {
            // During the intro this block replaces both the replay and debug camera code; the
            // early return skips them.
            if (_InIntro && !_Paused)
            {
                // Comparing the previous and new timer values catches the single update in which
                // the intro duration is crossed, so the closing transition starts once.
                float lasttimer = _IntroTimer;
                _IntroTimer += elapsed;
                if (lasttimer < _IntroDuration && _IntroTimer >= _IntroDuration)
                {
                    Transitioner.Texture = ((SnowboarderGame)Game).TransitionFaceTex;
                    Transitioner.goTransition(new TransitionEffect_ClampClose(), _endIntroTransitionDone);                    
                }
                else
                {
                    // The spline parameter is eased with a cosine: 0.5 + cos(t/duration·π)·0.5
                    // runs from 1 at the start to 0 at the end, so the camera travels the spline
                    // from its far end back to its start, slowly at both ends. Example: halfway
                    // through, cos(π/2) = 0 gives 0.5. The point is then rotated and offset into
                    // the level.
                    _IntroCam.CameraPosition = _IntroSplinePos + MathHelpers.rotateVector(_IntroSpline.calculatePoint(0.5f + (float)Math.Cos(_IntroTimer / _IntroDuration * Math.PI) * 0.5f, 20), _IntroSplineRot);
                }
                return;
            }


            // Replay controls, which run only after recording has stopped.
            if ( !_GameRecording )
            {
                Vector2 lsStateNew = _InputDispatch.getInputStateVector2Current(_FirstPlayer, "A1_X", "A1_Y");
                // The Z of the cross product of the new and previous stick vectors takes its sign
                // from the turn direction and grows with the angle and deflection. Example:
                // previous (1,0) and new (0,1) give 0·0 − 1·1 = −1.
                float LSangleChange = Vector3.Cross(new Vector3(lsStateNew, 0), new Vector3(_lsL, 0)).Z;
                Vector2 rsStateNew = _InputDispatch.getInputStateVector2Current(_FirstPlayer, "A2_X", "A2_Y");
                float RSangleChange = Vector3.Cross(new Vector3(rsStateNew, 0), new Vector3(_rsL, 0)).Z;
                _lsL = lsStateNew;
                _rsL = rsStateNew;

                // Right trigger minus left trigger, so pulling the right trigger speeds up and
                // pulling the left trigger slows down or reverses.
                float TriggerChange = _InputDispatch.getInputStateFloatCurrent(_FirstPlayer, "RT")
                    - _InputDispatch.getInputStateFloatCurrent(_FirstPlayer, "LT");

                if ( _OnTop )
                {
                    if (_ReplayScrub)
                    {
                        // While scrubbing, the stick turning faster sets the speed, times four;
                        // any trigger pull over 0.05 ends the scrub.
                        _PlaybackSpeed = (System.Math.Abs(LSangleChange) > System.Math.Abs(RSangleChange) ? LSangleChange : RSangleChange) * 4.0f;
                        if ( System.Math.Abs(TriggerChange) > 0.05f )
                            _ReplayScrub = false;
                    }
                    else if (TriggerChange > 0.0f)
                    {
                        // The right trigger blends from the latched speed toward the next whole
                        // number above it. Example: base 1.0 and trigger 0.5 give next 2 and speed
                        // max(1 + (2−1)·0.5, current) = 1.5. Math.Max keeps a speed that is
                        // already higher.
                        int nextspeed = (int)(_PlaybackSpeedBase + 1);
                        _PlaybackSpeed = Math.Max(_PlaybackSpeedBase + (nextspeed - _PlaybackSpeedBase) * TriggerChange, _PlaybackSpeed);
                        _ReplayScrub = false;
                    }
                    else if (TriggerChange < 0.0f)
                    {
                        // Next whole step below the latched speed. Subtracting 0.001 from a
                        // positive base lets truncation land on the integer below it; a zero or
                        // negative base drops by one before truncating toward zero. Examples: base
                        // 1.0 gives 0, base 0.5 gives 0, base 0 gives −1, base −1 gives −2.
                        int nextspeed = (int)(_PlaybackSpeedBase - (_PlaybackSpeedBase > 0 ? 0.001f : 1));
                        // Math.Min keeps a speed that is already lower; the trigger amount is
                        // negated so a full left pull reaches the lower step.
                        _PlaybackSpeed = Math.Min(_PlaybackSpeedBase + (nextspeed - _PlaybackSpeedBase) * -TriggerChange, _PlaybackSpeed);
                        _ReplayScrub = false;
                    }
                    else if (System.Math.Abs(RSangleChange) > 0.1f || System.Math.Abs(LSangleChange) > 0.1f)
                    {
                        _ReplayScrub = true;
                        _PlaybackSpeed = 0;
                    }
                    else
                        _PlaybackSpeedBase = _PlaybackSpeed;

                    // The playhead is clamped to the recorded span, and reaching either end also
                    // stops playback.
                    _PlaybackSpeed = MathHelpers.clipToLimits(_PlaybackSpeed, -5, 5);
                    _GameTime += elapsed * _PlaybackSpeed;
                    if (_GameTime > _GameTimeDur)
                    {
                        _GameTime = _GameTimeDur;
                        _PlaybackSpeed = 0;
                    }
                    if (_GameTime < 0)
                    {
                        _GameTime = 0;
                        _PlaybackSpeed = 0;
                    }

                    // The bar shows the playhead as a fraction of the recorded length.
                    _ReplayBar.Progress = _GameTime / _GameTimeDur;

                    // Recorders are seeked only while the playhead moves, so a held frame keeps
                    // its state without repeated seeks.
                    if (_PlaybackSpeed != 0.0f)
                    {
                        _Ragdoll.setPlaybackTime(_GameTime);
                        _ParticleManager.setPlaybackTime(_GameTime);
                        _ChaseCam.setPlaybackTime(_GameTime);

                        _ControllerOverlay.setPlaybackTime(_GameTime);

                        setPlaybackTime(_GameTime);
                        foreach (Catapult catapult in _Catapults)
                            catapult.setPlaybackTime(_GameTime);
                    }
                }
            }
            else if (_DebugON)
            {
                // Debug camera: each update moves yaw, pitch and distance 10% of the way toward
                // targets taken from the right stick and the triggers, which smooths them. The
                // look offset eases back toward zero.
                SnowboarderCam cca = _ChaseCam;
                cca.Enabled = true;
                // The yaw target is stick X·180 and the pitch target is stick Y·−90, so a full
                // deflection gives 180 or −90.
                cca.CamYaw = cca.CamYaw + ((_InputDispatch.getInputStateFloatCurrent(_FirstPlayer, "A2_X") * 180.0f) - cca.CamYaw) * 0.1f;
                cca.CamPitch = cca.CamPitch + ((_InputDispatch.getInputStateFloatCurrent(_FirstPlayer, "A2_Y") * -90.0f) - cca.CamPitch) * 0.1f;
                // The distance target is ((LT−RT)·0.5 + 0.5)·10 + 1: 1 with only RT held, 11 with
                // only LT held, and 6 with neither.
                cca.CamDistance = cca.CamDistance + ((((_InputDispatch.getInputStateFloatCurrent(_FirstPlayer, "LT") - _InputDispatch.getInputStateFloatCurrent(_FirstPlayer, "RT")) * 0.5f + 0.5f) * 10.0f + 1.0f - cca.CamDistance) * 0.1f);
                cca.LookOffset = cca.LookOffset + ((Vector3.Zero - cca.LookOffset) * 0.1f);
            }
        }


        // ONCE PER PHYSICS UPDATE
        protected override void _oncePerPhysicsUpdate(float elapsed)
        {
            // A zero step records nothing. Each positive step advances the recording clock,
            // extends the recorded length to match, and stamps every recorder at that time, so all
            // replay tracks share one timeline.
            if (elapsed > 0.0f)
            {
                _GameTime += elapsed;
                _GameTimeDur = _GameTime;

                _Ragdoll.addKeyframe(_GameTime, true);
                _ParticleManager.addKeyframe(_GameTime, true);
                _ChaseCam.addKeyframe(_GameTime, true);

                _ControllerOverlay.addKeyframe(_GameTime, true);
                addKeyframe(_GameTime, true);
                foreach (Catapult catapult in _Catapults)
                    catapult.addKeyframe(_GameTime, false);
            }

            // The overlay updates on every physics call, including zero-length ones.
            _ControllerOverlay.update();
        }

        protected override void _handleOnGround()
        {
        }

        protected override void _handleTakeoff()
        {
        }

        protected override void _handleLanded()
        {
            base._handleLanded();
        }

        protected override bool _allowPhysicsUpdate()
        {
            // Physics runs only during normal play: not with the debug camera, while paused, in
            // replay or in the intro. It also runs only until the game-over timer reaches its
            // duration, which freezes the run while the menu appears.
            return !_DebugON && !_Paused && _GameOverTimer < _GameOverTimerDuration && _GameRecording && !_InIntro;
        }

        /// <summary>
        /// Called when the closing transition covers the screen, at the end of the intro or after a
        /// skip. The chase camera starts from the intro camera's position so the handover does not
        /// jump, and then the opening transition reveals it.
        /// </summary>
        void _endIntroTransitionDone()
        {
            _InIntro = false;
            _ChaseCam.CameraPosition3 = _IntroCam.CameraPosition3;

            _Camera = _ChaseCam;
            Transitioner.goTransition(new TransitionEffect_ClampOpen(), _endIntroTransitionComplete);
        }

        void _endIntroTransitionComplete()
        {

        }

        protected override void _killRagdoll()
        {
            // Only the first death acts; later calls return before reaching the base or the
            // wipeout text.
            if ( !_RagdollAlive )
                return;

			base._killRagdoll();

            // Every screen text is aged by 1000 before the wipeout text is placed so that a free
            // slot is found; if none is found, the text is neither shown nor recorded.
            for (int i = 0; i < _MaxScreenTexts; i++)
                _ScreenTexts[i].update(1000);
            int newInd = _findOpenScreenText();
            if (newInd != -1)
            {
                _ScreenTexts[newInd].set("WIPEOUT!", 
                    new Vector2(GraphicsDevice.Viewport.Width * 0.5f, GraphicsDevice.Viewport.Height * 0.5f),
                    new Vector2(4.0f, 4.0f),
                    new Vector2(0.0f, GraphicsDevice.Viewport.Height * -0.1f),
                    new Vector2(2.0f, 2.0f), 
                    2.0f, 
                    Color.Magenta);

                // The same values go into _addedText, so the next addKeyframe stores this text at
                // that game time and a replay can show it again.
                TextKeyframe newKey = new TextKeyframe();
                newKey._color = Color.Magenta;
                newKey._life = 2;
                newKey._pos = new Vector2(GraphicsDevice.Viewport.Width * 0.5f, GraphicsDevice.Viewport.Height * 0.5f);
                newKey._scale = new Vector2(4.0f, 4.0f);
                newKey._scaleVel = new Vector2(2.0f, 2.0f);
                newKey._text = "WIPEOUT!";
                newKey._vel = new Vector2(0.0f, GraphicsDevice.Viewport.Height * -0.1f);

                _addedText.Add(newKey);
            }
		}
		
		protected override void _onHitRocket()
		{
			base._onHitRocket();
		}

		protected override void _onHitEndTrigger()
		{
			base._onHitEndTrigger();

			// Only the first end-trigger hit starts the game-over timer; later hits do not restart
			// it.
			if ( !_GameOver )
			{
				_GameOver = true;
                _GameOverTimer = 0;
			}
		}

		public override void Draw( GameTime gameTime )
		{
			base.Draw( gameTime );

            // Both branches set point sampling and alpha blending. Only replay mode draws the HUD:
            // the speed dial, controller overlay and progress bar, all faded by _ReplayHUDAlpha.
            _SB.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.None, Matrix.Identity);

            if (_GameRecording)
            {
                // Samplers
                GraphicsDevice.SamplerStates[0] = SamplerState.PointClamp;
                GraphicsDevice.RenderState.AlphaBlendEnable = true;
            }
            else
            {
                Vector2 dialPos = ScreenCoord.toScreen(new ScreenCoord(0.75f, 0.75f));

                GraphicsDevice.SamplerStates[0] = SamplerState.PointClamp;
                GraphicsDevice.RenderState.AlphaBlendEnable = true;

                _SB.Draw(  _ReplayNumbers,
                            dialPos,
                            new Rectangle(0, 0, _ReplayNumbers.Width, _ReplayNumbers.Height),
                            new Color(1.0f, 1.0f, 1.0f, _ReplayHUDAlpha),
                            0.0f,
                            new Vector2(40.0f, 40.0f),
                            new Vector2(4.0f, 4.0f) * ScreenCoord.ResConvertFactor,
                            SpriteEffects.None,
                            1.0f
                            );        	

                // The dial needle turns π/6 per unit of speed: speed 3 points it 90°, and the ±5
                // limits give ±150°.
                _SB.Draw( _ReplayDial,
                            dialPos,
                            new Rectangle(0, 0, _ReplayDial.Width, _ReplayDial.Height),
                            new Color(1.0f, 1.0f, 1.0f, _ReplayHUDAlpha),
                            _PlaybackSpeed * MathHelper.Pi / 6.0f,
                            new Vector2(_ReplayDial.Width * 0.5f, _ReplayDial.Height * 0.5f),
                            new Vector2(4.0f, 4.0f) * ScreenCoord.ResConvertFactor,
                            SpriteEffects.None,
                            1.0f
                            );

                _ControllerOverlay.draw(_SB, ScreenCoord.toScreen(new ScreenCoord(0.15f, 0.75f)), new Vector2(5.0f, 5.0f) * ScreenCoord.ResConvertFactor, _ReplayHUDAlpha);

                // Each frame the bar colours keep their RGB values and take the current HUD alpha.
                _ReplayBar.BorderColor = new Color(_ReplayBar.BorderColor, _ReplayHUDAlpha);
                _ReplayBar.ProgressColor = new Color(_ReplayBar.ProgressColor, _ReplayHUDAlpha);
                _ReplayBar.draw(_SB);
            }


            _SB.End();



            // Text pass: the score and prompts while recording, the playback prompts in replay.
            _Font.begin();

            GraphicsDevice.SamplerStates[0] = SamplerState.PointClamp;
            if (_GameRecording)
            {
                string scoreStr = _DisplayScore.ToString();
                // The score is right-aligned at 80% of the screen width by subtracting its width
                // at scale 6.
                Vector2 scorePos = ScreenCoord.toScreen(new ScreenCoord(0.8f, 0.2f)) - new Vector2(_Font.stringWidth(ref scoreStr, 6.0f * ScreenCoord.ResConvertFactor.X), 0.0f);

                // Each label is drawn twice, a black copy shifted right by one scale unit and then
                // the coloured copy over it, which makes the drop shadow.
                _Font.drawString(ref scoreStr, scorePos + new Vector2(6.0f, 0.0f) * ScreenCoord.ResConvertFactor.X, new Vector2(6.0f, 6.0f) * ScreenCoord.ResConvertFactor, Color.Black);
                _Font.drawString(ref scoreStr, scorePos, new Vector2(6.0f, 6.0f) * ScreenCoord.ResConvertFactor, Color.GreenYellow);

                // SHOW THE RETRY BUTTON
                if (!_RagdollAlive && !_GameOver && !_Paused)
                {
                    // The retry and view-replay prompts show while the rider is dead mid-run and
                    // the game is not paused.
                    string retryStr = "\u04AE {col:255,255,0}RETRY";
                    Vector2 retryPos = ScreenCoord.toScreen(new ScreenCoord(0.5f, 0.75f));

                    float retryScale = 4.0f;
                    // Fake Drop Shadow
                    _Font.drawStringCentered(ref retryStr, retryPos + new Vector2(retryScale * ScreenCoord.ResConvertFactor.X, 0), new Vector2(retryScale, retryScale) * ScreenCoord.ResConvertFactor, Color.Black, true);
                    _Font.drawStringCentered(ref retryStr, retryPos, new Vector2(retryScale, retryScale) * ScreenCoord.ResConvertFactor, Color.White);

                    retryStr = "\u0425 {col:65,65,255}VIEW REPLAY";
                    // The last two ScreenCoord arguments add an offset of zero and one string
                    // height, so the second prompt sits one line below the first.
                    retryPos = ScreenCoord.toScreen(new ScreenCoord(0.5f, 0.75f, 0.0f, _Font.stringSize(retryStr, new Vector2(retryScale, retryScale)).Y * ScreenCoord.ResConvertFactor.Y));
                    // Fake Drop Shadow
                    _Font.drawStringCentered(ref retryStr, retryPos + new Vector2(retryScale * ScreenCoord.ResConvertFactor.X, 0), new Vector2(retryScale, retryScale) * ScreenCoord.ResConvertFactor, Color.Black, true);
                    _Font.drawStringCentered(ref retryStr, retryPos, new Vector2(retryScale, retryScale) * ScreenCoord.ResConvertFactor, Color.White);
                }
                // SHOW SKIP INTRO BUTTON
                else if (_InIntro)
                {
                    string introskipStr = "\u0410 {col:100,255,100}SKIP INTRO";
                    Vector2 introskipPos = ScreenCoord.toScreen(new ScreenCoord(0.5f, 0.75f));
                    float introskipScale = 4.0f;
                    // Fake Drop Shadow
                    _Font.drawStringCentered(ref introskipStr, introskipPos + new Vector2(introskipScale * ScreenCoord.ResConvertFactor.X, 0), new Vector2(introskipScale, introskipScale) * ScreenCoord.ResConvertFactor, Color.Black, true);
                    _Font.drawStringCentered(ref introskipStr, introskipPos, new Vector2(introskipScale, introskipScale) * ScreenCoord.ResConvertFactor, Color.White);
                }
            }
            else
            {
                if (_OnTop)
                {
                    // The label reads PAUSE while playback moves on its own, and PLAY when
                    // playback is stopped or scrubbing.
                    string playstr = (_PlaybackSpeed != 0.0f && !_ReplayScrub) ? "\u0410 {col:100,255,100}PAUSE" : "\u0410 {col:100,255,100}PLAY";
                    Vector2 playPos = ScreenCoord.toScreen(new ScreenCoord(0.5f, 0.75f));
                    float playScale = 4.0f;
                    // Play/pause is hidden once the playhead reaches the end; back-to-start shows
                    // only after the playhead has left 0.
                    if (_GameTime < _GameTimeDur)
                    {
                        // Fake Drop Shadow
                        _Font.drawStringCentered(ref playstr, playPos + new Vector2(playScale * ScreenCoord.ResConvertFactor.X, 0), new Vector2(playScale, playScale) * ScreenCoord.ResConvertFactor, new Color(0.0f, 0.0f, 0.0f, _ReplayHUDAlpha), true);
                        _Font.drawStringCentered(ref playstr, playPos, new Vector2(playScale, playScale) * ScreenCoord.ResConvertFactor, new Color(1.0f, 1.0f, 1.0f, _ReplayHUDAlpha));
                    }

                    if (_GameTime > 0.0f)
                    {
                        playstr = "\u0425 {col:65,65,255}BACK TO START";
                        // Measured from "P" at the scaled size, this line sits one text height
                        // below; the toggle line uses double scale for two heights.
                        playPos = ScreenCoord.toScreen(new ScreenCoord(0.5f, 0.75f, 0.0f, _Font.stringSize("P", new Vector2(playScale, playScale) * ScreenCoord.ResConvertFactor).Y));
                        _Font.drawStringCentered(ref playstr, playPos + new Vector2(playScale * ScreenCoord.ResConvertFactor.X, 0), new Vector2(playScale, playScale) * ScreenCoord.ResConvertFactor, new Color(0.0f, 0.0f, 0.0f, _ReplayHUDAlpha), true);
                        _Font.drawStringCentered(ref playstr, playPos, new Vector2(playScale, playScale)  * ScreenCoord.ResConvertFactor, new Color(1.0f, 1.0f, 1.0f, _ReplayHUDAlpha));
                    }

                    // The toggle-HUD prompt disappears once the HUD has fully faded out.
                    if (_ReplayHUDAlpha > 0.0f)
                    {
		         	   playstr = "\u04AE {col:255,255,0}TOGGLE HUD";
		         	   playPos = ScreenCoord.toScreen(new ScreenCoord(0.5f, 0.75f, 0.0f, _Font.stringSize("P", new Vector2(playScale, playScale)*2.0f * ScreenCoord.ResConvertFactor).Y));
		         	   _Font.drawStringCentered(ref playstr, playPos + new Vector2(playScale * ScreenCoord.ResConvertFactor.X, 0), new Vector2(playScale, playScale)  * ScreenCoord.ResConvertFactor, new Color(0.0f, 0.0f, 0.0f, _ReplayHUDAlpha), true);
		         	   _Font.drawStringCentered(ref playstr, playPos, new Vector2(playScale, playScale)  * ScreenCoord.ResConvertFactor, new Color(1.0f, 1.0f, 1.0f, _ReplayHUDAlpha));
                    }
                }
            }

            _Font.end();
        }

        protected override void buildSunMatrices()
        {
            // Outside the intro, the base builds the sun matrices.
            if ( !_InIntro )
            {
                base.buildSunMatrices();
                return;
            }

            // During the intro the shadow view follows the intro camera. It looks at the camera's
            // point from 30 units back along the light direction, with a 100×100 orthographic box
            // from 0.1 to 1000.
            Vector3 target = new Vector3(_IntroCam.CameraPosition, 0);
            Vector3 fromSun = _BasicEffect.DirectionalLight0.Direction;

            _SunView = Matrix.CreateLookAt(target - fromSun * 30, target, Vector3.Up);
            _SunProjection = Matrix.CreateOrthographic(100, 100, 0.1f, 1000);
        }

		public override bool messageRx( Message msg )
		{
			// The base gets each message first, and if it consumes the message nothing here runs.
			// Otherwise the result is false, even when an input is acted on here.
			bool ret = base.messageRx(msg);
			if ( ret )
				return true;

			if ( !Enabled )
				return false;

			if ( msg.MessageType == (int)MessageTypes.Input )
            {
                InputDispatcher.InputMessage inputMsg = (InputDispatcher.InputMessage)msg;

                if ( inputMsg.Name == "RESET" )
                {
                    if ( inputMsg.Player != _FirstPlayer )
                        return false;

                    // RESET acts on the first player's press edge (down now, up before), only
                    // while playing and with no menu open; the level resets when the closing
                    // transition completes.
                    if (inputMsg.ValueBool && !inputMsg.OldValueBool && _OnTop && _GameRecording)
                    {
                        Transitioner.Texture = ((SnowboarderGame)Game).TransitionFaceTex;
                        Transitioner.goTransition(new TransitionEffect_ClampClose(), _resetLevelTransitionCloseComplete);
                        SoundManager.Play("MenuClick");
                    }
                }
                else if (inputMsg.Name == "REPLAY")
                {
                    if (inputMsg.Player != _FirstPlayer)
                        return false;

                    // Replay can be entered only after the ragdoll has died, on a press edge, with
                    // no menu open.
                    if (inputMsg.ValueBool && !inputMsg.OldValueBool && _OnTop && !_RagdollAlive)
                    {
                        _goReplay();
                        SoundManager.Play("MenuClick");
                    }
                }
                else if ( inputMsg.Name == "PAUSE" && inputMsg.ValueBool )
                {
                    // PAUSE checks only that the button is down, not its edge. During a live run
                    // it opens or closes the pause menu; once the run is over and still recording,
                    // it is ignored.
                    if (_GameRecording && !_GameOver)
                    {
                        if (!_Paused)
                            _goPause();
                        else
                        {
                            _ShowHideMenuDelegate(false, null);
                            _ChaseCam.Enabled = true;
                            _OnTop = true;
                            _Paused = false;
                            SoundManager.Play("MenuBack");
                        }
                    }
                    else if (!_GameRecording)
                    {
                        // In replay, PAUSE opens the replay menu when none is up and closes it
                        // otherwise.
                        if (_OnTop)
                        {
                            Menu.Navigation[] acceptable = new Menu.Navigation[4];
                            acceptable[0] = Menu.Navigation.OK;
                            acceptable[1] = Menu.Navigation.Cancel;
                            acceptable[2] = Menu.Navigation.Up;
                            acceptable[3] = Menu.Navigation.Down;

                            Menu m = XMLMenuLoader.loadFromXML(FileFinder.getFullPathTo("Content/Menus/Replay.menu"), replayMenuAction, acceptable, Content);
                            // A save submenu is added only for replays not loaded from file: ID 98
                            // is the name input, limited to 32 characters, 99 saves and 100
                            // cancels, and each entry routes to replayMenuAction.
                            if (!_NativeReplay)
                            {
                                Menu sub = new Menu("Save Replay", m, 3);
                                foreach (Menu.Navigation nav in acceptable)
                                    sub.addEvent(replayMenuAction, nav);

                                Menu_TextInput name = new Menu_TextInput("Name", "New Replay", sub, 98);
                                name.MaxLength = 32;

                                Menu save = new Menu("Save!", sub, 99);
                                foreach (Menu.Navigation nav in acceptable)
                                    save.addEvent(replayMenuAction, nav);

                                Menu cancel = new Menu("Cancel", sub, 100);
                                foreach (Menu.Navigation nav in acceptable)
                                    cancel.addEvent(replayMenuAction, nav);
                            }

                            _ShowHideMenuDelegate(true, m);
                            ((SnowboarderGame)Game).MenuPos = ScreenCoord.toScreen(new ScreenCoord(0.35f, 0.5f));
                            ((SnowboarderGame)Game).MenuGoalPos = ScreenCoord.toScreen(new ScreenCoord(0.35f, 0.4f));
                            ((SnowboarderGame)Game).startTransition(0.25f);
                            _OnTop = false;
                            // Setting paused and a speed of zero halts the playhead behind the
                            // menu.
                            _Paused = true;
                            _PlaybackSpeed = 0;
                            SoundManager.Play("MenuClick");
                        }
                        else
                        {
                            _ShowHideMenuDelegate(false, null);
                            _OnTop = true;
                            _Paused = false;
                            SoundManager.Play("MenuBack");
                        }
                    }
                }
                else if (inputMsg.Name == "RB" && inputMsg.ValueBool)
                {
                    if (!_GameRecording)
                    {
                        // Bumpers jump to the next whole speed from the latched base, truncating
                        // toward zero: base 2.5 gives 3 on RB and 1 on LB, and base −0.5 gives 0
                        // on RB.
                        int nextspeed = (int)(_PlaybackSpeedBase + 1);
                        _PlaybackSpeed = nextspeed;
                        _PlaybackSpeed = MathHelpers.clipToLimits(_PlaybackSpeed, -5, 5);
                        _ReplayScrub = false;
                        SoundManager.Play("MenuToggle");
                    }
                }
                else if (inputMsg.Name == "LB" && inputMsg.ValueBool)
                {
                    if (!_GameRecording)
                    {
                        int nextspeed = (int)(_PlaybackSpeedBase - 1);
                        _PlaybackSpeed = nextspeed;
                        _PlaybackSpeed = MathHelpers.clipToLimits(_PlaybackSpeed, -5, 5);
                        _ReplayScrub = false;
                        SoundManager.Play("MenuToggle");
                    }
                }
                else if ( inputMsg.Name == "OK" && inputMsg.ValueBool )
                {
                    if (!_GameRecording && _OnTop)
                    {
                        // OK switches between stopped and normal speed 1, and ends any scrub.
                        if (_PlaybackSpeed != 0.0f)
                            _PlaybackSpeed = 0.0f;
                        else
                            _PlaybackSpeed = 1.0f;
                        _ReplayScrub = false;
                        SoundManager.Play("MenuToggle");
                    }
                    else if (_InIntro)
                    {
                        // Only the first player may skip the intro; _SkippedIntro keeps it skipped
                        // on retries.
                        if (inputMsg.Player != _FirstPlayer)
                            return false;

                        Transitioner.Texture = ((SnowboarderGame)Game).TransitionFaceTex;
                        Transitioner.goTransition(new TransitionEffect_ClampClose(), _endIntroTransitionDone);
                        _SkippedIntro = true;
                        SoundManager.Play("MenuClick");
                    }
                }
                else if ( inputMsg.Name == "REPLAY_HUD_TOGGLE" && inputMsg.ValueBool )
                {
                    // The fade direction is picked from which side of 0.5 the alpha is on. A
                    // press during a fade queues its fade behind the running one.
                    if (_ReplayHUDAlpha < 0.5f)
                        _managedThread.AddTaskImmediate(new ThreadTask(fadeInReplayHud));
                    else
                        _managedThread.AddTaskImmediate(new ThreadTask(fadeOutReplayHud));
                }
                else if (inputMsg.Name == "RESET_REPLAY" && inputMsg.ValueBool && !_GameRecording)
                {
                    // Jumps every recorder back to time 0 and leaves the speed as it was.
                    _GameTime = 0;
                    _Ragdoll.setPlaybackTime(_GameTime);
                    _ParticleManager.setPlaybackTime(_GameTime);
                    _ChaseCam.setPlaybackTime(_GameTime);

                    _ControllerOverlay.setPlaybackTime(_GameTime);

                    setPlaybackTime(_GameTime);
                    foreach (Catapult catapult in _Catapults)
                        catapult.setPlaybackTime(_GameTime);
                }
            }

			return false;
		}

		protected override void _goPause()
		{
			base._goPause();



			// The pause menu also accepts Left and Right, which adjust the volume sliders.
			Menu.Navigation[] acceptable = new Menu.Navigation[6];
            acceptable[0] = Menu.Navigation.OK;
            acceptable[1] = Menu.Navigation.Cancel;
            acceptable[2] = Menu.Navigation.Up;
            acceptable[3] = Menu.Navigation.Down;
            acceptable[4] = Menu.Navigation.Left;
            acceptable[5] = Menu.Navigation.Right;

			Menu m = XMLMenuLoader.loadFromXML(FileFinder.getFullPathTo("Content/Menus/PauseMenu.menu"), pauseMenuAction, acceptable, Content );
			_ShowHideMenuDelegate( true, m );
			_ChaseCam.Enabled = false;
            ((SnowboarderGame)Game).MenuPos = ScreenCoord.toScreen(new ScreenCoord(0.35f, 0.5f));
            ((SnowboarderGame)Game).MenuGoalPos = ScreenCoord.toScreen(new ScreenCoord(0.35f, 0.4f));
            ((SnowboarderGame)Game).startTransition(0.25f);
            // Clearing _OnTop blocks the gameplay buttons while the menu shows. The menu controls
            // are then set from the current settings: drop-list item IDs are the list ID plus 1
            // plus the setting's enum value, and volumes show as 0 to 100.
            _OnTop = false;

            ((Menu_DropList)m.findMenu(20)).setSelectedItem(21 + (int)((SnowboarderGame)Game).GraphicMode);
            ((Menu_Value)m.findMenu(26)).Value = GameSettings.SfxVol * 100.0f;
            ((Menu_Value)m.findMenu(27)).Value = GameSettings.MusicVol * 100.0f;
            ((Menu_DropList)m.findMenu(40)).setSelectedItem(41 + (int)PhysicsConstants.PoseResponsiveness);
            ((Menu_Bool)m.findMenu(45)).Setting = PhysicsConstants.UprightAssist;
            ((Menu_Bool)m.findMenu(46)).Setting = GameSettings.RumbleOn;
            ((Menu_Bool)m.findMenu(16)).Setting = ((SnowboarderGame)Game).SyncWithRetrace;
			SoundManager.Play( "MenuClick" );
		}

		protected void _goReplay()
		{
			// Entering replay stops recording and physics, puts the playhead at 0 with playback
			// stopped, and puts the chase camera and every catapult into playback before seeking
			// all recorders to 0.
			_GameRecording = false;
			_GameTime = 0;
			_PlaybackSpeed = 0;

            _ChaseCam.InPlayback = true;

			_Ragdoll.setPlaybackTime(_GameTime);
			_ParticleManager.setPlaybackTime(_GameTime);
			_ChaseCam.setPlaybackTime(_GameTime);

            _ControllerOverlay.setPlaybackTime(_GameTime);

            setPlaybackTime(_GameTime);
            foreach (Catapult catapult in _Catapults)
            {
                catapult.InPlayback = true;
                catapult.setPlaybackTime(_GameTime);
            }

            // The HUD starts fully visible, and _OnTop enables the replay controls.
            _ReplayHUDAlpha = 1.0f;
            _OnTop = true;
		}

		protected override void _resetLevel()
		{
			// After the base reset, scores, game-over state and all keyframes are cleared, and
			// recording restarts at time 0.
			base._resetLevel();

            _HighScore = false;

            // Particles are aged by 1000 after their keyframes are cleared, so effects left over
            // from the last run are advanced well past their start.
            _ParticleManager.clearKeyframes();
            _ParticleManager.update(1000);

            _CurrentScore = 0;
            _DisplayScore = 0;

            _GameOver = false;
            _GameOverTimer = 0;

            _ControllerOverlay.clearKeyframes();
            clearKeyframes();
            foreach (Catapult catapult in _Catapults)
            {
                catapult.clearKeyframes();
                catapult.InPlayback = false;
                catapult.addKeyframe(0, true); // Clear out the first keyframe to use the latest configuration from prefab
            }

            _GameTime = 0;
            _GameRecording = true;

            // The intro plays only when the level has an intro spline and the intro was not
            // skipped in this scene. Its duration is the spline length divided by 35, so a length
            // of 700 gives 20 seconds.
            if (_IntroSpline != null && !_SkippedIntro)
            {
                _IntroDuration = _IntroSpline.calculateLength(20) / 35.0f;
                _InIntro = true;
                _IntroTimer = 0.0f;
                _Camera = _IntroCam;
            }

            GC.Collect();
		}

        /// <summary>
        /// Runs once the closing transition covers the screen, so the reset is never seen; the
        /// opening transition has no completion callback.
        /// </summary>
        void _resetLevelTransitionCloseComplete()
        {
            _resetLevel();
            Transitioner.goTransition(new TransitionEffect_ClampOpen(), null); 
        }

        public override void loadScene(string sceneFile, string characterFile, string headFile, float boardHue, float boardSat, float boardVal)
        {
            _SkippedIntro = false;
            _NativeReplay = false;
            _InIntro = false;
            // The flags are reset before the base loads the scene, so a new scene plays its intro
            // (or none: a level left during another's intro), and allows saving.
            base.loadScene(sceneFile, characterFile, headFile, boardHue, boardSat, boardVal);
        }

		public override void unloadScene()
		{
			base.unloadScene();
		}

        /// <summary>
        /// The version-1 loader calls loadScene, which clears _NativeReplay, so the flag is set to
        /// true only after loading has finished.
        /// </summary>
        public void loadReplay(string replayFile)
        {
            // Handle versioning
            try
            {
                // Only version 1 is understood. Any other version, or any read error, leaves
                // whatever was loaded so far and still enters replay.
                // The file is closed even when a read throws.
                using BinaryReader reader = new BinaryReader(File.Open(replayFile, FileMode.Open));


                int version = reader.ReadInt32();
                if (version == (int)ReplayFileVersions.Version_1_0)
                    _loadReplayVersion1_0(reader);
                reader.Close();
            }
            catch (Exception)
            {
            }

            // Replay mode is entered even when reading fails, with whatever was loaded.
            _InIntro = false;
            _NativeReplay = true;
            _Camera = _ChaseCam;
            _goReplay();
        }

        private void _loadReplayVersion1_0(BinaryReader reader)
        {
            // Fields are read in the order saveReplay wrote them, so any change to one must be
            // made in the other. The ragdoll and head are stored as file names and rebuilt under
            // Content/Ragdoll; only the ragdoll path goes through FileFinder.
            string name = reader.ReadString();
            string scene = reader.ReadString();
            string ragdoll = reader.ReadString();
            string head = reader.ReadString();
            float boardHue = reader.ReadSingle();
            float boardSat = reader.ReadSingle();
            float boardVal = reader.ReadSingle();

            loadScene(scene, FileFinder.getFullPathTo("Content/Ragdoll/" + ragdoll), "Content/Ragdoll/" + head, boardHue, boardSat, boardVal);
            // The recorded length starts at 0 and each recorder raises it to its latest key time,
            // so the playhead bound becomes the last keyframe in the file.
            _GameTimeDur = 0;

            _Ragdoll.loadReplay(reader, ref _GameTimeDur);
            _ParticleManager.loadReplay(reader, ref _GameTimeDur);
            _ChaseCam.loadReplay(reader, ref _GameTimeDur);
            _ControllerOverlay.loadReplay(reader, ref _GameTimeDur);
            loadReplay(reader, ref _GameTimeDur);

            for (int i = 0; i < _Catapults.Count; i++)
                _Catapults[i].loadReplay(reader, ref _GameTimeDur);
        }

		/// <summary>
		/// Handles each pause-menu event. IDs 1 to 4 on OK first close the menu and resume; then 2
		/// resets through a transition, 3 asks to confirm the exit, 4 enters replay, and 1 only
		/// resumes. The other IDs are settings, and a feedback sound follows according to the
		/// navigation type.
		/// </summary>
		void pauseMenuAction(Menu m, Menu.Navigation nav, int player)
		{
			if ( nav == Menu.Navigation.OK && m.MenuID >= 1 && m.MenuID <= 4 )
			{
				_Paused = false;
                _OnTop = true;
				_ShowHideMenuDelegate( false, null );
				_ChaseCam.Enabled = true;
			}
			if ( m.MenuID == 2 && nav == Menu.Navigation.OK )
			{
                Transitioner.Texture = ((SnowboarderGame)Game).TransitionFaceTex;
                Transitioner.goTransition(new TransitionEffect_ClampClose(), _resetLevelTransitionCloseComplete);
			}
			else if ( m.MenuID == 3 && nav == Menu.Navigation.OK )
			{
				((SnowboarderGame)Game).messageBox.show( "Really exit to menu?", "OK", "CANCEL", null, null, confirmExit );
			}
			else if ( m.MenuID == 4 && nav == Menu.Navigation.OK )
			{
				_goReplay();
			}
			else if ( m.MenuID == 16 && nav == Menu.Navigation.OK )
			{
                ((SnowboarderGame)Game).SyncWithRetrace = ((Menu_Bool)m).Setting;
			}
			else if ( m.MenuID == 20 && nav == Menu.Navigation.Cancel )
			{
                // Cancel on the graphics drop list applies the highlighted item: IDs 21 to 24 map
                // to the four modes, matching the 21 + mode used to select the item in _goPause.
                SnowboarderGame game = ((SnowboarderGame)Game);
				Menu_DropList ddl = (Menu_DropList)m;
				switch( ddl.SelectedItem.MenuID )
				{
					case 21:
						game._setGraphicMode(GraphicMode.FourBit);
						break;
					case 22:
						game._setGraphicMode(GraphicMode.EightBit);
						break;
					case 23:
						game._setGraphicMode(GraphicMode.SixteenBit);
						break;
					case 24:
						game._setGraphicMode(GraphicMode.ThrityTwoBit);
						break;
				}
			}
			else if ( m.MenuID == 21 && nav == Menu.Navigation.OK )
			{
				((SnowboarderGame)Game)._setGraphicMode(GraphicMode.FourBit);
			}
			else if ( m.MenuID == 22 && nav == Menu.Navigation.OK )
			{
				((SnowboarderGame)Game)._setGraphicMode(GraphicMode.EightBit);
			}
			else if ( m.MenuID == 23 && nav == Menu.Navigation.OK )
			{
				((SnowboarderGame)Game)._setGraphicMode(GraphicMode.SixteenBit);
			}
			else if ( m.MenuID == 24 && nav == Menu.Navigation.OK )
			{
				((SnowboarderGame)Game)._setGraphicMode(GraphicMode.ThrityTwoBit);
			}
            else if (m.MenuID == 26)
            {
                // Slider values run from 0 to 100 and are stored as 0 to 1, so 75 becomes 0.75.
                // The SFX volume is also applied as the SoundManager master volume.
                GameSettings.SfxVol = ((Menu_Value)m).Value / 100.0f;
                SoundManager.MasterVolume = GameSettings.SfxVol;
                if (nav == Menu.Navigation.Left || nav == Menu.Navigation.Right)
                    SoundManager.Play("MenuToggle");
            }
            else if (m.MenuID == 27)
            {
                GameSettings.MusicVol = ((Menu_Value)m).Value / 100.0f;
                ((SnowboarderGame)Game).songPlayer.Volume = GameSettings.MusicVol;
            }
            else if ( m.MenuID == 40 && nav == Menu.Navigation.Cancel)
            {
                Menu_DropList ddl = (Menu_DropList)m;
                // Item IDs from 41 upward map to responsiveness values from 0, the reverse of the
                // 41 + value used to select them.
                PhysicsConstants.PoseResponsiveness = (RagdollPoseResponsiveness)(ddl.SelectedItem.MenuID - 41);
            }
            else if ( m.MenuID >= 41 && m.MenuID <= 43 && nav == Menu.Navigation.OK)
            {
                PhysicsConstants.PoseResponsiveness = (RagdollPoseResponsiveness)(m.MenuID - 41);
            }
            else if ( m.MenuID == 45 && nav == Menu.Navigation.OK )
            {
                PhysicsConstants.UprightAssist = ((Menu_Bool)m).Setting;
            }
            else if ( m.MenuID == 46 && nav == Menu.Navigation.OK )
            {
                GameSettings.RumbleOn = ((Menu_Bool)m).Setting;
                // Turning rumble off stops vibration on each of the four gamepad indices that is
                // connected.
                if (!GameSettings.RumbleOn)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        if (GamePad.GetState((Microsoft.Xna.Framework.PlayerIndex)i).IsConnected)
                            GamePad.SetVibration((Microsoft.Xna.Framework.PlayerIndex)i, 0.0f,0.0f);
                    }
                }
            }

			if ( nav == Menu.Navigation.OK )
				SoundManager.Play( "MenuClick" );
			else if ( nav == Menu.Navigation.Up || nav == Menu.Navigation.Down )
				SoundManager.Play( "MenuToggle" );
			else if ( nav == Menu.Navigation.Cancel )
				SoundManager.Play( "MenuBack" );
		}

		/// <summary>
		/// Result 0 exits; any other result sets the same resumed state that pauseMenuAction set
		/// before the box was shown.
		/// </summary>
		void confirmExit(int ret)
		{
			if ( ret == 0 )
			{
				_ExitDelegate.Invoke();
			}
			else
			{
				_Paused = false;
                _OnTop = true;
				_ChaseCam.Enabled = true;
			}
		}

        /// <summary>
        /// Game-over choices. With a pending high score, OK first needs a signed-in first player:
        /// without one, a message box offers to exit anyway or sign in and the menu stays open;
        /// with one, the score is saved under the gamertag. Then 1 goes to the next level or exits
        /// when there is none, 2 exits, 3 resets through a transition, and 4 enters replay.
        /// </summary>
        void gameOverMenuAction(Menu m, Menu.Navigation nav, int player)
        {
			if ( nav == Menu.Navigation.OK )
            {
                if (_HighScore)
                {
                    SignedInGamer ply = SignedInGamer.SignedInGamers[(PlayerIndex)_FirstPlayer];
                    if (ply == null)
                    {
                        ((SnowboarderGame)Game).messageBox.show("You must sign into a profile to save this high score!", null, "Exit Anyway", "Sign In", null, highScoreMessageAction);
                        SoundManager.Play("MenuBack");
                        return;
                    }
                    else
                        _SaveHighScoreDelegate(_CurrentScore, ply.Gamertag);
                }

			    _ShowHideMenuDelegate( false, null );
                _ChaseCam.Enabled = true;
                _OnTop = true;

                if (m.MenuID == 1)
                {
                    if (!((SnowboarderGame)Game).goNextLevel())
                        _ExitDelegate.Invoke();
                }
                else if (m.MenuID == 2)
                {
                    _ExitDelegate.Invoke();                    
                }
                else if (m.MenuID == 3)
                {
                    Transitioner.goTransition(new TransitionEffect_ClampClose(), _resetLevelTransitionCloseComplete);
                }
                else if (m.MenuID == 4)
                {
                    _goReplay();
                }
            }

			if ( nav == Menu.Navigation.OK )
				SoundManager.Play( "MenuClick" );
			else if ( nav == Menu.Navigation.Up || nav == Menu.Navigation.Down )
				SoundManager.Play( "MenuToggle" );
			else if ( nav == Menu.Navigation.Cancel )
				SoundManager.Play( "MenuBack" );
        }

        void highScoreMessageAction(int ret)
        {
            // Result 1 drops the pending score, so the next OK on the game-over menu skips saving;
            // result 2 starts sign-in.
            if (ret == 1)
            {
                _HighScore = false;
                SoundManager.Play("MenuBack");
                return;
            }
            else if (ret == 2)
            {
                // The handler is added just before the sign-in guide opens, and taken off first so
                // opening the guide again does not add it twice. It saves only for the first
                // player and only while the score is still pending.
                SignedInGamer.SignedIn -= new EventHandler<SignedInEventArgs>(SignedInGamer_SignedIn);
                SignedInGamer.SignedIn += new EventHandler<SignedInEventArgs>(SignedInGamer_SignedIn);
                Guide.ShowSignIn(1, false);
            }
        }

        void SignedInGamer_SignedIn(object sender, SignedInEventArgs e)
        {
            // Clearing _HighScore here means a later OK on the game-over menu does not save the
            // score a second time.
            if (_HighScore && e.Gamer.PlayerIndex == (PlayerIndex)_FirstPlayer)
            {
                _SaveHighScoreDelegate(_CurrentScore, e.Gamer.Gamertag);
                _HighScore = false;
                SignedInGamer.SignedIn -= new EventHandler<SignedInEventArgs>(SignedInGamer_SignedIn);
            }
        }

        /// <summary>
        /// Replay-menu choices: 1 resumes the replay; 2 leaves replay by resetting the level during
        /// a live run, returning to the game-over menu after a finished run, or exiting for a
        /// replay loaded from file; 99 saves and 100 cancels the save submenu.
        /// </summary>
        void replayMenuAction(Menu m, Menu.Navigation nav, int player)
        {
			if ( nav == Menu.Navigation.OK )
            {
                if (m.MenuID == 1)
                {
                    _ShowHideMenuDelegate(false, null);
                    _OnTop = true;
                    _Paused = false;
                }
                else if (m.MenuID == 2)
                {
                    _ShowHideMenuDelegate(false, null);
                    _OnTop = true;
                    _Paused = false;
                    if (!_GameOver && !_NativeReplay)
                    {
                        Transitioner.Texture = ((SnowboarderGame)Game).TransitionFaceTex;
                        Transitioner.goTransition(new TransitionEffect_ClampClose(), _resetLevelTransitionCloseComplete);
                    }
                    else if (!_NativeReplay)
                    {
                        Menu.Navigation[] acceptable = new Menu.Navigation[4];
                        acceptable[0] = Menu.Navigation.OK;
                        acceptable[1] = Menu.Navigation.Cancel;
                        acceptable[2] = Menu.Navigation.Up;
                        acceptable[3] = Menu.Navigation.Down;

                        // The menu's position and goal are the same here, and no transition is
                        // started.
                        Menu m2 = XMLMenuLoader.loadFromXML(FileFinder.getFullPathTo("Content/Menus/GameOverMenu.menu"), gameOverMenuAction, acceptable, Content);
                        _ShowHideMenuDelegate(true, m2);
                        ((SnowboarderGame)Game).MenuPos = ScreenCoord.toScreen(new ScreenCoord(0.3f, 0.4f));
                        ((SnowboarderGame)Game).MenuGoalPos = ScreenCoord.toScreen(new ScreenCoord(0.3f, 0.4f));
                        _OnTop = false;
                    }
                    else
                    {
                        _ExitDelegate.Invoke();
                    }
                }
                else if (m.MenuID == 99 || m.MenuID == 100)
                {
                    if (nav == Menu.Navigation.OK)
                    {
                        _ShowHideMenuDelegate(false, null);
                        _OnTop = true;
                        _Paused = false;

                        if (m.MenuID == 99)
                        {
                            _ReplayName = ((Menu_TextInput)m.ParentMenu.findMenu(98)).Text;
                            // Names of 0 or 1 characters are refused with a message box, and
                            // nothing is saved.
                            if (_ReplayName.Length <= 1)
                            {
                                ((SnowboarderGame)Game).messageBox.show("Please enter a longer name!", "OK", null, null, null, messageBoxOKSound);
                                return;
                            }

                            // Saving goes on only if the storage connection succeeds:
                            // saveReplayConnectedCallback starts a closing transition, and its
                            // completion writes the file.
                            StorageManager Storage = ((StorageManager)Game.Services.GetService(typeof(IStorageManagerService)));
                            Storage.ConnectedCallback = saveReplayConnectedCallback;
                            Storage.connect(false);
                        }
                    }
                }
            }

			if ( nav == Menu.Navigation.OK )
				SoundManager.Play( "MenuClick" );
			else if ( nav == Menu.Navigation.Up || nav == Menu.Navigation.Down )
				SoundManager.Play( "MenuToggle" );
			else if ( nav == Menu.Navigation.Cancel )
				SoundManager.Play( "MenuBack" );
        }

        private void saveReplayConnectedCallback(bool got_connected)
        {
            if (got_connected)
            {
                Transitioner.Texture = ((SnowboarderGame)Game).TransitionReplaySaveTex;
                Transitioner.goTransition(new TransitionEffect_ClampClose(), saveReplay);
            }
        }

        private void saveReplay()
        {
            StorageManager storage = ((StorageManager)Game.Services.GetService(typeof(IStorageManagerService)));
            // The file name is the current local date-and-time string with slashes and colons
            // removed and spaces turned into underscores, followed by .replay; its exact form
            // follows the current culture.
            string filename = DateTime.Now.ToString().Replace("/", "").Replace(":", "").Replace(" ", "_") + ".replay";
            BinaryWriter writer = null;
            try
            {
                // If the file cannot be opened, the screen opens again with nothing written.
                writer = new BinaryWriter(File.Open(System.IO.Path.Combine(storage.Path, filename), FileMode.Create));
            }
            catch (Exception)
            {
                Transitioner.goTransition(new TransitionEffect_ClampOpen(), resetTransitionBG);
                return;
            }

            try
            {
                // The leading version is what loadReplay checks before anything else.
                writer.Write((int)ReplayFileVersions.Version_1_0);
                // Header: version, replay name, scene, ragdoll and head file names, then board
                // hue, saturation and value; the recorders follow in the order
                // _loadReplayVersion1_0 reads them.
                writer.Write(_ReplayName);

                writer.Write(_SceneFile);
                writer.Write(Path.GetFileName(_RagFile));
                writer.Write(Path.GetFileName(_HeadFile));

                writer.Write(_BoardHue);
                writer.Write(_BoardSat);
                writer.Write(_BoardVal);

                _Ragdoll.saveReplay(writer);
                _ParticleManager.saveReplay(writer);
                _ChaseCam.saveReplay(writer);
                _ControllerOverlay.saveReplay(writer);
                saveReplay(writer);

                for (int i = 0; i < _Catapults.Count; i++)
                    _Catapults[i].saveReplay(writer);
            }
            catch (Exception)
            {
            }

            try
            {
                writer.Close();
            }
            catch (Exception)
            {
            }            

            // Both outcomes reopen the screen, and resetTransitionBG then restores the usual
            // transition texture.
            Transitioner.goTransition(new TransitionEffect_ClampOpen(), resetTransitionBG);
        }

        private void resetTransitionBG()
        {
            Transitioner.Texture = ((SnowboarderGame)Game).TransitionFaceTex;
            SoundManager.Play("MenuClick");
        }

        private void messageBoxOKSound(int ret)
        {
            SoundManager.Play("MenuClick");
        }

        private void fadeInReplayHud()
        {
            // Alpha changes by 1/60 each step, so a full fade takes 60 steps, a 60th of a second
            // apart: about a second. This runs on the managed thread, not in Draw.
            while (_ReplayHUDAlpha < 1.0f)
            {
                _ReplayHUDAlpha += 1.0f / 60.0f;
                if (_ReplayHUDAlpha > 1.0f)
                    _ReplayHUDAlpha = 1.0f;
                // 1000 / 60 is integer division, giving 16 ms, so a full fade takes a little over
                // 0.96 s plus any sleep overshoot.
                Thread.Sleep(1000 / 60);
            }
        }

        private void fadeOutReplayHud()
        {
            while (_ReplayHUDAlpha > 0.0f)
            {
                _ReplayHUDAlpha -= 1.0f / 60.0f;
                if (_ReplayHUDAlpha < 0.0f)
                    _ReplayHUDAlpha = 0.0f;
                Thread.Sleep(1000 / 60);
            }
        }

        #region public accessors/modifiers

        public HighScoreCheck HighScoreCheckFunction
        {
            set
            {
                _HighScoreCheckDelegate = value;
            }
        }

        public SaveHighScore SaveHighScoreFunction
        {
            set
            {
                _SaveHighScoreDelegate = value;
            }
        }

        /// <summary>
        /// Setting the player also retargets the controller overlay, which exists only after
        /// LoadContent.
        /// </summary>
        public override int FirstPlayer
        {
            set
            {
                base.FirstPlayer = value;
                _ControllerOverlay.Player = value;
            }
        }

        #endregion
#region keyframes

        /// <summary>
        /// Moves every text queued since the last call into a new list of copies keyed by
        /// currentTime, and records a grabbed pickup index against the same time; -1 in
        /// _GrabbedPickup means no pickup is waiting.
        /// </summary>
        public void addKeyframe(float currentTime, bool forced)
        {
            if (_addedText.Count > 0)
            {
                _TextKeyframes[currentTime] = new List<TextKeyframe>();
                for (int i = 0; i < _addedText.Count; i++)
                {
                    _TextKeyframes[currentTime].Add(new TextKeyframe(_addedText[i]));
                    // _StyleTextKey ends up as the last text copied at this time.
                    _StyleTextKey = _TextKeyframes[currentTime][_TextKeyframes[currentTime].Count - 1];
                }
                _addedText.Clear();
            }

            if (_GrabbedPickup != -1)
            {
                _PickupKeyframes.Add(currentTime, _GrabbedPickup);
                _GrabbedPickup = -1;
            }
        }

        public void clearKeyframes()
        {
            _TextKeyframes.Clear();
            _PickupKeyframes.Clear();
        }

        /// <summary>
        /// Rebuilds the screen state for a playhead time. Texts are cleared, then each text
        /// keyframe between 0 and ScreenText.MaxLife seconds before the time is spawned again and
        /// advanced by that gap. Example: a key at 3.0 with time 4.2 gives a text 1.2 s into its
        /// life.
        /// </summary>
        public void setPlaybackTime(float time)
        {
            for (int i = 0; i < _ScreenTexts.Length; i++)
                _ScreenTexts[i].update(1000);
            for (int i = 0; i < _TextKeyframes.Keys.Count; i++)
            {
                float elapsed = time - _TextKeyframes.Keys[i];
                if (elapsed <= ScreenText.MaxLife && elapsed >= 0.0f)
                {
                    for (int j = 0; j < _TextKeyframes[_TextKeyframes.Keys[i]].Count; j++)
                    {
                        int textInd = _findOpenScreenText();
                        if (textInd != -1)
                        {
                            TextKeyframe tkf = _TextKeyframes[_TextKeyframes.Keys[i]][j];
                            _ScreenTexts[textInd].set(tkf._text, tkf._pos, tkf._scale, tkf._vel, tkf._scaleVel, tkf._life, tkf._color);
                            _ScreenTexts[textInd].update(elapsed);
                        }
                    }
                }
            }

            // Every pickup is shown first, and then those grabbed at or before the playhead are
            // hidden, so seeking backwards brings pickups back.
            for (int i = 0; i < _Pickups.Count; i++)
                _Pickups[i].Visible = true;

            for (int i = 0; i < _PickupKeyframes.Count; i++)
            {
                float keytime = _PickupKeyframes.Keys[i];
                if (keytime <= time)
                {
                    _Pickups[_PickupKeyframes.Values[i]].Visible = false;
                }
                // Keyed pickups spin one full turn per second of playhead time: time 0.25 gives a
                // quarter turn (π/2) before normalizeAngle wraps it.
                _Pickups[_PickupKeyframes.Values[i]].FullRotation = new Vector3(0, MathHelpers.normalizeAngle(MathHelper.TwoPi * time), 0);
            }
        }

        /// <summary>
        /// Writes a ScreenTexts block (tag, key count, then per key the time, text count and each
        /// text's fields, with its packed colour as one uint) followed by a Pickups block of time
        /// and index pairs; loadReplay reads the same layout.
        /// </summary>
        public void saveReplay(BinaryWriter writer)
        {
            // Write out the type
            writer.Write((int)ReplayObjectType.ScreenTexts);
            writer.Write(_TextKeyframes.Count);
            foreach (KeyValuePair<float, List<TextKeyframe>> kvp in _TextKeyframes)
            {
                writer.Write(kvp.Key);
                writer.Write(kvp.Value.Count);
                foreach (TextKeyframe textKF in kvp.Value)
                {
                    writer.Write(textKF._text);
                    writer.Write(textKF._pos.X);
                    writer.Write(textKF._pos.Y);
                    writer.Write(textKF._vel.X);
                    writer.Write(textKF._vel.Y);
                    writer.Write(textKF._scale.X);
                    writer.Write(textKF._scale.Y);
                    writer.Write(textKF._scaleVel.X);
                    writer.Write(textKF._scaleVel.Y);
                    writer.Write(textKF._life);
                    writer.Write(textKF._color.PackedValue);
                }
            }

            writer.Write((int)ReplayObjectType.Pickups);
            writer.Write(_PickupKeyframes.Count);
            foreach (KeyValuePair<float, int> kvp in _PickupKeyframes)
            {
                writer.Write(kvp.Key);
                writer.Write(kvp.Value);
            }
        }

        /// <summary>
        /// Reads the two blocks saveReplay writes and returns false as soon as a block tag does not
        /// match, so reading stops partway through a mismatched file. Both keyframe sets are
        /// cleared first, and lastKey is raised to the latest text key time; pickup times do not
        /// raise it.
        /// </summary>
        public bool loadReplay(BinaryReader reader, ref float lastKey)
        {
            int objTypeFound = reader.ReadInt32();
            Console.WriteLine("objTypeFound: " + objTypeFound.ToString() + " filepos:" + reader.BaseStream.Position);
            if (objTypeFound != (int)ReplayObjectType.ScreenTexts)
                return false;

            int keyframeCount = reader.ReadInt32();
            clearKeyframes();
            for (int i = 0; i < keyframeCount; i++)
            {
                List<TextKeyframe> textKeyframes = new List<TextKeyframe>();
                float time = reader.ReadSingle();
                int textCount = reader.ReadInt32();
                for (int j = 0; j < textCount; j++)
                {
                    TextKeyframe textKF = new TextKeyframe();
                    textKF._text = reader.ReadString();
                    textKF._pos.X = reader.ReadSingle();
                    textKF._pos.Y = reader.ReadSingle();
                    textKF._vel.X = reader.ReadSingle();
                    textKF._vel.Y = reader.ReadSingle();
                    textKF._scale.X = reader.ReadSingle();
                    textKF._scale.Y = reader.ReadSingle();
                    textKF._scaleVel.X = reader.ReadSingle();
                    textKF._scaleVel.Y = reader.ReadSingle();
                    textKF._life = reader.ReadSingle();
                    // Color.PackedValue was written as one little-endian uint, so its bytes come
                    // back as red, green, blue, alpha. They are read in that order and then
                    // reassembled as Color(r, g, b, a).
                    byte r = reader.ReadByte();
                    byte g = reader.ReadByte();
                    byte b = reader.ReadByte();
                    byte a = reader.ReadByte();
                    textKF._color = new Color(r, g, b, a);
                    textKeyframes.Add(textKF);
                }
                // Indexing by time replaces any list already stored at the same time.
                _TextKeyframes[time] = textKeyframes;
                lastKey = Math.Max(lastKey, time);
            }

            objTypeFound = reader.ReadInt32();
            Console.WriteLine("objTypeFound: " + objTypeFound.ToString() + " filepos:" + reader.BaseStream.Position);
            if (objTypeFound != (int)ReplayObjectType.Pickups)
                return false;
            keyframeCount = reader.ReadInt32();
            for (int i = 0; i < keyframeCount; i++)
            {
                float time = reader.ReadSingle();
                int pickupInd = reader.ReadInt32();
                _PickupKeyframes.Add(time, pickupInd);
            }
            return true;
        }
        #endregion
    }
}

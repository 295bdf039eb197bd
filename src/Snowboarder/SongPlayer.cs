/*
 * Plays songs from a fixed table through MediaPlayer and shows a "now playing" panel that slides
 * in, holds for six seconds and slides out. Songs load on a background ManagedThread; the
 * completion callback starts playback and the slide-in. When playback stops with no song queued,
 * the media state handler picks another random song, and _SongQueued covers the gap between Play
 * and the Playing state. Update moves the panel between PositionOUT and PositionIN along
 * TransitionCurve, and Draw renders it at that corner. Font must be set before a song index is
 * chosen, and TransitionCurve before any transition runs.
 */
#region Using Statements

using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;

using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Media;

using Elnevo.Threading;
using Elnevo.Graphics;
using Elnevo.Utilities;
using Elnevo.UI;

#endregion

namespace Snowboarder {
    public class SongPlayer : DrawableGameComponent {
        /// <summary>
        /// Each row holds the asset name under Songs/, the artist, the title and a fourth column
        /// this class does not read; Length counts cells, so Length / 4 is the row count.
        /// </summary>
        static public string[,] SongList = new string[,] { { "Anticlimax_HYPERBOLE3000", "Anticlimax", "HYPERBOLE3000", "http://www.myspace.com/nintendontband" }, 
                                                            { "Anticlimax_Le_Road_To_Bordeaux", "Anticlimax", "Le Road To Bordeaux", "http://www.myspace.com/nintendontband" },
                                                            { "Byzanite_Summer_Chip", "Byzanite!", "Summer Chip", "http://www.myspace.com/byzanite"},
                                                            { "cipzel_Something_Beautiful", "chipzel", "Something Beautiful", "http://www.myspace.com/chipzel" },
                                                            { "Derris-Kharlan_Theme_For_A_Jump_Goat", "Derris Kharlan", "Theme For A Jump Goat", "http://www.myspace.com/derriskharlanmsc" },
                                                            { "Dise_a_g_m_Regardless", "Albino Ghost Monkey", "Regardless", ""},
                                                            { "Dise_a_g_m_Revisiting", "Albino Ghost Monkey", "Revisiting", ""},
                                                            { "Kai_Brenner_So_I_Slept_In", "Kai Brenner", "So I Slept In", ""},
                                                            { "Sievert_Cartoons_and_Pizza", "Sievert", "Cartoons And Pizza", "http://sievert.muxtape.com"},
                                                            { "CCIVORY_My_Love", "CCIVORY", "My Love", ""},
                                                            { "CCIVORY_WOP_with_INTERFERENCE", "CCIVORY", "WOP with INTERFERENCE", ""},
                                                            { "Youdo_Living_In_A_Dream", "Youdo", "Living In A Dream", ""},
                                                            { "Youdo_Sunshine_On_Your_Face", "Youdo", "Sunshine On Your Face", ""},
                                                            { "Sycamore_Drive_Hare_Versus_Tortoise", "Sycamore Drive", "Hare Versus Tortoise", ""},
                                                            { "Tom_Ashby_We_Need_Cranes", "Tom Ashby", "We Need Cranes, Not Skyhooks", "" }};
        
        #region Fields
        /// <summary>
        /// Row of SongList being played or loaded; -1 means nothing has been chosen and Draw shows
        /// nothing.
        /// </summary>
        int _CurrentSong;

        TextureFont _Font;
        /// <summary>
        /// A 2x2 white texture that is stretched and tinted for the panel fill and borders.
        /// </summary>
        Texture2D _BackTex;
        SpriteBatch _SpriteBatch;

        //Transition stuff!
        float _TransitionProgress = 0;
        Vector2 _UpperLeftOut = Vector2.Zero;
        Vector2 _UpperLeftIn = Vector2.Zero;
        Vector2 _UpperLeft = Vector2.Zero;
        int _TransitionDir = 0;
        float _TimeToExit = 0;

        bool _ShowUI = true;

        Curve _TransitionCurve;

        System.Random _Rand = new System.Random();

        ContentManager _MyContent;
        Song _Song;
        bool _SongQueued = false;

        ManagedThread _managedThread = new ManagedThread(3);

        float _MaxVolume = 0.5f;
        float _Volume = 0.8f;

        #endregion

        #region Initialization


        public SongPlayer(Game game)
            : base(game) {

            // Separate ContentManager rooted at "Content", used only to load songs.
            _MyContent = new ContentManager(base.Game.Services, "Content");
        }

        /// <summary>
        /// Allows the game component to perform any initialization it needs to before starting
        /// to run.  This is where it can query for any required services and load content.
        /// </summary>
        public override void Initialize() {

            _Rand = new Random();
            _CurrentSong = -1;

            MediaPlayer.Stop();
            //Register for the MediaPlayerStateChanged event
            MediaPlayer.MediaStateChanged +=
                 new System.EventHandler<System.EventArgs>(mediaStateChanged);

            // With repeat off, a finished song raises the Stopped state, which mediaStateChanged
            // answers with a new random song.
            MediaPlayer.IsRepeating = false;
            // Effective volume is the product of both factors; the defaults give 0.5 * 0.8 = 0.4.
            MediaPlayer.Volume = _MaxVolume * _Volume;
            

            
            base.Initialize();
        }

        /// <summary>
        /// Load your graphics content.
        /// </summary>
        protected override void LoadContent() {
            
            base.LoadContent();
            
            _BackTex = new Texture2D(base.GraphicsDevice, 2, 2, false, SurfaceFormat.Color);
            _BackTex.SetData<Color>(new Color[] { Color.White, Color.White, Color.White, Color.White });
            
            _SpriteBatch = new SpriteBatch(base.GraphicsDevice);
        }


        #endregion


        #region Update and Draw

        /// <summary>
        /// Allows the game component to update itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        public override void Update(GameTime gameTime) {
            if (_TransitionDir != 0) {
                // Progress changes by one unit per real second, so each slide takes one second;
                // for example 0.5 + 0.1 * 1 = 0.6, and the value is clipped to 0..1.
                _TransitionProgress = MathHelpers.clipToLimits(_TransitionProgress + (float)gameTime.ElapsedRealTime.TotalSeconds*_TransitionDir, 0, 1);
                
                // A curve value of 0 places the panel at PositionOUT and 1 at PositionIN.
                _UpperLeft = _UpperLeftOut + (_UpperLeftIn - _UpperLeftOut) * _TransitionCurve.Evaluate(_TransitionProgress);

                if (_TransitionProgress == 0 && _TransitionDir == -1) {
                    _TransitionDir = 0;
                }
                if (_TransitionProgress == 1 && _TransitionDir == 1) {
                    _TransitionDir = 0;
                    // Once fully in, the panel holds for six seconds before the countdown below
                    // starts the slide out.
                    _TimeToExit = 6;
                }
            }

            if (_TimeToExit > 0) {
                _TimeToExit -= (float)gameTime.ElapsedRealTime.TotalSeconds;
                if (_TimeToExit <= 0) {
                    _TimeToExit = 0;
                    _startTransition(-1);
                }
            }

            base.Update(gameTime);
        }

        /// <summary>
        /// Does nothing while MediaPlayer.GameHasControl is false; otherwise the panel is reset to
        /// the out position and loading is queued on the worker.
        /// </summary>
        public void PlaySong(int index, bool showUI) {
            if (!MediaPlayer.GameHasControl) {
                return;
            }

            _CurrentSong = index;
            _ShowUI = showUI;
            _TransitionProgress = 0;
            _UpperLeft = _UpperLeftOut;
            _managedThread.AddTaskImmediate(new ThreadTask(_loadSong, _loadSongDone));
        }

        /// <summary>
        /// Restarts the slide-in for the current song; _startTransition leaves the panel out when
        /// volume is 0.
        /// </summary>
        public void showCurrentSong() {
            _TransitionProgress = 0;
            _UpperLeft = _UpperLeftOut;
            _startTransition(1);
        }

        public void GoNextSong() {
            _ShowUI = true;
            _playRandomSong();
        }

        

        /// <summary>
        /// Keeps drawing until the index differs from the previous one; Next excludes its upper
        /// bound, so every row can be drawn and none past the end.
        /// </summary>
        void _playRandomSong() {
            if (!MediaPlayer.GameHasControl) {
                return;
            }

            int oldSong = _CurrentSong;

            while (oldSong == _CurrentSong) {
                _CurrentSong = _Rand.Next(0, SongList.Length / 4);
            }

            _TransitionProgress = 0;
            _UpperLeft = _UpperLeftOut;
            _managedThread.AddTaskImmediate(new ThreadTask(_loadSong, _loadSongDone));
        }

        /// <summary>
        /// Runs on the worker thread and reads _CurrentSong when it runs, not when it was queued.
        /// </summary>
        void _loadSong() {
            _Song = _MyContent.Load<Song>("Songs/" + SongList[_CurrentSong, 0]);
        }
        /// <summary>
        /// Called on the worker thread after the load; _SongQueued is set before Play so a Stopped
        /// notification during the switch does not trigger another random pick.
        /// </summary>
        void _loadSongDone(int taskID, int tasksLeft) {
            _SongQueued = true;
            MediaPlayer.Play(_Song);

            if (_ShowUI) {
                _startTransition(1);
            }
        }

        /// <summary>
        /// A slide-in is skipped when _Volume is 0 and the panel stays at the out position;
        /// otherwise a slide-in starts at progress 0, a slide-out at 1, and any pending hold is
        /// cancelled.
        /// </summary>
        void _startTransition(int dir) {
            if (dir == 1 && _Volume == 0) {
                _TransitionDir = 0;
                _TransitionProgress = 0;
                _UpperLeft = _UpperLeftOut;
            } else {
                _TransitionDir = dir;
                _TransitionProgress = _TransitionDir > 0 ? 0 : 1;
                _TimeToExit = 0;
            }
        }

        /// <summary>
        /// This is called when the game should draw itself.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        public override void Draw(GameTime gameTime) {

            #region 2D Rendering
            base.Draw(gameTime);
            // The panel is drawn whenever a song is chosen, including while idle at PositionOUT.
            if (_CurrentSong != -1) {
                string quotedTitle = "'" + SongList[_CurrentSong, 2] + "'";
                // Width is at least 380 scaled units and grows to fit the title at scale 3; height
                // is 116 scaled units.
                Rectangle drawRect = new Rectangle((int)_UpperLeft.X,
                                                   (int)_UpperLeft.Y,
                                                   (int)Math.Max(380 * ScreenCoord.ResConvertFactor.X, _Font.stringWidth(ref quotedTitle, 3*ScreenCoord.ResConvertFactor.X)),
                                                   (int)(116 * ScreenCoord.ResConvertFactor.Y));

                _SpriteBatch.Begin();
                _SpriteBatch.Draw(_BackTex, drawRect, new Color(0f, 0f, 0f, .65f));

                // Left, right, top and bottom borders, each 3 scaled pixels thick, drawn over the
                // translucent fill.
                _SpriteBatch.Draw(_BackTex, new Rectangle(drawRect.Left, drawRect.Top, (int)(3 * ScreenCoord.ResConvertFactor.X), drawRect.Height), new Color(255, 255, 255));
                _SpriteBatch.Draw(_BackTex, new Rectangle((int)(drawRect.Right - 3 * ScreenCoord.ResConvertFactor.X), drawRect.Top, (int)(3 * ScreenCoord.ResConvertFactor.X), drawRect.Height), new Color(255, 255, 255));
                _SpriteBatch.Draw(_BackTex, new Rectangle(drawRect.Left, drawRect.Top, drawRect.Width, (int)(3 * ScreenCoord.ResConvertFactor.Y)), new Color(255, 255, 255));
                _SpriteBatch.Draw(_BackTex, new Rectangle(drawRect.Left, (int)(drawRect.Bottom - 3 * ScreenCoord.ResConvertFactor.Y), drawRect.Width, (int)(3 * ScreenCoord.ResConvertFactor.Y)), new Color(255, 255, 255));
                _SpriteBatch.End();

                _Font.begin();

                // Point sampling keeps the scaled font texels sharp.
                base.Game.GraphicsDevice.SamplerStates[0] = SamplerState.PointClamp;
                _Font.drawStringCentered("NOW PLAYING   (◄ SKIP)", new Vector2(drawRect.Center.X, drawRect.Top + 20*ScreenCoord.ResConvertFactor.Y), (new Vector2(2f, 2f)*ScreenCoord.ResConvertFactor), new Color(1f, 1f, 1f), true);
                
                // A translucent black copy offset 3 scaled pixels right is drawn first as a shadow
                // under the yellow text.
                _Font.drawStringCentered(quotedTitle, new Vector2(drawRect.Center.X, drawRect.Top + 48 * ScreenCoord.ResConvertFactor.Y) + new Vector2(3 * ScreenCoord.ResConvertFactor.X, 0), (new Vector2(3f, 3f)*ScreenCoord.ResConvertFactor), new Color(0, 0, 0, 100), true);
                _Font.drawStringCentered(quotedTitle, new Vector2(drawRect.Center.X, drawRect.Top + 48 * ScreenCoord.ResConvertFactor.Y), (new Vector2(3f, 3f)*ScreenCoord.ResConvertFactor), new Color(1f, 1f, 0f), true);

                _Font.drawStringCentered("BY", new Vector2(drawRect.Center.X, drawRect.Top + 70 * ScreenCoord.ResConvertFactor.Y), (new Vector2(2f, 2f)*ScreenCoord.ResConvertFactor), new Color(1f, 1f, 1f), true);
                
                _Font.drawStringCentered(SongList[_CurrentSong, 1], new Vector2(drawRect.Center.X, drawRect.Top + 95 * ScreenCoord.ResConvertFactor.Y) + new Vector2(3 * ScreenCoord.ResConvertFactor.X, 0), (new Vector2(3f, 3f)*ScreenCoord.ResConvertFactor), new Color(0, 0, 0, 100), true);
                _Font.drawStringCentered(SongList[_CurrentSong, 1], new Vector2(drawRect.Center.X, drawRect.Top + 95 * ScreenCoord.ResConvertFactor.Y), (new Vector2(3f, 3f)*ScreenCoord.ResConvertFactor), new Color(1f, 1f, 0f), true);

                _Font.end();
            }
            #endregion

        }

        #endregion

        /// <summary>
        /// Event handler for MediaPlayerstate change.  This allows us to achieve gapless play back
        /// on the MediaPlayer. To use this event handler you should call MediaPlayer.Play.
        /// </summary>
        private void mediaStateChanged(object sender, System.EventArgs arg) {
            //NOTE: This is just for debugging a project.
            Console.WriteLine("MediaPlayer state change!  state is now: " + MediaPlayer.State.ToString());
            //If we aren't playing then start playing
            if (MediaPlayer.State == MediaState.Stopped && !_SongQueued) {
                // Stopped with nothing queued means the song ended, so a new random song is
                // started.
                _playRandomSong();
            } else if(MediaPlayer.State == MediaState.Playing && _SongQueued) {
                // Playback of the queued song has begun, so later Stopped states pick a new song
                // again.
                _SongQueued = false;
            }
        }

        /// <summary>
        /// Drops queued song loads and ends the worker once any running load completes.
        /// </summary>
        public void KillMe() {
            _managedThread.KillImmediately();
        }

        

        #region Properties

        public TextureFont Font {
            set { _Font = value; }
        }

        public Vector2 PositionIN {
            set { _UpperLeftIn = value; }
        }

        public Vector2 PositionOUT {
            set { _UpperLeftOut = value; }
        }

        public Curve TransitionCurve {
            set { _TransitionCurve = value; }
        }

        public float Volume {
            get { return _Volume; }
            // Applied to MediaPlayer at once as _Volume * _MaxVolume; only _Volume being 0
            // suppresses the slide-in.
            set { _Volume = value; MediaPlayer.Volume = _Volume*_MaxVolume; }
        }

        public float MaximumVolume {
            get { return _MaxVolume; }
            set { _MaxVolume = value; MediaPlayer.Volume = _Volume * _MaxVolume; }
        }

        #endregion
    }
}

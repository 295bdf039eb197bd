/*
 * Runs a separate game window that shows an exception's full text in black on a magenta
 * background. The constructor stores the exception and sizes the back buffer from the desktop
 * display mode. LoadContent creates the sprite batch and font, and Draw writes a heading and then
 * the wrapped exception text on every frame.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Elnevo.UI;
using Elnevo.Graphics;
using Elnevo.Utilities;
using Microsoft.Xna.Framework.Input;


namespace Snowboarder
{
    class ExceptionGame : Game
    {
        private GraphicsDeviceManager _Graphics;
        private Exception _Exception;

        private SpriteBatch _SB;
        private TextureFont _Font;

        public ExceptionGame(Exception e)
        {
            _Exception = e;

            _Graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";
            _Graphics.SynchronizeWithVerticalRetrace = false;

            DisplayMode disp = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;

            // Displays wider than 800 get a 1280-wide buffer at the desktop's aspect ratio, e.g.
            // 1920 x 1080 (ratio about 1.778) gives 1280 x 720; narrower displays use the full
            // desktop size.
            if (disp.Width > 800)
            {
                _Graphics.PreferredBackBufferWidth = 1280;
                _Graphics.PreferredBackBufferHeight = (int)(1280 * (1.0f / GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.AspectRatio));
            }
            else
            {
                _Graphics.PreferredBackBufferWidth = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Width;
                _Graphics.PreferredBackBufferHeight = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height;
            }

            _Graphics.ApplyChanges();

            // With variable timing and no wait for vertical retrace, Draw runs as often as the
            // game loop allows.
            IsFixedTimeStep = false;
        }

        protected override void Initialize()
        {
            base.Initialize();
        }

        protected override void LoadContent()
        {
            base.LoadContent();

            _SB = new SpriteBatch(GraphicsDevice);
            _Font = new TextureFont(FileFinder.getFullPathTo("Content/Fonts/font_main.xml"), GraphicsDevice, Content);
        }

        protected override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);
            GraphicsDevice.Clear(Color.Magenta);

            _Font.begin();
            // PointClamp selects nearest-texel sampling, so glyphs scaled up 4 times keep hard
            // edges instead of being blurred.
            GraphicsDevice.SamplerStates[0] = SamplerState.PointClamp;
            _Font.drawStringCentered("WE HAVE A PROBLEM", ScreenCoord.toScreen(new ScreenCoord(0.5f, 0.12f)), new Vector2(4, 4) * ScreenCoord.ResConvertFactor, Color.Black, true);
            _Font.drawStringWrap(_Exception.ToString(), ScreenCoord.toScreen(new ScreenCoord(0.1f, 0.15f)), Vector2.One, Color.Black, true, ScreenCoord.toScreen(new ScreenCoord(0.8f, 0.0f)).X, 0.8f);
            _Font.end();
        }
    }
}

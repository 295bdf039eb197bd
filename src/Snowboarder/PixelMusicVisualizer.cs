/*
 * Draws a spectrum bar graph of the media that is playing. Update pulls the frequency data from
 * MediaPlayer each frame. Draw spreads one bar per frequency bin across the full width, each bar
 * rising from the bottom by its bin's value and tinted by its position around the hue wheel. Each
 * bar is a stretched 1x4 gradient texture.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Storage;
using Elnevo.Graphics;

namespace Snowboarder
{
    public class PixelMusicVisualizer : DrawableGameComponent
    {
        SpriteBatch _SpriteBatch = null;
        Texture2D _LineTex = null;
        VisualizationData _VisData = new VisualizationData();
        public PixelMusicVisualizer(Game game) : base(game)
        { }

        public override void Initialize()
        {
            base.Initialize();
        }

        protected override void LoadContent()
        {
            base.LoadContent();
            _SpriteBatch = new SpriteBatch(GraphicsDevice);
            // The texture is one texel wide and four tall, running white, white, gray, dark gray
            // from top to bottom. The point sampling set in Draw keeps these bands hard-edged when
            // the texture is stretched.
            _LineTex = new Texture2D(GraphicsDevice, 1, 4, false, SurfaceFormat.Color);
            Color[] lineData = new Color[]{
                new Color(Color.White,1.0f),
                new Color(Color.White,1.0f),
                new Color(Color.Gray,1.0f),
                new Color(60,60,60)};

            _LineTex.SetData(lineData);
        }

        public override void Update(GameTime gameTime)
        {
            MediaPlayer.GetVisualizationData(_VisData);
            base.Update(gameTime);
        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);
            _SpriteBatch.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Immediate, Microsoft.Xna.Framework.Graphics.SaveStateMode.None, Matrix.Identity);
            
            GraphicsDevice.SamplerStates[0] = SamplerState.PointClamp;
            for (int i = 0; i < _VisData.Frequencies.Count; ++i)
            {
                // In the 0-to-1 coordinates used here, with 256 bins, bin 64 starts at x = 0.25
                // and is 1/256 wide. A value of 0.5 puts its top at y = 0.5 and its bottom at 1.
                // Its angle, 64/256 * 360 = 90, is passed to fromHSV.
                float xStart = (float)i / (float)_VisData.Frequencies.Count;
                float xSize = 1.0f / _VisData.Frequencies.Count;
                _SpriteBatch.Draw(_LineTex,
                    ScreenCoord.toRectangle(new ScreenCoord(xStart, 1.0f - _VisData.Frequencies[i]), new ScreenCoord(xStart + xSize, 1.0f)),
                    ((float)i / (float)_VisData.Frequencies.Count * 360.0f).fromHSV(1.0f, 1.0f)
                    );
            }
            _SpriteBatch.End();
        }
    }
}

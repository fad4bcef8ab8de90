// Part of the Project Mercury stand-in (see ParticleEffect.cs).
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using ProjectMercury.Emitters;

namespace ProjectMercury.Renderers
{
    public abstract class Renderer
    {
        public abstract void LoadContent(ContentManager content);

        public abstract void RenderEffect(ParticleEffect effect);
    }

    /// <summary>
    /// draws every living particle with a SpriteBatch of its own, fading out with age
    /// </summary>
    public class SpriteBatchRenderer : Renderer
    {
        private SpriteBatch _SpriteBatch;

        public IGraphicsDeviceService GraphicsDeviceService { get; set; }

        public override void LoadContent(ContentManager content)
        {
            _SpriteBatch = new SpriteBatch(GraphicsDeviceService.GraphicsDevice);
        }

        public override void RenderEffect(ParticleEffect effect)
        {
            _SpriteBatch.Begin();

            foreach (Emitter emitter in effect.Emitters)
            {
                Texture2D texture = emitter.ParticleTexture;
                Vector2 origin = new Vector2(texture.Width / 2f, texture.Height / 2f);

                for (int i = 0; i < emitter.ActiveParticlesCount; i++)
                {
                    Emitter.Particle particle = emitter.Particles[i];
                    Color colour = emitter.ReleaseColour * (1f - particle.Age / emitter.Term);

                    _SpriteBatch.Draw(texture, particle.Position, null, colour, 0f, origin, emitter.ReleaseScale, SpriteEffects.None, 0f);
                }
            }

            _SpriteBatch.End();
        }
    }
}

// Part of the Project Mercury stand-in (see ParticleEffect.cs).
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectMercury.Emitters
{
    /// <summary>
    /// releases particles at the trigger point, in a cone around ReleaseAngle (radians, 0 = right, PI/2 = down)
    /// </summary>
    public class Emitter
    {
        internal struct Particle
        {
            public Vector2 Position;
            public Vector2 Velocity;
            public float Age;
        }

        private Particle[] _Particles;
        private int _ActiveCount;
        private Random _Random = new Random();

        public int Budget { get; set; }
        public int ReleaseQuantity { get; set; }
        public float Term { get; set; }
        public float ReleaseSpeedMin { get; set; }
        public float ReleaseSpeedMax { get; set; }
        public float ReleaseAngle { get; set; }
        public float ReleaseSpread { get; set; }
        public Vector2 Gravity { get; set; }
        public float ReleaseScale { get; set; }
        public Color ReleaseColour { get; set; }
        public string ParticleTextureAssetName { get; set; }

        [ContentSerializerIgnore]
        public Texture2D ParticleTexture { get; set; }

        [ContentSerializerIgnore]
        public int ActiveParticlesCount
        {
            get { return _ActiveCount; }
        }

        internal Particle[] Particles
        {
            get { return _Particles; }
        }

        public void Initialise()
        {
            _Particles = new Particle[Budget];
            _ActiveCount = 0;
        }

        public void LoadContent(ContentManager content)
        {
            ParticleTexture = content.Load<Texture2D>(ParticleTextureAssetName);
        }

        protected virtual Vector2 GenerateOffset(Random random)
        {
            return Vector2.Zero;
        }

        public void Trigger(Vector2 position)
        {
            for (int i = 0; i < ReleaseQuantity && _ActiveCount < Budget; i++)
            {
                float angle = ReleaseAngle + ((float)_Random.NextDouble() - 0.5f) * ReleaseSpread;
                float speed = ReleaseSpeedMin + (float)_Random.NextDouble() * (ReleaseSpeedMax - ReleaseSpeedMin);

                _Particles[_ActiveCount].Position = position + GenerateOffset(_Random);
                _Particles[_ActiveCount].Velocity = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * speed;
                _Particles[_ActiveCount].Age = 0f;
                _ActiveCount++;
            }
        }

        public void Update(float seconds)
        {
            int i = 0;

            while (i < _ActiveCount)
            {
                _Particles[i].Age += seconds;

                if (_Particles[i].Age >= Term)
                {
                    // expired: the last active particle takes its place
                    _ActiveCount--;
                    _Particles[i] = _Particles[_ActiveCount];
                }
                else
                {
                    _Particles[i].Velocity += Gravity * seconds;
                    _Particles[i].Position += _Particles[i].Velocity * seconds;
                    i++;
                }
            }
        }
    }

    /// <summary>
    /// releases along a horizontal line of Length pixels, centred on the trigger point
    /// </summary>
    public class LineEmitter : Emitter
    {
        public int Length { get; set; }

        protected override Vector2 GenerateOffset(Random random)
        {
            return new Vector2(((float)random.NextDouble() - 0.5f) * Length, 0f);
        }
    }
}

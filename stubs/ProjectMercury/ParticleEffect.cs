// Stand-in for Project Mercury, the particle engine the game was written against, which no
// registry serves: a small working replacement with only the members the game calls. An effect
// is content (XML read by the content pipeline); its emitters really release, move, age out and
// draw their particles.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using ProjectMercury.Emitters;

namespace ProjectMercury
{
    public class ParticleEffect
    {
        public List<Emitter> Emitters { get; set; } = new List<Emitter>();

        public Emitter this[int index]
        {
            get { return Emitters[index]; }
        }

        public void Initialise()
        {
            foreach (Emitter emitter in Emitters)
            {
                emitter.Initialise();
            }
        }

        public void LoadContent(ContentManager content)
        {
            foreach (Emitter emitter in Emitters)
            {
                emitter.LoadContent(content);
            }
        }

        public void Trigger(Vector2 position)
        {
            foreach (Emitter emitter in Emitters)
            {
                emitter.Trigger(position);
            }
        }

        public void Update(float seconds)
        {
            foreach (Emitter emitter in Emitters)
            {
                emitter.Update(seconds);
            }
        }
    }
}

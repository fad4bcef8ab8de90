// Stand-in for Microsoft.Xna.Framework.GamerServices (Xbox LIVE sign-in and marketplace), which
// MonoGame does not have: nobody is ever signed in, and the game always runs as a trial (unpaid).
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Xna.Framework.GamerServices
{
    public static class Guide
    {
        public static bool IsTrialMode
        {
            get { return true; }
        }
    }

    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game game) : base(game)
        {
        }
    }

    public abstract class Gamer
    {
        private static SignedInGamerCollection _SignedInGamers = new SignedInGamerCollection();

        public static SignedInGamerCollection SignedInGamers
        {
            get { return _SignedInGamers; }
        }

        public string Gamertag { get; protected set; }
    }

    public class SignedInGamer : Gamer
    {
    }

    public class SignedInGamerCollection : ReadOnlyCollection<SignedInGamer>
    {
        public SignedInGamerCollection() : base(new List<SignedInGamer>())
        {
        }
    }
}

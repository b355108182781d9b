// Stand-in for XNA's Microsoft.Xna.Framework.GamerServices (Xbox sign-in and marketplace), which MonoGame lacks.
// Only the members the game calls. Nobody is ever signed in, the game is always in trial mode (unpaid),
// and showing the sign-in or the marketplace unlocks nothing.
using System;
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.GamerServices
{
    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game game) : base(game) { }
    }

    public static class GamerServicesDispatcher
    {
        public static void Update() { }
    }

    public static class Guide
    {
        // Unpaid. Only a test's own call sets it.
        public static bool IsTrialMode { get; internal set; } = true;

        public static bool IsVisible { get { return false; } }

        public static void ShowSignIn(int paneCount, bool onlineOnly) { }

        public static void ShowMarketplace(PlayerIndex player) { }
    }

    public class GamerPrivileges
    {
        public bool AllowPurchaseContent { get { return false; } }
    }

    public class SignedInGamerCollection
    {
        public SignedInGamer this[PlayerIndex index] { get { return null; } }
    }

    public abstract class Gamer
    {
        public static SignedInGamerCollection SignedInGamers { get; } = new SignedInGamerCollection();

        public string Gamertag { get; protected set; }
    }

    public class SignedInGamer : Gamer
    {
        public GamerPrivileges Privileges { get; } = new GamerPrivileges();

        public static event EventHandler<SignedInEventArgs> SignedIn;
    }

    public class SignedInEventArgs : EventArgs
    {
        public SignedInGamer Gamer { get; private set; }
    }
}

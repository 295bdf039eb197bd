// Stand-in for the Xbox-only Microsoft.Xna.Framework.GamerServices of XNA 3.1 (the Guide, signed-in
// profiles and the trial flag). The game is a trial until a test says otherwise; nobody is signed in
// until ShowSignIn signs in one local profile named after the system user; never on Live, no friends,
// no online privileges; the marketplace sells nothing. Guide dialogs complete at once with the
// answer they were handed, and their callbacks run on the next GamerServicesComponent update.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Xna.Framework.Storage;

[assembly: InternalsVisibleTo("Snowboarder.Tests")]

namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>Runs the callbacks of finished Guide dialogs on the game's thread.</summary>
    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game game) : base(game) { }

        public override void Update(GameTime gameTime)
        {
            Guide.RunCallbacks();
            base.Update(gameTime);
        }
    }

    public static class Guide
    {
        private static readonly Queue<GuideResult> _Finished = new Queue<GuideResult>();

        /// <summary>True (unpaid) unless a test sets it.</summary>
        public static bool IsTrialMode { get; internal set; } = true;

        public static bool IsVisible => false;

        public static IAsyncResult BeginShowStorageDeviceSelector(AsyncCallback callback, object state)
        {
            return finish(new StorageDevice(), callback, state);
        }

        public static StorageDevice EndShowStorageDeviceSelector(IAsyncResult result)
        {
            return (StorageDevice)((GuideResult)result).Value;
        }

        public static IAsyncResult BeginShowKeyboardInput(PlayerIndex player, string title, string description, string defaultText, AsyncCallback callback, object state)
        {
            return finish(defaultText, callback, state);
        }

        public static string EndShowKeyboardInput(IAsyncResult result)
        {
            return (string)((GuideResult)result).Value;
        }

        /// <summary>Signs in the one local profile, named after the system user, as player one.</summary>
        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
            if (onlineOnly || Gamer.SignedInGamers.Count > 0)
                return;
            SignedInGamer.signIn(new SignedInGamer(Environment.UserName, PlayerIndex.One));
        }

        /// <summary>Nothing is for sale, so nothing changes.</summary>
        public static void ShowMarketplace(PlayerIndex player) { }

        private static IAsyncResult finish(object value, AsyncCallback callback, object state)
        {
            GuideResult result = new GuideResult(value, callback, state);
            lock (_Finished)
                _Finished.Enqueue(result);
            return result;
        }

        internal static void RunCallbacks()
        {
            while (true)
            {
                GuideResult result;
                lock (_Finished)
                {
                    if (_Finished.Count == 0)
                        return;
                    result = _Finished.Dequeue();
                }
                result.Callback?.Invoke(result);
            }
        }

        private class GuideResult : IAsyncResult
        {
            public readonly object Value;
            public readonly AsyncCallback Callback;

            public GuideResult(object value, AsyncCallback callback, object state)
            {
                Value = value;
                Callback = callback;
                AsyncState = state;
            }

            public object AsyncState { get; }
            public WaitHandle AsyncWaitHandle { get; } = new ManualResetEvent(true);
            public bool CompletedSynchronously => true;
            public bool IsCompleted => true;
        }
    }

    public abstract class Gamer
    {
        public static SignedInGamerCollection SignedInGamers { get; } = new SignedInGamerCollection();

        protected Gamer(string gamertag) { Gamertag = gamertag; }

        public string Gamertag { get; }
    }

    public class SignedInGamer : Gamer
    {
        public static event EventHandler<SignedInEventArgs> SignedIn;

        internal SignedInGamer(string gamertag, PlayerIndex playerIndex) : base(gamertag) { PlayerIndex = playerIndex; }

        internal static void signIn(SignedInGamer gamer)
        {
            SignedInGamers.Add(gamer);
            SignedIn?.Invoke(null, new SignedInEventArgs(gamer));
        }

        public PlayerIndex PlayerIndex { get; }
        public bool IsSignedInToLive => false;
        public GamerPrivileges Privileges { get; } = new GamerPrivileges();

        /// <summary>A local profile has no avatar.</summary>
        public AvatarDescription Avatar => null;

        public FriendCollection GetFriends() => new FriendCollection(new List<FriendGamer>());
    }

    /// <summary>A local profile may do nothing online.</summary>
    public class GamerPrivileges
    {
        public bool AllowOnlineSessions => false;
        public bool AllowPurchaseContent => false;
    }

    public class FriendGamer : Gamer
    {
        internal FriendGamer(string gamertag) : base(gamertag) { }
    }

    public class FriendCollection : ReadOnlyCollection<FriendGamer>
    {
        internal FriendCollection(IList<FriendGamer> friends) : base(friends) { }
    }

    public class SignedInEventArgs : EventArgs
    {
        public SignedInEventArgs(SignedInGamer gamer) { Gamer = gamer; }

        public SignedInGamer Gamer { get; }
    }

    public class SignedInGamerCollection : IEnumerable<SignedInGamer>
    {
        private readonly List<SignedInGamer> _Gamers = new List<SignedInGamer>();

        public int Count => _Gamers.Count;

        public SignedInGamer this[int index] => _Gamers[index];

        /// <summary>The gamer signed in on that pad, or null.</summary>
        public SignedInGamer this[PlayerIndex index] => _Gamers.Find(g => g.PlayerIndex == index);

        internal void Add(SignedInGamer gamer)
        {
            lock (_Gamers)
                _Gamers.Add(gamer);
        }

        /// <summary>Walks a copy, so a sign-in on the game's thread can't break a walk on another.</summary>
        public IEnumerator<SignedInGamer> GetEnumerator()
        {
            lock (_Gamers)
                return new List<SignedInGamer>(_Gamers).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

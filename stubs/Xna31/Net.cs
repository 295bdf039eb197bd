// Stand-in for the Xbox-only Microsoft.Xna.Framework.Net of XNA 3.1. There is no network: Find finds
// no session, and Create makes a session holding only the local signed-in gamers, where data sent
// reaches those local gamers and nothing arrives from anyone else.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    public enum NetworkSessionType { Local, SystemLink, PlayerMatch, Ranked }

    public enum SendDataOptions { None, Reliable, InOrder, ReliableInOrder }

    public class NetworkSessionProperties { }

    public class AvailableNetworkSession
    {
        private AvailableNetworkSession() { }
    }

    public class AvailableNetworkSessionCollection : ReadOnlyCollection<AvailableNetworkSession>, IDisposable
    {
        internal AvailableNetworkSessionCollection() : base(new List<AvailableNetworkSession>()) { }

        public void Dispose() { }
    }

    public class NetworkSession : IDisposable
    {
        private readonly List<LocalNetworkGamer> _Unannounced;

        public event EventHandler<GamerJoinedEventArgs> GamerJoined;
        // Nobody else is ever in the session, so nobody leaves and no host ends it.
#pragma warning disable CS0067
        public event EventHandler<GamerLeftEventArgs> GamerLeft;
        public event EventHandler<NetworkSessionEndedEventArgs> SessionEnded;
#pragma warning restore CS0067

        private NetworkSession(int maxLocalGamers)
        {
            List<LocalNetworkGamer> gamers = new List<LocalNetworkGamer>();
            foreach (SignedInGamer gamer in Gamer.SignedInGamers)
                if (gamers.Count < maxLocalGamers)
                    gamers.Add(new LocalNetworkGamer(this, gamer));
            LocalGamers = gamers.AsReadOnly();
            _Unannounced = new List<LocalNetworkGamer>(gamers);
        }

        /// <summary>No other machine is reachable, so none is found.</summary>
        public static AvailableNetworkSessionCollection Find(NetworkSessionType sessionType, int maxLocalGamers, NetworkSessionProperties searchProperties)
        {
            return new AvailableNetworkSessionCollection();
        }

        public static NetworkSession Join(AvailableNetworkSession availableSession)
        {
            // XNA's Join connects to the found session; this stub always throws, and Find never
            // returns a session to pass in.
            throw new InvalidOperationException("There is no network session to join.");
        }

        public static NetworkSession Create(NetworkSessionType sessionType, int maxLocalGamers, int maxGamers, int privateGamerSlots, NetworkSessionProperties sessionProperties)
        {
            // Unlike XNA, where the session type, player limits, private slots and properties
            // shape the session, this stub uses only maxLocalGamers and ignores the rest.
            return new NetworkSession(maxLocalGamers);
        }

        public ReadOnlyCollection<LocalNetworkGamer> LocalGamers { get; }

        /// <summary>Raises GamerJoined for the local gamers on the first update, as a new session does.</summary>
        public void Update()
        {
            foreach (LocalNetworkGamer gamer in _Unannounced)
                GamerJoined?.Invoke(this, new GamerJoinedEventArgs(gamer));
            _Unannounced.Clear();
        }

        /// <summary>
        /// Disposing does nothing in this stub, unlike XNA, where disposing a session leaves it and
        /// shuts it down.
        /// </summary>
        public void Dispose() { }
    }

    public class NetworkGamer : Gamer
    {
        internal NetworkGamer(string gamertag) : base(gamertag) { }

        public virtual bool IsLocal => false;
    }

    public class LocalNetworkGamer : NetworkGamer
    {
        private readonly NetworkSession _Session;
        private readonly Queue<KeyValuePair<NetworkGamer, byte[]>> _Inbox = new Queue<KeyValuePair<NetworkGamer, byte[]>>();

        internal LocalNetworkGamer(NetworkSession session, SignedInGamer gamer) : base(gamer.Gamertag) { _Session = session; }

        public override bool IsLocal => true;

        public bool IsDataAvailable => _Inbox.Count > 0;

        /// <summary>Sends the written packet to every gamer in the session (here only the local ones) and empties the writer.</summary>
        public void SendData(PacketWriter data, SendDataOptions options)
        {
            byte[] packet = data.TakePacket();
            foreach (LocalNetworkGamer gamer in _Session.LocalGamers)
                gamer._Inbox.Enqueue(new KeyValuePair<NetworkGamer, byte[]>(this, packet));
        }

        public int ReceiveData(PacketReader data, out NetworkGamer sender)
        {
            KeyValuePair<NetworkGamer, byte[]> packet = _Inbox.Dequeue();
            sender = packet.Key;
            data.Load(packet.Value);
            return packet.Value.Length;
        }
    }

    public class PacketWriter : BinaryWriter
    {
        public PacketWriter() : base(new MemoryStream()) { }

        internal byte[] TakePacket()
        {
            Flush();
            MemoryStream stream = (MemoryStream)BaseStream;
            byte[] packet = stream.ToArray();
            stream.SetLength(0);
            return packet;
        }
    }

    public class PacketReader : BinaryReader
    {
        public PacketReader() : base(new MemoryStream()) { }

        internal void Load(byte[] packet)
        {
            MemoryStream stream = (MemoryStream)BaseStream;
            stream.SetLength(0);
            stream.Write(packet, 0, packet.Length);
            stream.Position = 0;
        }
    }

    public class GamerJoinedEventArgs : EventArgs
    {
        internal GamerJoinedEventArgs(NetworkGamer gamer) { Gamer = gamer; }

        public NetworkGamer Gamer { get; }
    }

    public class GamerLeftEventArgs : EventArgs { }

    public class NetworkSessionEndedEventArgs : EventArgs { }
}

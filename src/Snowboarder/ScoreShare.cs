/*
 * Shares global high-score tables with other machines on a background thread. The loop waits out
 * any cooldown, then either joins or creates a network session, or runs the existing one. While a
 * session is running it sends at most one packet of scores per local gamer per pass and merges
 * incoming packets into HighScores.Instance under a lock on that instance. The session event
 * handlers change the sending flag, the cooldown and the timeout, which the loop then acts on.
 * begin starts the thread and stop asks it to exit and waits for it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.GamerServices;

namespace Snowboarder
{
    public class ScoreShare
    {
        /// <summary>
        /// The most entries a packet carries; _readPacket rejects packets that declare more.
        /// </summary>
        private const int _entriesPerPacket=5;

        private Thread _Thread;
        private NetworkSession _NetSession = null;
        private bool _ExitRequested=false;
        private bool _Running = false;
        private NetworkSessionType _SessionType = NetworkSessionType.SystemLink;
        private int _ProcessorAffinity = 5;
        private bool _Sending = false;
        /// <summary>
        /// Send cursor: _currentScene is a position in the enumeration order of
        /// GlobalScores.Tables, and _currentEntry is an offset into that scene's list.
        /// </summary>
        private int _currentScene=0;
        private int _currentEntry = 0;
        /// <summary>
        /// While _coolDownMS is positive the loop only sleeps. While _sessionTimeOut is positive
        /// and a session exists, it counts down by real elapsed time, and reaching zero drops the
        /// session.
        /// </summary>
        private int _coolDownMS = 0;
        private int _sessionTimeOut = 0;

        private PacketWriter _PacketWriter = new PacketWriter();
        private PacketReader _PacketReader = new PacketReader();

        private bool _ScoresReceived = false;
        /// <summary>
        /// Set whenever at least one entry is merged and never cleared here; the caller resets it
        /// through the setter.
        /// </summary>
        public bool ScoresReceived { get { return _ScoresReceived; } set { _ScoresReceived = value; } }

        public ScoreShare()
        {
            _ProcessorAffinity = 5;//run on hardware thread 5
            ThreadStart work = new ThreadStart(myLoop);
            _Thread = new Thread(work);
        }

        public ScoreShare(int processorAffinity)
        {
            _ProcessorAffinity = processorAffinity;
            ThreadStart work = new ThreadStart(myLoop);
            _Thread = new Thread(work);
        }

        public void begin()
        {
            if (!_Running)
            {
                // As a background thread, the worker does not keep the process alive on exit.
                _Thread.IsBackground = true;
                _Thread.Start();
                _Running = true;
            }
        }

        public void stop()
        {
            // Join waits for the loop to finish its current pass and dispose the session.
            _ExitRequested = true;
            if (_Running)
            {
                _Thread.Join();
            }
        }

        void myLoop()
        {
            _Thread.SetProcessorAffinity(_ProcessorAffinity);

            Stopwatch timer = new Stopwatch();

            while (!_ExitRequested)
            {
                timer.Start();
                if (_coolDownMS > 0)
                {
                    // The cooldown drops by a fixed 10 per pass, regardless of the actual time
                    // slept.
                    _coolDownMS -= 10;
                    Thread.Sleep(10); 
                }
                else if (_NetSession == null)
                {
                    bool havePerms = false;
                    foreach (SignedInGamer sig in Gamer.SignedInGamers)
                    {
                        // Only the first signed-in gamer is checked, because the loop breaks after
                        // it either way. With no signed-in gamers, havePerms stays false and the
                        // loop waits 5 seconds before trying again.
                        if (!sig.IsSignedInToLive || !sig.Privileges.AllowOnlineSessions) { break; }
                        havePerms = true;
                        break;
                    }
                    if (havePerms)
                    {
                        // The loop prefers an existing session and hosts one only when none is
                        // found or the join throws.
                        if (!_tryJoin())
                        {
                            _tryCreate();
                        }
                    }
                    else
                    {
                        _coolDownMS = 5000;//wait on out for a bit
                    }
                }
                else
                {//_NetSession != null
                    // Update can raise SessionEnded, whose handler sets _NetSession to null on
                    // this thread, so the session is checked again before each later use.
                    _NetSession.Update();
                    if (_NetSession == null) { continue; }
                    if (_Sending)
                    {
                        foreach (LocalNetworkGamer g in _NetSession.LocalGamers)
                        {
                            if (!g.IsLocal) { continue; }
                            _sendNextPacket(g);
                        }
                    }
                    if (_NetSession == null) { continue; }
                    foreach (LocalNetworkGamer g in _NetSession.LocalGamers)
                    {
                        if (g.IsDataAvailable) { _readPacket(g); }
                    }
                }
                // The elapsed time is floored at 1 ms so the timeout always moves forward. Reset
                // also stops the timer, which is restarted at the top of the next pass.
                int ms = Math.Max((int)timer.ElapsedMilliseconds, 1);
                timer.Reset();

                //decrement timeout if applicable & cleanup if timed out
                if (_NetSession != null && _sessionTimeOut > 0)
                {
                    // Example: a freshly created session starts at 60000; after a minute with no
                    // remote gamer it is disposed and the loop waits 10 s before searching again.
                    _sessionTimeOut -= ms;
                    if (_sessionTimeOut <= 0)
                    {
                        _NetSession.Dispose();
                        _NetSession = null;
                        _coolDownMS = 10000;//timeout includes a 10s cooldown
                    }
                }




                Thread.Sleep(1);//sleep 1 ms
            }//!_ExitRequested

            if (_NetSession != null)
            {//we are still in the session, disconnect
                _NetSession.Dispose();
                _NetSession = null;
            }
            // Clearing these flags marks the worker as stopped.
            _ExitRequested = false;
            _Running = false;
        }

        private bool _tryJoin()
        {
            try
            {
                NetworkSessionProperties prop = new NetworkSessionProperties();
                // Searches for sessions that have room for one local gamer and have no property
                // filter, then joins the first result. Any exception counts as no session found.
                using(AvailableNetworkSessionCollection anscol  = NetworkSession.Find(_SessionType, 1, null))
                if (anscol.Count > 0)
                {
                    _NetSession = NetworkSession.Join(anscol[0]);
                    _hookUpEvents();
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception) { }//oh well
            return false;
        }
        private void _tryCreate()
        {
            try
            {
                NetworkSessionProperties prop = new NetworkSessionProperties();
                // Hosts a session with one local gamer, two gamers at most and no private slots.
                // The 60 s timeout drops the session if no peer shows up, so the loop goes back to
                // searching.
                _NetSession = NetworkSession.Create(_SessionType,1,2,0,null);
                _hookUpEvents();
                _sessionTimeOut = 60000;//60 seconds
            }
            catch (Exception) { }//oh well
        }

        private void _hookUpEvents()
        {
            _NetSession.GamerJoined += new EventHandler<GamerJoinedEventArgs>(_NetSession_GamerJoined);
            _NetSession.GamerLeft += new EventHandler<GamerLeftEventArgs>(_NetSession_GamerLeft);
            _NetSession.SessionEnded += new EventHandler<NetworkSessionEndedEventArgs>(_NetSession_SessionEnded);
        }

        /// <summary>
        /// When a remote peer joins, sending restarts from the first scene and the timeout is
        /// extended to 120 s.
        /// </summary>
        void _NetSession_GamerJoined(object sender, GamerJoinedEventArgs e)
        {
            if (e.Gamer.IsLocal) { return; }
            _currentScene = 0;
            _currentEntry = 0;
            _Sending = true;
            _sessionTimeOut = 120000;
        }

        void _NetSession_GamerLeft(object sender, GamerLeftEventArgs e)
        {
            _Sending = false;
            // The cooldown branch runs before session handling, so this pauses Update, sending and
            // reading for about half a second while the session stays open.
            _coolDownMS = 500;//wait a bit before reconnecting
            _sessionTimeOut = 30000;
        }
        void _NetSession_SessionEnded(object sender, NetworkSessionEndedEventArgs e)
        {
            _NetSession.Dispose();
            _NetSession = null;
            _coolDownMS = 2000;//wait a bit before reconnecting
        }

        /// <summary>
        /// Sends the next chunk of up to _entriesPerPacket entries. The scene is found by advancing
        /// a fresh enumerator _currentScene + 1 times, which depends on the tables keeping the same
        /// order between calls. Example: a scene with 12 entries goes out as 5, 5 and 2 over three
        /// calls before the cursor moves to the next scene.
        /// </summary>
        void _sendNextPacket(LocalNetworkGamer gamer)
        {
            lock (HighScores.Instance)
            {
                Dictionary<string, List<HighScores.HighScoreTables.Entry>>.Enumerator keyenum = HighScores.Instance.GlobalScores.Tables.GetEnumerator();
                bool gotone = true;
                for (int i = 0; i <= _currentScene; i++)
                {
                    if (!keyenum.MoveNext()) { gotone = false; }
                }
                if (!gotone)
                {
                    _Sending = false;//done here
                    return;//we've sent through all scenes
                }
                KeyValuePair<string, List<HighScores.HighScoreTables.Entry>> sceneScores = keyenum.Current;
                int count = sceneScores.Value.Count - _currentEntry;
                if (count > _entriesPerPacket) { count = _entriesPerPacket; }
                // Packet layout: the scene name, an Int32 entry count, and then a name and a score
                // for each entry. A scene with no entries left sends nothing and is simply
                // skipped.
                if (count > 0)
                {
                    //prepare a packet
                    _PacketWriter.Write(keyenum.Current.Key);//scene name
                    _PacketWriter.Write(count);//count
                    for (int i = 0; i < count; i++)
                    {
                        _PacketWriter.Write(keyenum.Current.Value[_currentEntry + i].Name);
                        _PacketWriter.Write(keyenum.Current.Value[_currentEntry + i].Score);
                    }

                    gamer.SendData(_PacketWriter, SendDataOptions.Reliable);
                    _currentEntry += count;
                }
                if (_currentEntry >= sceneScores.Value.Count)
                {
                    // MoveNext checks whether another scene follows. After the last entry of the
                    // last scene, sending stops and the session gets 30 s more.
                    if (!keyenum.MoveNext()) { _Sending = false; _sessionTimeOut = 30000; }
                    else 
                    { 
                        _currentScene++; 
                        _currentEntry = 0; 
                    }
                }
            }//lock
        }

        /// <summary>
        /// Reads one packet and ignores it when it came from the same gamer. The header must be
        /// complete and the count must be 0 to 5. If the entries run out early, the ones already
        /// read are kept. A packet that gets past the header check extends the session by 30 s.
        /// </summary>
        void _readPacket(LocalNetworkGamer gamer)
        {
            NetworkGamer sender;
            gamer.ReceiveData(_PacketReader, out sender);
            if (sender==gamer) {return; }//reject our own packets
            
            string sceneName;
            int count;
            try
            {
                sceneName = _PacketReader.ReadString();
                count = _PacketReader.ReadInt32();
            }
            catch (EndOfStreamException) { return; }//incomplete packet
            if (count < 0 || count > _entriesPerPacket) { return; }//malformed packet
            for (int i = 0; i < count; i++)
            {
                string pname;
                int score;
                try
                {
                    pname = _PacketReader.ReadString();
                    score = _PacketReader.ReadInt32();
                }
                catch (EndOfStreamException) { break; }//incomplete packet
                lock (HighScores.Instance)
                {
                    HighScores.Instance.AddScoreGlobal(sceneName,score,pname);
                }
                _ScoresReceived = true;
            }
            _sessionTimeOut = 30000;
        }
        /// <summary>
        /// Read by both _tryJoin and _tryCreate, so it must be set before the loop looks for a
        /// session.
        /// </summary>
        public NetworkSessionType SessionType
        {
            set { _SessionType = value; }
        }
    }//class ScoreShare
}//namespace

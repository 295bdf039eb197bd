/*
 * Static wrapper around an XACT audio engine with one wave bank and one sound bank. Initialize
 * must run before any other call, because every other method uses the static engine or sound bank.
 * Play multiplies each volume by MasterVolume. Update forwards the engine's per-frame update.
 * Shutdown disposes the sound bank, then the wave bank, then the engine.
 */
using System;
using Microsoft.Xna.Framework.Audio;

namespace Elnevo.Audio
{
    public static class SoundManager
    {
        #region Properties

        private static float masterVolume = 1f;

        public static float MasterVolume
        {
            get { return masterVolume; }
            set { masterVolume = value; }
        }

        #endregion

        #region Fields

        static AudioEngine engine;
        static WaveBank wavebank;
        static SoundBank soundbank;

        #endregion

        /// <summary>
        /// Returns null instead of throwing when the cue cannot be fetched, unlike Play, which lets
        /// the exception through.
        /// </summary>
        public static Cue getSound(string name)
        {
            try
            {
                return soundbank.GetCue(name);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void Play(string name)
        {
            Play(name, 1f);
        }

        public static void Play(string name, float vol)
        {
            // Each call gets a new cue, so the caller keeps no handle to stop this sound later.
            Cue c = soundbank.GetCue(name);
            // The cue must define a variable named Volume; with vol 0.5 and MasterVolume 0.8 it
            // receives 0.4.
            c.SetVariable("Volume", vol *masterVolume);
            c.Play();
        }

        public static void Stop(Cue cue)
        {
            cue.Stop(AudioStopOptions.Immediate);
        }

        public static void Initialize(string setupfile,string waveb,string soundb)
        {
            // Create audio engine
            engine = new AudioEngine(setupfile);

            // Create wave bank
            wavebank = new WaveBank(engine, waveb);

            // Create sound bank
            soundbank = new SoundBank(engine, soundb);
        }

        public static void Update()
        {
            // Update XACT engine
            engine.Update();
        }

        public static void Shutdown()
        {
            soundbank.Dispose();
            wavebank.Dispose();
            engine.Dispose();
        }

        public static void setGlobalVariable(string name, float val)
        {
            engine.SetGlobalVariable(name, val);
        }
    }
}

/*
 * Drives audio output for an emulated device through NAudio. Initialize creates one DirectSoundOut
 * player per emulated channel, each pulling from a Channel stream, and on later calls only rebinds
 * those channels to the new device's event queues. The paused flag, toggled by Play and Pause, is
 * read by every Channel to decide whether to hold its level. Separately, PlaySound starts one-off
 * WAV files whose players sit in sounds; Update prunes stopped ones and disposes their streams.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NAudio.Wave;

namespace Pantheon.XNA
{
    public class Sound
    {
        public Pantheon.Emulators.Device device;
        public Device xnaDevice;
        /// <summary>
        /// Scales the settings volume in each Channel; copied from the emulated device on
        /// Initialize.
        /// </summary>
        public float maxVolume = 1f;
        /// <summary>
        /// Starts true, so channel streams hold their level until Play is called.
        /// </summary>
        public bool paused = true;

        public List<IWavePlayer> sounds = new List<IWavePlayer>();
        private List<IWavePlayer> wavePlayers = new List<IWavePlayer>();
        private List<Channel> channels = new List<Channel>();
        /// <summary>
        /// Stream chain feeding each one-off WAV player, released when the player is pruned.
        /// </summary>
        private Dictionary<IWavePlayer, WaveStream> soundStreams = new Dictionary<IWavePlayer, WaveStream>();

        public Sound(Pantheon.XNA.Device xnaDevice)
        {
            this.xnaDevice = xnaDevice;
        }

        public void Destroy()
        {
            // Set first so any Read still running holds its level while the channel players are
            // stopped.
            paused = true;
            foreach (IWavePlayer wavePlayer in wavePlayers)
            {
                wavePlayer.Stop();
                wavePlayer.Dispose();
            }
            channels.Clear();
        }

        public bool PlaySound(string path)
        {
            // A missing file reports false; a name not ending in .wav throws instead.
            if (path == null || !File.Exists(path))
            {
                return false;
            }

            WaveChannel32 channelStream;
            MeteringStream meteringStream;
            IWavePlayer player;
            if (path.ToLower().EndsWith(".wav"))
            {
                WaveStream reader = new WaveFileReader(path);
                // Non-PCM data is converted to PCM and wrapped to read whole blocks, then anything
                // not 16-bit is converted to 16-bit at the same rate and channel count before
                // WaveChannel32 takes it.
                if (reader.WaveFormat.Encoding != WaveFormatEncoding.Pcm)
                {
                    reader = WaveFormatConversionStream.CreatePcmStream(reader);
                    reader = new BlockAlignReductionStream(reader);
                }
                if (reader.WaveFormat.BitsPerSample != 16)
                {
                    WaveFormat format = new WaveFormat(reader.WaveFormat.SampleRate, 16, reader.WaveFormat.Channels);
                    reader = new WaveFormatConversionStream(format, reader);
                }
                channelStream = new WaveChannel32(reader);
            }
            else
            {
                throw new InvalidOperationException("Unsupported extension");
            }
            // Built with a tenth of the sample rate, e.g. 4410 for 44100 Hz.
            meteringStream = new MeteringStream(channelStream, channelStream.WaveFormat.SampleRate / 10);
            player = new DirectSoundOut(30);
            player.Init(meteringStream);
            player.Play();
            sounds.Add(player);
            // Kept so DisposeSound can release the stream together with its player.
            soundStreams[player] = channelStream;

            return true;
        }

        public void Initialize(Pantheon.Emulators.Device device)
        {
            if (device.sound == null)
            {
                return;
            }
            // The first call builds channels and players; later calls reuse them by index, so a
            // later device must not report more channels than the first.
            if (channels.Count == 0)
            {
                this.device = device;
                Pantheon.Emulators.Sound deviceSound = device.sound;
                if (device.sound != null)
                {
                    for (int i = 0; i < deviceSound.Channels; i++)
                    {
                        Channel channel = new Channel(this, deviceSound.channel[i]);
                        // 50 ms latency for channel players, against 30 ms for one-off WAV
                        // players.
                        IWavePlayer wavePlayer = new DirectSoundOut(50);
                        wavePlayer.Init(channel);
                        wavePlayer.Play();
                        wavePlayers.Add(wavePlayer);
                        channels.Add(channel);
                    }
                }
                maxVolume = deviceSound.maxVolume;
                return;
            }
            this.device = device;
            Pantheon.Emulators.Sound currentSound = device.sound;
            for (int i = 0; i < currentSound.Channels; i++)
            {
                channels[i].Reset(currentSound.channel[i]);
            }
            maxVolume = currentSound.maxVolume;
        }

        /// <summary>
        /// Resumes only the one-off sounds; channel players keep running and start producing
        /// samples again because paused becomes false.
        /// </summary>
        public void Play()
        {
            foreach (IWavePlayer sound in sounds)
            {
                sound.Play();
            }
            paused = false;
        }

        public void Pause()
        {
            foreach (IWavePlayer sound in sounds)
            {
                sound.Pause();
            }
            paused = true;
        }

        /// <summary>
        /// With stopSound set, only the first sound in the list is stopped, since the flag is
        /// cleared after use; sounds already stopped are removed regardless. Stepping i back after
        /// each removal keeps the next entry from being skipped. Returns whether any one-off sound
        /// remains.
        /// </summary>
        public bool Update(bool stopSound)
        {
            for (int i = 0; i < sounds.Count; i++)
            {
                IWavePlayer sound = sounds[i];
                if (stopSound)
                {
                    stopSound = false;
                    sound.Stop();
                    sounds.RemoveAt(i);
                    DisposeSound(sound);
                    i--;
                }
                else if (sound.PlaybackState == PlaybackState.Stopped)
                {
                    sounds.RemoveAt(i);
                    DisposeSound(sound);
                    i--;
                }
            }
            return sounds.Count > 0;
        }

        private void DisposeSound(IWavePlayer sound)
        {
            // Disposes the player, then the stream recorded for it, if any, dropping the
            // dictionary entry.
            sound.Dispose();
            WaveStream stream;
            if (soundStreams.TryGetValue(sound, out stream))
            {
                soundStreams.Remove(sound);
                stream.Dispose();
            }
        }
    }
}

/*
 * Wraps another wave stream to meter its level. Format, length and position all come from the
 * source, and Read lets the source fill the caller's buffer before scanning it. The scan reads
 * each four bytes as one float sample, interleaved by channel. It keeps a running peak per channel
 * across Read calls, and after the set number of frames it raises StreamVolume with a copy of the
 * peaks and starts over.
 */
using System;
using NAudio.Wave;

namespace Pantheon.XNA
{
    /// <summary>
    /// Passes a 32-bit float stream through unchanged and raises StreamVolume with the peak of
    /// each channel once every samplesPerNotification sample frames.
    /// </summary>
    public class MeteringStream : WaveStream
    {
        private WaveStream source;
        private int samplesPerNotification;
        private float[] maxSamples;
        private int sampleCount;

        public event EventHandler<StreamVolumeEventArgs> StreamVolume;

        public MeteringStream(WaveStream source, int samplesPerNotification)
        {
            this.source = source;
            this.samplesPerNotification = samplesPerNotification;
            maxSamples = new float[source.WaveFormat.Channels];
        }

        public override WaveFormat WaveFormat { get { return source.WaveFormat; } }

        public override long Length { get { return source.Length; } }

        public override long Position
        {
            get { return source.Position; }
            set { source.Position = value; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = source.Read(buffer, offset, count);
            int channels = maxSamples.Length;
            // Only whole frames are scanned: with 2 channels a frame is 8 bytes, so a read of 20
            // bytes scans two frames and its last 4 bytes are not metered.
            for (int i = 0; i + 4 * channels <= read; i += 4 * channels)
            {
                for (int channel = 0; channel < channels; channel++)
                    maxSamples[channel] = Math.Max(maxSamples[channel], Math.Abs(BitConverter.ToSingle(buffer, offset + i + 4 * channel)));
                if (++sampleCount >= samplesPerNotification)
                {
                    if (StreamVolume != null)
                        StreamVolume(this, new StreamVolumeEventArgs { MaxSampleValues = (float[])maxSamples.Clone() });
                    sampleCount = 0;
                    Array.Clear(maxSamples, 0, channels);
                }
            }
            return read;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                source.Dispose();
            base.Dispose(disposing);
        }
    }
}

/*
 * Event arguments carrying an array of maximum sample values, settable by the raiser.
 */
using System;

namespace Pantheon.XNA
{
    public class StreamVolumeEventArgs : EventArgs
    {
        public float[] MaxSampleValues { get; set; }
    }
}

/*
 * Schedules audio changes as timed events on channels for a player to consume. Sound owns a list
 * of SoundChannel objects and forwards adding, peeking and taking events to the channel at a given
 * index. Each SoundChannel keeps a fixed ring of preallocated SoundEvent objects, drops a volume,
 * frequency or pattern event whose value equals the last one queued for that target, and remembers
 * the last consumed event of each kind. A snapshot stores those remembered events plus all pending
 * ones, so restoring rebuilds the current state and the queue.
 */
using System.Collections.Generic;

namespace Pantheon.Emulators
{
    public class Sound
    {
        /// <summary>
        /// Channel numbers used by the forwarding methods are indexes into this list.
        /// </summary>
        public List<SoundChannel> channel = new List<SoundChannel>();
        public List<string> waveFiles = new List<string>();
        /// <summary>
        /// True only while GetSnapshot or SetSnapshot walks the channels.
        /// </summary>
        public bool locked = false;
        public int sampleRate;
        public float maxVolume = 1.0f;
        public bool waveFileStop;

        public Sound(int channels, int sampleRate, float maxVolume)
        {
            this.sampleRate = sampleRate;
            this.maxVolume = maxVolume;
            for (int i = 0; i < channels; i++)
                channel.Add(new SoundChannel());
        }

        public int Channels
        {
            get { return channel.Count; }
        }

        /// <summary>
        /// Returns the index of the channel just added.
        /// </summary>
        public int AddChannel()
        {
            int ch = channel.Count;
            channel.Add(new SoundChannel());
            return ch;
        }

        /// <summary>
        /// Returns the index of the first added channel; with 4 channels, AddChannels(2) returns 4
        /// and the new channels are 4 and 5.
        /// </summary>
        public int AddChannels(int count)
        {
            int ch = channel.Count;
            for (int i = 0; i < count; i++)
                channel.Add(new SoundChannel());
            return ch;
        }

        /// <summary>
        /// Queues volume 0 at the given time on every channel; a channel whose last queued volume
        /// is already 0 gets no event.
        /// </summary>
        public void Reset(double timeMS)
        {
            for (int i = 0; i < channel.Count; i++)
                channel[i].AddEvent(timeMS, SoundEvent.Target.VOLUME, 0f);
        }

        public void ClearEvents()
        {
            for (int i = 0; i < channel.Count; i++)
                channel[i].ClearEvents();
        }

        /// <summary>
        /// The index is not checked here; an out-of-range channel throws from the list indexer.
        /// </summary>
        public void AddEvent(int channel, double timeMS, SoundEvent.Target target, object value)
        {
            this.channel[channel].AddEvent(timeMS, target, value);
        }

        public SoundEvent GetNextEvent(int channel)
        {
            return this.channel[channel].GetNextEvent();
        }

        public double GetNextEventTime(int channel)
        {
            return this.channel[channel].GetNextEventTime();
        }

        /// <summary>
        /// Channels are written in list order, so SetSnapshot must run on a Sound with the same
        /// number of channels.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            locked = true;
            for (int i = 0; i < channel.Count; i++)
                channel[i].GetSnapshot(snapshot);
            locked = false;
            return true;
        }

        public bool SetSnapshot(Snapshot snapshot)
        {
            locked = true;
            for (int i = 0; i < channel.Count; i++)
                channel[i].SetSnapshot(snapshot);
            locked = false;
            return true;
        }
    }

    public class SoundChannel
    {
        /// <summary>
        /// Capacity of each channel's ring of events.
        /// </summary>
        private const int MAX_EVENTS = 12000;

        /// <summary>
        /// All slots are created once; AddEvent overwrites their fields, so the object GetNextEvent
        /// returns is the slot itself and changes when the ring wraps back to it.
        /// </summary>
        private SoundEvent[] soundEvents = new SoundEvent[MAX_EVENTS];
        /// <summary>
        /// firstSoundEvent is the next slot to read and lastSoundEvent the next slot to write;
        /// equal values mean the ring is empty.
        /// </summary>
        private int firstSoundEvent = 0;
        private int lastSoundEvent = 0;

        /// <summary>
        /// Copies of the last consumed event for each target, written out by GetSnapshot.
        /// </summary>
        private SoundEvent lastVolumeEvent = new SoundEvent();
        private SoundEvent lastFrequencyEvent = new SoundEvent();
        private SoundEvent lastPatternEvent = new SoundEvent();
        /// <summary>
        /// Static, so it counts queued events across every channel of every Sound.
        /// </summary>
        public static int soundEventCounter = 0;
        /// <summary>
        /// Value of the last queued volume event, compared against new ones to skip repeats.
        /// </summary>
        public float lastChangedVolume = 0;
        private float lastChangedFrequency = 0;
        private bool[] lastChangedPattern = null;
        public double playedTime = 0;

        public SoundChannel()
        {
            for (int i = 0; i < MAX_EVENTS; i++)
                soundEvents[i] = new SoundEvent();
            lastVolumeEvent.target = SoundEvent.Target.VOLUME;
            lastFrequencyEvent.target = SoundEvent.Target.FREQUENCY;
            lastPatternEvent.target = SoundEvent.Target.PATTERN;
        }

        public void ClearEvents()
        {
            firstSoundEvent = 0;
            lastSoundEvent = 0;
        }

        /// <summary>
        /// Volume and frequency values must be boxed floats, since the casts to float throw for
        /// other boxed types such as an int 0. Pattern repeats are detected by array reference, not
        /// contents, and RESET events are never skipped.
        /// </summary>
        public void AddEvent(double timeMS, SoundEvent.Target target, object value)
        {
            switch (target)
            {
                case SoundEvent.Target.VOLUME:
                    if (lastChangedVolume == (float)value)
                        return;
                    lastChangedVolume = (float)value;
                    break;
                case SoundEvent.Target.FREQUENCY:
                    if (lastChangedFrequency == (float)value)
                        return;
                    lastChangedFrequency = (float)value;
                    break;
                case SoundEvent.Target.PATTERN:
                    if (lastChangedPattern == (bool[])value)
                        return;
                    lastChangedPattern = (bool[])value;
                    break;
            }

            // Fills the slot at the write index and advances it, wrapping from 11999 back to 0.
            soundEvents[lastSoundEvent].timeMS = timeMS;
            soundEvents[lastSoundEvent].target = target;
            soundEvents[lastSoundEvent].value = value;
            lastSoundEvent++;
            if (lastSoundEvent == MAX_EVENTS)
                lastSoundEvent = 0;
            soundEventCounter++;
        }

        /// <summary>
        /// Counts pending events across the wrap; with first 11990 and last 5 this is 5 + 12000 -
        /// 11990 = 15.
        /// </summary>
        public int GetEventCount()
        {
            if (lastSoundEvent >= firstSoundEvent)
                return lastSoundEvent - firstSoundEvent;
            return lastSoundEvent + MAX_EVENTS - firstSoundEvent;
        }

        /// <summary>
        /// Reads one event in the layout SoundEvent.GetSnapshot writes and queues it through the
        /// normal AddEvent, so repeat filtering applies; the time comes back as a float.
        /// </summary>
        public void AddEvent(Snapshot snapshot)
        {
            float timeMS = snapshot.ReadFloat();
            SoundEvent.Target target = SoundEvent.Target.VOLUME;
            object value = null;

            switch (snapshot.ReadInt())
            {
                case (int)SoundEvent.Target.VOLUME:
                    target = SoundEvent.Target.VOLUME;
                    value = snapshot.ReadFloat();
                    break;
                case (int)SoundEvent.Target.FREQUENCY:
                    target = SoundEvent.Target.FREQUENCY;
                    value = snapshot.ReadFloat();
                    break;
                case (int)SoundEvent.Target.PATTERN:
                    target = SoundEvent.Target.PATTERN;
                    // A pattern is stored as its length followed by one byte per flag, so the
                    // array is sized before ReadBools fills it.
                    value = new bool[snapshot.ReadInt()];
                    snapshot.ReadBools((bool[])value);
                    break;
                case (int)SoundEvent.Target.RESET:
                    target = SoundEvent.Target.RESET;
                    break;
            }
            AddEvent(timeMS, target, value);
        }

        public bool HasNextEvent()
        {
            return firstSoundEvent != lastSoundEvent;
        }

        /// <summary>
        /// Returns -1 when nothing is pending, without consuming anything.
        /// </summary>
        public double GetNextEventTime()
        {
            if (firstSoundEvent == lastSoundEvent)
                return -1;
            return soundEvents[firstSoundEvent].timeMS;
        }

        /// <summary>
        /// Takes the oldest event, advances the read index with wraparound, and records its time
        /// and value as the last event of its kind; returns null when empty.
        /// </summary>
        public SoundEvent GetNextEvent()
        {
            if (firstSoundEvent == lastSoundEvent)
                return null;
            var soundEvent = soundEvents[firstSoundEvent];
            firstSoundEvent++;
            if (firstSoundEvent == MAX_EVENTS)
                firstSoundEvent = 0;

            switch (soundEvent.target)
            {
                case SoundEvent.Target.VOLUME:
                    lastVolumeEvent.timeMS = soundEvent.timeMS;
                    lastVolumeEvent.value = soundEvent.value;
                    break;
                case SoundEvent.Target.FREQUENCY:
                    lastFrequencyEvent.timeMS = soundEvent.timeMS;
                    lastFrequencyEvent.value = soundEvent.value;
                    break;
                case SoundEvent.Target.PATTERN:
                    lastPatternEvent.timeMS = soundEvent.timeMS;
                    lastPatternEvent.value = soundEvent.value;
                    break;
            }
            return soundEvent;
        }

        /// <summary>
        /// Layout: for volume, frequency and pattern in turn, a presence flag followed by that last
        /// consumed event when present; then the pending count and the pending events oldest first.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write(lastVolumeEvent.value != null);
            if (lastVolumeEvent.value != null)
                lastVolumeEvent.GetSnapshot(snapshot);
            snapshot.Write(lastFrequencyEvent.value != null);
            if (lastFrequencyEvent.value != null)
                lastFrequencyEvent.GetSnapshot(snapshot);
            snapshot.Write(lastPatternEvent.value != null);
            if (lastPatternEvent.value != null)
                lastPatternEvent.GetSnapshot(snapshot);

            // When the queue wraps, events are written from firstSoundEvent to the end of the ring
            // and then from slot 0; with first 11998 and last 2 that is four events.
            if (firstSoundEvent > lastSoundEvent)
            {
                snapshot.Write(lastSoundEvent + MAX_EVENTS - firstSoundEvent);
                for (int i = firstSoundEvent; i < MAX_EVENTS; i++)
                    soundEvents[i].GetSnapshot(snapshot);
                for (int i = 0; i < lastSoundEvent; i++)
                    soundEvents[i].GetSnapshot(snapshot);
            }
            else
            {
                snapshot.Write(lastSoundEvent - firstSoundEvent);
                for (int i = firstSoundEvent; i < lastSoundEvent; i++)
                    soundEvents[i].GetSnapshot(snapshot);
            }
            return true;
        }

        /// <summary>
        /// Empties the ring, then queues a zero volume and zero frequency at time 0, then the saved
        /// last events, then the pending events, reading in the order GetSnapshot wrote them.
        /// </summary>
        public bool SetSnapshot(Snapshot snapshot)
        {
            firstSoundEvent = 0;
            lastSoundEvent = 0;
            // These go through AddEvent, so each is queued only if the channel's last queued value
            // for that target is not already 0.
            AddEvent(0, SoundEvent.Target.VOLUME, 0f);
            AddEvent(0, SoundEvent.Target.FREQUENCY, 0f);

            if (snapshot.ReadBoolean())
                AddEvent(snapshot);
            if (snapshot.ReadBoolean())
                AddEvent(snapshot);
            if (snapshot.ReadBoolean())
                AddEvent(snapshot);
            int eCnt = snapshot.ReadInt();
            for (int i = 0; i < eCnt; i++)
                AddEvent(snapshot);
            return true;
        }
    }

    public class SoundEvent
    {
        /// <summary>
        /// The enum's integer values are what snapshots store to identify an event's target.
        /// </summary>
        public enum Target
        {
            VOLUME,
            FREQUENCY,
            PATTERN,
            RESET
        }

        public double timeMS;
        public Target target;
        public object value;

        public SoundEvent()
        {
        }

        /// <summary>
        /// Writes the time as a float, then the target as an int, then the value in a form that
        /// depends on the target; RESET has no value.
        /// </summary>
        public bool GetSnapshot(Snapshot snapshot)
        {
            snapshot.Write((float)timeMS);
            switch (target)
            {
                case Target.VOLUME:
                    snapshot.Write((int)Target.VOLUME);
                    snapshot.Write((float)value);
                    break;
                case Target.FREQUENCY:
                    snapshot.Write((int)Target.FREQUENCY);
                    snapshot.Write((float)value);
                    break;
                case Target.PATTERN:
                    snapshot.Write((int)Target.PATTERN);
                    // The pattern length comes first because Write(bool[]) stores no length of its
                    // own.
                    snapshot.Write(((bool[])value).Length);
                    snapshot.Write((bool[])value);
                    break;
                case Target.RESET:
                    snapshot.Write((int)Target.RESET);
                    break;
            }
            return true;
        }
    }
}

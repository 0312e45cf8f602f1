// Stand-in for Android.Media (Mono.Android): the AudioManager keeps each stream's volume; audio
// attributes are plain data. Nothing here plays sound.
using System;
using System.Collections.Generic;
using Android.Host;

namespace Android.Media
{
    public enum Stream
    {
        VoiceCall = 0,
        System = 1,
        Ring = 2,
        Music = 3,
        Alarm = 4,
        Notification = 5,
    }

    [Flags]
    public enum VolumeNotificationFlags
    {
        ShowUi = 1,
        PlaySound = 4,
    }

    public enum AudioUsageKind
    {
        Media = 1,
        Alarm = 4,
        Notification = 5,
    }

    public class AudioManager : Java.Lang.Object
    {
        // Stream: (current, maximum), as a phone starts.
        readonly Dictionary<Stream, (int Volume, int Max)> volumes = new Dictionary<Stream, (int, int)>
        {
            [Stream.VoiceCall] = (4, 5),
            [Stream.System] = (5, 7),
            [Stream.Ring] = (5, 7),
            [Stream.Music] = (8, 15),
            [Stream.Alarm] = (6, 7),
            [Stream.Notification] = (5, 7),
        };

        internal AudioManager()
        {
        }

        public int GetStreamVolume(Stream streamType)
        {
            lock (volumes)
                return volumes[streamType].Volume;
        }

        public int GetStreamMaxVolume(Stream streamType)
        {
            lock (volumes)
                return volumes[streamType].Max;
        }

        /// <summary>
        /// The flags are ignored, where Android shows its volume panel for ShowUi and plays a sound
        /// for PlaySound; the level is clamped to 0..max and printed instead.
        /// </summary>
        public void SetStreamVolume(Stream streamType, int index, VolumeNotificationFlags flags)
        {
            int volume;
            lock (volumes)
            {
                var max = volumes[streamType].Max;
                volume = Math.Clamp(index, 0, max);
                volumes[streamType] = (volume, max);
            }
            Phone.Print($"Volume: {streamType} {volume}");
        }
    }

    public class AudioAttributes : Java.Lang.Object
    {
        AudioAttributes(AudioUsageKind usage) => Usage = usage;

        public AudioUsageKind Usage { get; }

        public class Builder : Java.Lang.Object
        {
            AudioUsageKind usage;

            public Builder SetUsage(AudioUsageKind usage)
            {
                this.usage = usage;
                return this;
            }

            public AudioAttributes Build() => new AudioAttributes(usage);
        }
    }
}

// Stand-in for Unity's audio: AudioClip with its length and format, AudioSource playing for the clip's length of time, AudioMixer groups.
using System;
using System.Linq;

namespace UnityEngine {
    public sealed class AudioClip : Object {
        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        /// <summary>Seconds.</summary>
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        }

        /// <summary>Takes interleaved samples from the sample offset (nothing reads them back, so they are not kept); false when they do not fit.</summary>
        public bool SetData(float[] data, int offsetSamples) =>
            data != null && offsetSamples >= 0 && offsetSamples * channels + data.Length <= samples * channels;
    }

    /// <summary>Plays a clip: isPlaying stays true for the clip's length of time, or until Stop; a looping clip plays on.</summary>
    public sealed class AudioSource : Behaviour {
        float _started = float.NegativeInfinity;
        bool _playing;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool bypassReverbZones { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public bool isPlaying => _playing && isActiveAndEnabled && clip &&
            (loop || Time.unscaledTime - _started < clip.length);

        public void Play() {
            _playing = clip;
            _started = Time.unscaledTime;
        }

        public void Stop() => _playing = false;
    }
}

namespace UnityEngine.Audio {
    public sealed class AudioMixerGroup : Object {
        internal AudioMixerGroup(string name) { this.name = name; }
    }

    public sealed class AudioMixer : Object {
        readonly AudioMixerGroup[] _groups;

        /// <summary>A mixer asset with its groups by name (the world builds the game's mixers).</summary>
        public AudioMixer(string name, params string[] groups) {
            this.name = name;
            _groups = groups.Select(g => new AudioMixerGroup(g)).ToArray();
        }

        /// <summary>The groups whose name contains the sub-path; an empty one matches every group.</summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            _groups.Where(g => string.IsNullOrEmpty(subPath) || g.name.IndexOf(subPath, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;

public class ArenaAudio : MonoBehaviour
{
    [Serializable]
    public class Cue                    // event -> sound
    {
        public string evt;
        public AudioClip[] clips;       // one chosen at random per event
        [Range(0f, 2f)] public float volume = 1f;
        public float pitchMin = 1f, pitchMax = 1f;
    }

    public ArenaBoss boss;
    public ArenaPlayer player;
    public Cue[] cues;
    [Range(0f, 1f)] public float ambienceVolume = 0.35f;
    public AudioClip ambience;          // a looping ambient bed
    [Range(0f, 1f)] public float musicVolume = 0.55f;
    public AudioClip music;             // a looping music track
    public bool musicOnRoar;            // also start the music on "roar" (it always starts on "intro")
    public float phase2MusicGain = 1.3f;    // music gain once phase 2 has begun
    public float musicMuffled;              // a low-pass cutoff on the music until phase 2 opens it (e.g. 650); 0 = off
    public bool offline;
    public const int Rate = 48000;

    float[] mix;                        // stereo interleaved
    float[] musicBuf;                   // the offline music, mixed in by Take()
    int pushed;                         // frames already taken by Take()
    float phase2At = -1f;               // GameFeel.Now when phase 2 began
    // the offline music low-pass state, one per channel
    float[] lp = new float[2];
    float musicStart = -1f, musicStop = -1f;    // offline music start / stop times
    AudioLowPassFilter musicFilter;     // the warm-then-open envelope (live)
    float liveOpen;                     // that envelope's progress, 0..1 (live)

    AudioSource bed;
    AudioSource track;
    AudioSource[] voices;
    int nextVoice;
    /// <summary>
    /// The fixed seed makes clip and pitch choices repeat identically from run to run, so offline
    /// renders are reproducible.
    /// </summary>
    System.Random rng = new System.Random(7);

    void Start()
    {
        Hook();
        if (!offline) StartLive();
    }

    public void Hook()
    {
        if (boss)
        {
            // Removing the handler before adding it keeps one subscription when Hook runs from
            // both Start and BeginOffline.
            boss.OnEvent -= OnEvt;
            boss.OnEvent += OnEvt;
        }
        if (player)
        {
            player.OnEvent -= OnEvt;
            player.OnEvent += OnEvt;
        }
    }

    // live: a pool of voices, the looping bed and the music source
    void StartLive()
    {
        voices = new AudioSource[24];
        for (int i = 0; i < voices.Length; i++)             // 24 voices, reused round-robin
        {
            voices[i] = gameObject.AddComponent<AudioSource>();
            voices[i].playOnAwake = false;
        }
        if (ambience)
        {
            bed = gameObject.AddComponent<AudioSource>();
            bed.clip = ambience;
            bed.loop = true;
            bed.volume = ambienceVolume;
            bed.Play();
        }
        if (music)
        {
            var go = new GameObject("Music");
            go.transform.SetParent(transform, false);       // child, so its low-pass filters only the music
            track = go.AddComponent<AudioSource>();
            track.clip = music;
            track.loop = true;
            track.volume = musicVolume;
            if (musicMuffled > 0f)
            {
                musicFilter = go.AddComponent<AudioLowPassFilter>();
                musicFilter.cutoffFrequency = musicMuffled;
            }
        }
    }

    // offline: decoded once to 48k stereo, cached
    readonly Dictionary<AudioClip, float[]> cache = new Dictionary<AudioClip, float[]>();

    float[] Stereo48k(AudioClip clip)
    {
        // Each clip is decoded and resampled once, and the same array is returned afterwards, so
        // callers must only read it.
        if (cache.TryGetValue(clip, out var cached)) return cached;
        var data = new float[clip.samples * clip.channels];
        clip.GetData(data, 0);
        // For example, a 44100 Hz clip of 44100 samples gives ceil(44100 * 48000 / 44100) = 48000
        // output frames.
        int n = Mathf.CeilToInt(clip.samples * ((float)Rate / clip.frequency));
        var dst = new float[n * 2];
        for (int i = 0; i < n; i++)
        {
            float src = i * ((float)clip.frequency / Rate);
            // b is clamped so the last frame interpolates against itself instead of reading past
            // the clip.
            int a = Mathf.Min((int)src, clip.samples - 1), b = Mathf.Min(a + 1, clip.samples - 1);
            float f = src - a;
            for (int c = 0; c < 2; c++)
                dst[i * 2 + c] = Mathf.Lerp(data[a * clip.channels + (clip.channels == 1 ? 0 : c)],
                                            data[b * clip.channels + (clip.channels == 1 ? 0 : c)], f);
        }
        cache[clip] = dst;
        return dst;
    }

    void AddClip(AudioClip clip, float at, float vol, float pitch)
    {
        var buf = Stereo48k(clip);
        int f0 = Mathf.RoundToInt(at * Rate);
        // Pitch steps through the source by nearest frame, so pitch 2 plays for half as many
        // frames. Pitch must be above zero.
        int n = (int)(buf.Length / 2 / pitch);
        for (int i = 0; i < n; i++)
        {
            int j = (f0 + i) * 2;
            // A clip that runs past the end of the buffer is cut off there.
            if (j + 1 >= mix.Length) break;
            int s = (int)(i * pitch);
            if (s * 2 + 1 >= buf.Length) break;
            mix[j] += buf[s * 2 + 0] * vol;
            mix[j + 1] += buf[s * 2 + 1] * vol;
        }
    }

    void AddLoop(AudioClip clip, float from, float to, float vol, bool fadeIn = false, float[] dst = null)
    {
        dst = dst ?? mix;
        var buf = Stereo48k(clip);
        int len = buf.Length / 2;
        int f0 = Mathf.RoundToInt(from * Rate), f1 = Mathf.RoundToInt(to * Rate);
        // 24000 frames at 48 kHz is 0.5 s.
        const int fade = 24000;                         // music: 0.5 s fade-in
        for (int i = f0; i < f1; i++)
        {
            int j = i * 2; if (j + 1 >= dst.Length) break;
            // The source index restarts from zero every len frames, relative to the loop's own
            // start.
            int s = ((i - f0) % len);                   // wrap - looping
            float k = vol * (fadeIn ? Mathf.Clamp01((i - f0) / (float)fade) : 1f);
            dst[j + 0] += buf[s * 2 + 0] * k;
            dst[j + 1] += buf[s * 2 + 1] * k;
        }
    }

    // offline rendering: fresh buffers, the bed laid in up front
    public void BeginOffline(float maxSeconds)
    {
        offline = true;
        pushed = 0;
        musicStart = musicStop = -1f;
        phase2At = -1f;
        lp[0] = lp[1] = 0f;
        // The extra 96000 floats are 48000 stereo frames, about one second past maxSeconds.
        mix = new float[Mathf.CeilToInt(maxSeconds * Rate) * 2 + 96000];    // headroom past the cap
        // musicBuf matches mix in length so Take can read both with the same index.
        musicBuf = new float[mix.Length];
        if (ambience) AddLoop(ambience, 0f, maxSeconds, ambienceVolume);
        Hook();
    }

    void OnEvt(string evt)
    {
        foreach (var c in cues)
        {
            if (c.evt != evt || c.clips == null || c.clips.Length == 0) continue;
            var clip = c.clips[rng.Next(c.clips.Length)];
            float pitch = Mathf.Lerp(c.pitchMin, c.pitchMax, (float)rng.NextDouble());
            if (offline) AddClip(clip, GameFeel.Now, c.volume, pitch);
            else if (voices != null)
            {
                var v = voices[nextVoice];
                nextVoice = (nextVoice + 1) % voices.Length;
                v.Stop();
                v.clip = clip;
                v.pitch = pitch;
                // AudioSource volume tops out at 1, so cue volumes above 1 only take full effect
                // offline.
                v.volume = Mathf.Min(1f, c.volume);
                v.Play();
            }
        }
        // music starts on intro (or on roar)
        if (evt == "intro" || (musicOnRoar && evt == "roar")) StartMusic();
        // Only the first "phase2" event sets the time, so a repeat does not restart the opening.
        if (evt == "phase2" && phase2At < 0f) phase2At = GameFeel.Now;
        if (evt == "dead") StopMusic();
    }

    void Update()
    {
        if (offline || !track) return;
        // Unscaled time keeps the 1.5 s opening running while timeScale is slowed. The same 1.5 s
        // ramp is used offline in Take.
        if (phase2At >= 0f) liveOpen = Mathf.MoveTowards(liveOpen, 1f, Time.unscaledDeltaTime / 1.5f);
        track.volume = musicVolume * Mathf.Lerp(1f, phase2MusicGain, liveOpen);
        if (musicFilter)
            musicFilter.cutoffFrequency = Mathf.Lerp(musicMuffled, 22000f, liveOpen * liveOpen);
    }

    void StartMusic()
    {
        // Offline, musicStart blocks a second lay-in of the music. Live, isPlaying blocks a
        // restart.
        if (!music || musicStart >= 0f || (track && track.isPlaying)) return;
        if (offline)
        {
            musicStart = GameFeel.Now;
            AddLoop(music, musicStart, mix.Length / 2f / Rate, musicVolume, true, musicBuf);
        }
        else if (track)
        {
            track.Play();
        }
    }

    // death: offline, the rendered music fades out from now on; live, the music stops
    void StopMusic()
    {
        if (!music) return;
        if (offline)
        {
            if (musicStart < 0f) return;
            musicStop = GameFeel.Now;
            int f0 = Mathf.RoundToInt(musicStop * Rate);
            // 1920 frames at 48 kHz is 40 ms.
            const int win = 1920;       // 40 ms fade
            for (int i = f0; i * 2 + 1 < musicBuf.Length; i++)
            {
                // Past the window g is 0, so everything after the fade is silenced.
                float g = Mathf.Clamp01(1f - (i - f0) / (float)win);    // linear
                musicBuf[i * 2 + 0] *= g;
                musicBuf[i * 2 + 1] *= g;
            }
        }
        else if (track)
            track.Stop();
    }

    // offline: the mix up to `until`, the music low-passed until phase 2 opens it, soft-clipped
    public float[] Take(float until)
    {
        int f1 = Mathf.Min(Mathf.RoundToInt(until * Rate), mix.Length / 2);
        // An `until` at or before what was already taken yields an empty array.
        int count = Mathf.Max(0, f1 - pushed);
        var o = new float[count * 2];
        // This is a one-pole low-pass. At a 650 Hz cutoff, 2π·650/48000 ≈ 0.085, so a ≈ 0.082.
        float a = musicMuffled > 0f ? 1f - Mathf.Exp(-2f * Mathf.PI * musicMuffled / Rate) : 1f;   // the low-pass coefficient
        for (int i = 0; i < count; i++)
        {
            float now = (pushed + i) / (float)Rate;
            float open = musicMuffled <= 0f ? 1f : phase2At < 0f || now < phase2At
                ? 0f : Mathf.Clamp01((now - phase2At) / 1.5f);
            for (int ch = 0; ch < 2; ch++)
            {
                int k = i * 2 + ch;
                float m = musicBuf[pushed * 2 + k];
                // lp carries over between calls, so successive Take calls must cover consecutive
                // spans.
                lp[ch] += a * (m - lp[ch]);
                float music = Mathf.Lerp(lp[ch], m * phase2MusicGain, open * open);
                float s = mix[pushed * 2 + k] + music;
                // Soft clip: s = 1 gives 0.625, and the output magnitude stays below 1/0.6 ≈ 1.67.
                o[k] = s / (1f + Mathf.Abs(s) * 0.6f);
            }
        }
        pushed += count;
        return o;
    }
}

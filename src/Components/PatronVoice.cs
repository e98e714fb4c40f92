/*
 * Plays recorded voice lines by id. TryPlay looks up <id>.wav in a folder beside the plugin,
 * parses it once with ReadWav into 16-bit samples and caches the result, and remembers ids that
 * failed so they are never tried again. Playback goes through one lazily created component that
 * survives scene loads. It scales the samples by the game's master and sfx volume, copies them
 * into unmanaged memory and hands them to the winmm waveOut functions. Only one line sounds at a
 * time: each Play first stops the last one, and a coroutine polls the header's done flag to
 * release the device and memory.
 */
using HexcasterMod.Survivors.Hexcaster;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

namespace HexcasterMod.Survivors.Hexcaster.Components
{
    //voicelines never ship with the mod, so the player records their own lines as .wav files in a
    //Voicelines folder beside the DLL, named <line id>.wav. missing files just mean silence, never an error
    public class PatronVoice : MonoBehaviour
    {
        /// <summary>
        /// the single playback component, made on first use by Instance(); the checks on it treat
        /// a destroyed one as absent
        /// </summary>
        static PatronVoice instance;

        //lines already read, and ids that have no playable file
        static readonly Dictionary<string, Pcm> cache = new Dictionary<string, Pcm>();
        /// <summary>
        /// an id enters missing when its file is absent, unreadable or throws while playing;
        /// nothing here removes it again, so a new recording under that name is only picked up
        /// after a restart
        /// </summary>
        static readonly HashSet<string> missing = new HashSet<string>();

        /// <summary>
        /// resolved once and kept; an empty string means the plugin's location couldn't be read,
        /// and FileFor then finds nothing
        /// </summary>
        static string folder;
        public static string Folder
        {
            get
            {
                // if the plugin instance or its path can't be read, the catch stores an empty
                // string, which also counts as resolved, so the lookup isn't retried
                if (folder == null)
                {
                    try { folder = Path.Combine(Path.GetDirectoryName(HexcasterPlugin.instance.Info.Location), "Voicelines"); }
                    catch { folder = ""; }
                }
                return folder;
            }
        }

        //the file a line id plays: Voicelines/<id>.wav
        public static string FileFor(string id)
        {
            // the folder is checked on every call, so one made after launch still works for ids
            // not yet marked missing
            if (string.IsNullOrEmpty(Folder) || !Directory.Exists(Folder)) return null;
            string path = Path.Combine(Folder, id + ".wav");
            return File.Exists(path) ? path : null;
        }

        //play a recorded line by id; true when one was found and started
        public static bool TryPlay(string id)
        {
            // a known-bad id costs only a set lookup, with no disk access
            if (missing.Contains(id)) return false;
            try
            {
                Pcm pcm;
                if (!cache.TryGetValue(id, out pcm))
                {
                    string path = FileFor(id);
                    if (path == null)
                    {
                        missing.Add(id);
                        return false;
                    }
                    // the whole file is read into memory; ReadWav returns null for anything that
                    // isn't a WAV in a supported format
                    pcm = ReadWav(File.ReadAllBytes(path));
                    if (pcm == null)
                    {
                        Log.Warning("Patron voice: " + path + " isn't a WAV this can play (PCM or float)");
                        missing.Add(id);
                        return false;
                    }
                    cache[id] = pcm;
                }
                // Play stops whatever line is still sounding before starting this one
                Instance().Play(pcm);
                return true;
            }
            catch (Exception ex)
            {
                // errors from file access, parsing and the native calls all end here
                Log.Warning("Patron voice: couldn't play " + id + ": " + ex.Message);
                // shush until a restart - a missing line never brings back the error spam
                missing.Add(id);
                return false;
            }
        }

        //is a line playing
        public static bool IsPlaying { get { return instance && instance.header != IntPtr.Zero && !instance.Done(); } }

        /// <summary>
        /// returns the live component or builds a fresh GameObject for it; DontDestroyOnLoad keeps
        /// the player, and any line it is playing, through stage changes
        /// </summary>
        static PatronVoice Instance()
        {
            if (instance) return instance;
            GameObject go = new GameObject("HexcasterPatronVoice");
            DontDestroyOnLoad(go);
            return instance = go.AddComponent<PatronVoice>();
        }

        //one .wav: what nearly every program saves is PCM 16-bit; the odd 24/32-bit or float file is converted
        class Pcm
        {
            /// <summary>
            /// samples are interleaved as they come from the data chunk, so samples.Length is
            /// frames times channels
            /// </summary>
            public short channels;
            /// <summary>
            /// samples per second per channel, copied straight from the fmt chunk
            /// </summary>
            public int rate;
            public short[] samples;     //always 16-bit, converted when the file is read
        }

        //parse a .wav's RIFF chunks into 16-bit PCM (null when it's something this doesn't read)
        static Pcm ReadWav(byte[] b)
        {
            if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[8] != 'W') return null;   // not a WAV
            short format = 0, channels = 0, bits = 0;
            int rate = 0;
            // chunks start after the 12-byte RIFF header: the RIFF tag, the file size and the WAVE
            // tag
            int at = 12;
            // walks chunk by chunk, each a 4-byte ASCII id and a 4-byte size; chunks other than
            // fmt and data are skipped by their size
            while (at + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, at, 4);
                int size = BitConverter.ToInt32(b, at + 4);
                int data = at + 8;
                if (id == "fmt ")
                {
                    // fmt layout: format tag at 0, channels at 2, sample rate at 4, bits per
                    // sample at 14; the byte rate and block align in between aren't needed
                    format = BitConverter.ToInt16(b, data);
                    channels = BitConverter.ToInt16(b, data + 2);
                    rate = BitConverter.ToInt32(b, data + 4);
                    bits = BitConverter.ToInt16(b, data + 14);
                    // in a 40-byte extensible fmt the subformat GUID begins at offset 24, and its
                    // first two bytes carry the plain tag, 1 for PCM or 3 for float
                    if (format == unchecked((short)0xFFFE) && size >= 40) format = BitConverter.ToInt16(b, data + 24); // extensible: the real format is in the GUID
                }
                else if (id == "data" && channels > 0)
                {
                    // reached only once fmt has set channels, so a data chunk that comes first is
                    // stepped over like any other; a size claiming more bytes than the file holds
                    // is cut to what is there
                    size = Math.Min(size, b.Length - data);
                    int bytesPerSample = bits / 8;
                    if (bytesPerSample <= 0) return null;
                    // trailing bytes that don't fill a whole sample are dropped: 1001 bytes of
                    // 16-bit audio give 500 samples
                    short[] samples = new short[size / bytesPerSample];
                    for (int i = 0; i < samples.Length; i++)
                    {
                        // o is the byte offset of sample i; each branch reduces its format to 16
                        // bits, e.g. float 0.5 becomes (short)16383.5 = 16383, and 8-bit 200
                        // becomes (200 - 128) << 8 = 18432
                        int o = data + i * bytesPerSample;
                        if (format == 3 && bits == 32) samples[i] = (short)(Mathf.Clamp(BitConverter.ToSingle(b, o), -1f, 1f) * 32767);   // 32-bit float
                        else if (format != 1) return null;                                                                                  // not PCM either
                        else if (bits == 16) samples[i] = BitConverter.ToInt16(b, o);
                        else if (bits == 8) samples[i] = (short)((b[o] - 128) << 8);                                                        // 8-bit is unsigned
                        else if (bits == 24) samples[i] = (short)(b[o + 1] | (b[o + 2] << 8));                                              // drop the low bytes
                        else if (bits == 32) samples[i] = (short)(BitConverter.ToInt32(b, o) >> 16);
                        else return null;
                    }
                    // the first data chunk after fmt ends the parse; anything after it is ignored
                    return new Pcm { channels = channels, rate = rate, samples = samples };
                }
                // a 25-byte chunk starting at 12 moves on to 12 + 8 + 25 + 1 = 46
                at = data + size + (size & 1);  // chunks are word-aligned
            }
            // no data chunk after a usable fmt means nothing to play
            return null;
        }

        /// <summary>
        /// mirrors the native WAVEFORMATEX field for field; sequential layout keeps that order when
        /// it is passed by ref to waveOutOpen
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct WaveFormatEx
        {
            public short wFormatTag;        // 1 = PCM
            public short nChannels;
            public int nSamplesPerSec;
            public int nAvgBytesPerSec;     // nSamplesPerSec * nBlockAlign
            public short nBlockAlign;       // nChannels * 2
            public short wBitsPerSample;    // 16
            public short cbSize;            // 0
        }

        /// <summary>
        /// mirrors the native WAVEHDR; it is kept in unmanaged memory so the device can set dwFlags
        /// while the line plays, and Done reads it back from there
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct WaveHdr
        {
            public IntPtr lpData;           // the sound, in unmanaged memory
            public int dwBufferLength;      // how many bytes
            public int dwBytesRecorded;     // unused on the way out
            public IntPtr dwUser;
            public int dwFlags;             // WHDR_DONE (1) once Windows has played it
            public int dwLoops;             // 0 - play once
            public IntPtr lpNext;
            public IntPtr reserved;
        }

        /// <summary>
        /// these calls return 0 on success
        /// </summary>
        [DllImport("winmm.dll")] static extern int waveOutOpen(out IntPtr hWaveOut, int uDeviceID, ref WaveFormatEx lpFormat, IntPtr dwCallback, IntPtr dwInstance, int dwFlags);     // CALLBACK_NULL (0) - no callback, the header's flags are polled
        [DllImport("winmm.dll")] static extern int waveOutPrepareHeader(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);
        [DllImport("winmm.dll")] static extern int waveOutUnprepareHeader(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);
        [DllImport("winmm.dll")] static extern int waveOutWrite(IntPtr hWaveOut, IntPtr lpWaveOutHdr, int uSize);
        [DllImport("winmm.dll")] static extern int waveOutReset(IntPtr hWaveOut);
        [DllImport("winmm.dll")] static extern int waveOutClose(IntPtr hWaveOut);

        const int WHDR_DONE = 1;

        /// <summary>
        /// all three are zero while nothing is playing; Play fills them and Stop frees and clears
        /// them together
        /// </summary>
        IntPtr device;
        IntPtr header;
        IntPtr buffer;

        void Play(Pcm pcm)
        {
            // ends and frees the previous line first, so at most one device and buffer pair is
            // held at a time
            Stop();
            // volume is read at play time, so a change affects the next line, not one already
            // sounding
            float volume = GameVolume();
            // each sample is scaled and written as little-endian 16-bit, low byte first: at half
            // volume 1000 becomes 500, written as 0xF4 then 0x01
            byte[] bytes = new byte[pcm.samples.Length * 2];
            for (int i = 0; i < pcm.samples.Length; i++)
            {
                short v = (short)(pcm.samples[i] * volume);
                bytes[i * 2] = (byte)v;
                bytes[i * 2 + 1] = (byte)(v >> 8);
            }

            // the device always gets 16-bit PCM in the file's channel count and rate, whatever the
            // file stored; stereo at 44100 Hz gives a block align of 4 and 176400 bytes per second
            WaveFormatEx format = new WaveFormatEx
            {
                wFormatTag = 1,
                nChannels = pcm.channels,
                nSamplesPerSec = pcm.rate,
                wBitsPerSample = 16,
                nBlockAlign = (short)(pcm.channels * 2),
                nAvgBytesPerSec = pcm.rate * pcm.channels * 2,
            };
            int result = waveOutOpen(out device, -1, ref format, IntPtr.Zero, IntPtr.Zero, 0);   // -1 = whatever device is the default right now
            // device is cleared so Stop and IsPlaying see nothing open; no unmanaged memory has
            // been allocated yet at this point
            if (result != 0)
            {
                Log.Warning("Patron voice: no audio output (waveOutOpen " + result + ")");
                device = IntPtr.Zero;
                return;
            }

            buffer = Marshal.AllocHGlobal(bytes.Length);        // Windows plays this straight out of its memory - it has to stay put until it says it's done
            Marshal.Copy(bytes, 0, buffer, bytes.Length);

            // the header is prepared before waveOutWrite and unprepared in Stop before it is freed
            int hdrSize = Marshal.SizeOf(typeof(WaveHdr));
            header = Marshal.AllocHGlobal(hdrSize);
            Marshal.StructureToPtr(new WaveHdr { lpData = buffer, dwBufferLength = bytes.Length }, header, false);
            waveOutPrepareHeader(device, header, hdrSize);
            waveOutWrite(device, header, hdrSize);

            // the coroutine holds this header's pointer, so once a later Play swaps header, the
            // old coroutine ends without stopping the new line
            StartCoroutine(CleanUpWhenDone(header));
        }

        bool Done()
        {
            // no header means nothing is queued, which counts as done
            if (header == IntPtr.Zero) return true;
            // copies the struct out of unmanaged memory on each call to see the device's latest
            // flags
            return (Marshal.PtrToStructure<WaveHdr>(header).dwFlags & WHDR_DONE) != 0;
        }

        /// <summary>
        /// polled once per frame; if a newer line has replaced header meanwhile, it exits without
        /// touching anything
        /// </summary>
        System.Collections.IEnumerator CleanUpWhenDone(IntPtr playing)
        {
            while (header == playing && !Done()) yield return null;
            if (header == playing) Stop();
        }

        void Stop()
        {
            // with no device open there is nothing to release; a failed waveOutOpen leaves device
            // at zero
            if (device == IntPtr.Zero) return;
            int hdrSize = Marshal.SizeOf(typeof(WaveHdr));
            // reset halts playback and hands the header back as done, so the unprepare and frees
            // below come after it
            waveOutReset(device);
            if (header != IntPtr.Zero) waveOutUnprepareHeader(device, header, hdrSize);
            waveOutClose(device);
            if (header != IntPtr.Zero) Marshal.FreeHGlobal(header);
            if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            device = header = buffer = IntPtr.Zero;
        }

        /// <summary>
        /// whether the component is destroyed or the game quits, the device and unmanaged memory
        /// are released
        /// </summary>
        void OnDestroy() { Stop(); }

        void OnApplicationQuit() { Stop(); }

        //the game's own volume, master times sound effects (0-100 in the console) - so the whispers sit
        //lower when the game is quieter
        static float GameVolume()
        {
            // master 50 and sfx 80 give 0.5 * 0.8 = 0.4; each is clamped to 0-100 first
            float master = ConVar("volume_master");
            float sfx = ConVar("volume_sfx");
            return Mathf.Clamp01(master / 100f) * Mathf.Clamp01(sfx / 100f);
        }

        //a console convar as a number (100 when there's no console yet, like in the menu)
        static float ConVar(string name)
        {
            // any failure while reading the console falls back to full volume
            try
            {
                var cvar = RoR2.Console.instance ? RoR2.Console.instance.FindConVar(name) : null;
                float v;
                // parsed with the invariant culture so a decimal point reads the same under any
                // locale
                if (cvar != null && float.TryParse(cvar.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) return v;
            }
            catch { }
            return 100f;
        }
    }
}

/*
 * Writes WAV files from a small in-memory builder into the mod's voice folder and checks what
 * audio the Patron voice playback hands to the output device. The end-to-end test runs a separate
 * host with an environment variable set, so each played sound is saved as a waveout-N.wav file
 * under the game root. The format theory calls PatronVoice.TryPlay in-process and reads the same
 * kind of files from the working directory. Played decodes those files back to 16-bit samples for
 * exact comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HexcasterMod.Survivors.Hexcaster.Components;
using Xunit;

namespace HexcasterMod.Tests
{
    [Collection("game")]
    public class VoiceTests
    {
        // a .wav file: the fmt chunk (16 bytes, or 40 for the extensible form) and the data chunk
        private static byte[] Wav(short format, short bits, byte[] data, short channels = 1, int rate = 8000)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            // 0xFFFE is the WAVE_FORMAT_EXTENSIBLE tag, whose fmt chunk is 40 bytes rather than
            // 16.
            bool extensible = format == unchecked((short)0xFFFE);
            w.Write("RIFF".ToCharArray()); w.Write(0); w.Write("WAVEfmt ".ToCharArray());
            w.Write(extensible ? 40 : 16);
            // Byte rate and block align follow from the arguments; mono 16-bit at 8000 Hz gives
            // 16000 bytes per second and 2-byte blocks.
            w.Write(format); w.Write(channels); w.Write(rate); w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
            // The extension is 22 bytes: valid bits, a zero channel mask and a 16-byte subformat
            // starting with 1.
            if (extensible) { w.Write((short)22); w.Write(bits); w.Write(0); w.Write((short)1); w.Write(new byte[14]); }
            w.Write("data".ToCharArray()); w.Write(data.Length); w.Write(data);
            return stream.ToArray();
        }

        private static byte[] Bytes(params short[] samples) => samples.SelectMany(BitConverter.GetBytes).ToArray();

        // the 16-bit samples the stand-in device was handed, from its .wav
        private static short[] Played(string file)
        {
            byte[] b = File.ReadAllBytes(file);
            // Samples start right after a 44-byte header, so the files read here must carry no
            // extra chunks; an odd trailing byte is dropped by the integer division.
            return Enumerable.Range(0, (b.Length - 44) / 2).Select(i => BitConverter.ToInt16(b, 44 + i * 2)).ToArray();
        }

        [Fact]
        public void VoiceModePlaysTheRecordedLineThroughWinmm()
        {
            string root = GameFolder.Make();
            string lines = Path.Combine(root, "BepInEx", "plugins", "HexcasterMod", "Voicelines");
            Directory.CreateDirectory(lines);
            byte[] wav = Wav(1, 16, Bytes(1000, -1000, 32767, 0));
            for (int i = 1; i <= 4; i++)
            {
                File.WriteAllBytes(Path.Combine(lines, $"teleporter_0{i}.wav"), wav);
                // Text longer than a header makes the moon lines exist yet fail to parse.
                File.WriteAllText(Path.Combine(lines, $"moon_0{i}.wav"), "not a sound at all, just some text here to pass 44 bytes");
            }

            string output;
            Environment.SetEnvironmentVariable("WINMM_STANDIN_DIR", root);
            // The script fires the teleporter, moon and low-health moments; the moon's file is
            // unreadable and the low-health one has no file at all.
            try { output = GameFolder.RunHost(root, "pick PatronVoice HexcasterPatronVoiceVoice\nrun\nteleporter\nwait 1\nstage moon2\nwait 21\nspawn LemurianBody 0 0 9\nattack 1 90\nwait 1\n"); }
            finally { Environment.SetEnvironmentVariable("WINMM_STANDIN_DIR", null); }

            // Three whispers appear in the output, one per moment, whether or not a sound played.
            Assert.Equal(3, output.Split("The Patron whispers: ").Length - 1);
            // the teleporter's line played; the moon's unreadable one and the missing low-health one are silent
            Assert.Equal(new[] { Path.Combine(root, "waveout-1.wav") }, Directory.GetFiles(root, "waveout-*.wav"));
            Assert.Equal(new short[] { 1000, -1000, 32767, 0 }, Played(Path.Combine(root, "waveout-1.wav")));
            Assert.Contains("isn't a WAV this can play", output);
        }

        /// <summary>
        /// Expected 16-bit output per format. 8-bit is unsigned, so 128, 200 and 0 become
        /// (x-128)*256 = 0, 18432 and -32768. 24-bit keeps its top two bytes, so 0x123456 gives
        /// 0x1234. Float is scaled by 32767 and clamped: 0.5 gives 16383, -1 gives -32767 and 2
        /// clamps to 32767.
        /// </summary>
        public static IEnumerable<object[]> Formats() => new[]
        {
            new object[] { "pcm16", Wav(1, 16, Bytes(1000, -1000, 32767)), new short[] { 1000, -1000, 32767 } },
            new object[] { "pcm8", Wav(1, 8, new byte[] { 128, 200, 0 }), new short[] { 0, 18432, -32768 } },
            new object[] { "pcm24", Wav(1, 24, new byte[] { 0x56, 0x34, 0x12, 0xFF, 0xFF, 0xFF }), new short[] { 0x1234, -1 } },
            new object[] { "float", Wav(3, 32, new[] { 0.5f, -1f, 2f }.SelectMany(BitConverter.GetBytes).ToArray()), new short[] { 16383, -32767, 32767 } },
            new object[] { "extensible", Wav(unchecked((short)0xFFFE), 16, Bytes(7, -7)), new short[] { 7, -7 } },
            new object[] { "notawav", System.Text.Encoding.ASCII.GetBytes(new string('x', 64)), null },
        };

        // the WAV reader's formats, each played as 16-bit; what isn't a WAV plays nothing and warns
        [Theory]
        [MemberData(nameof(Formats))]
        public void WavFormatsPlayAs16Bit(string id, byte[] file, short[] samples)
        {
            Directory.CreateDirectory(PatronVoice.Folder);
            File.WriteAllBytes(Path.Combine(PatronVoice.Folder, id + ".wav"), file);
            // Earlier output files would be counted as this play's, so they are removed first.
            foreach (string old in Directory.GetFiles(".", "waveout-*.wav")) File.Delete(old);
            var warnings = new List<string>();
            Action<BepInEx.Logging.LogLevel, string> log = (level, line) => warnings.Add(line);
            // Every logged line is captured so the unreadable file's warning can be checked; the
            // handler is removed in finally so it stops collecting other tests' logs.
            BepInEx.Logging.ManualLogSource.Logged += log;
            // TryPlay must report success exactly when samples are expected.
            try { Assert.Equal(samples != null, PatronVoice.TryPlay(id)); }
            finally { BepInEx.Logging.ManualLogSource.Logged -= log; }
            string[] played = Directory.GetFiles(".", "waveout-*.wav");
            try
            {
                if (samples == null)
                {
                    Assert.Empty(played);
                    Assert.Contains(warnings, w => w.Contains("isn't a WAV"));
                }
                else Assert.Equal(samples, Played(Assert.Single(played)));
            }
            finally { foreach (string f in played) File.Delete(f); }
        }
    }
}

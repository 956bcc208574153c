/*
 * Plays mono sample arrays through the Windows waveOut API, separately from the game's audio. The
 * constructor opens a 16-bit stereo 44100 Hz device, prepares four 10 ms buffers and starts a
 * background thread that keeps them queued. Play adds a voice with left and right gains to a
 * shared list. The worker repeatedly calls Mix to sum every playing voice into the next free
 * buffer, then writes that buffer to the device. All access to the voice list goes through gate.
 * ReadWave turns a 16-bit PCM WAV stream into the mono float arrays that Play takes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace SvenMod;

internal sealed class SvenPcmOutput : IDisposable
{
    /// <summary>
    /// A playing sound: cursor is the next sample index, and left and right are gains. Once stopped
    /// is set the voice never plays again, and the next cleanup removes it from the list.
    /// </summary>
    internal sealed class Voice
    {
        internal float[] samples;
        internal int cursor;
        internal float left, right;
        internal volatile bool stopped;
        public bool IsPlaying => !stopped;
        public void Stop() => stopped = true;
    }

    /// <summary>
    /// Mirrors the waveOut format record that is passed to the device, so its layout and field
    /// order must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct WaveFormat
    {
        public ushort tag, channels;
        public uint rate, bytesPerSecond;
        public ushort blockAlign, bits, extra;
    }

    /// <summary>
    /// Mirrors the waveOut buffer header: data points at the sample buffer, and the device sets bit
    /// 0 of flags when the buffer has finished playing.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHeader
    {
        public nint data;
        public uint length, recorded;
        public nuint user;
        public uint flags, loops;
        public nint next;
        public nuint reserved;
    }

    [DllImport("winmm.dll")] private static extern uint waveOutOpen(out nint device, uint id, ref WaveFormat format, nint callback, nint instance, uint flags);
    [DllImport("winmm.dll")] private static extern uint waveOutPrepareHeader(nint device, nint header, uint size);
    [DllImport("winmm.dll")] private static extern uint waveOutWrite(nint device, nint header, uint size);
    [DllImport("winmm.dll")] private static extern uint waveOutReset(nint device);
    [DllImport("winmm.dll")] private static extern uint waveOutUnprepareHeader(nint device, nint header, uint size);
    [DllImport("winmm.dll")] private static extern uint waveOutClose(nint device);

    /// <summary>
    /// This size is passed on every header call so the API knows the size of the header struct it
    /// receives.
    /// </summary>
    private static readonly uint HeaderSize = (uint)Marshal.SizeOf<WaveHeader>();
    private readonly object gate = new();
    private readonly List<Voice> voices = new();
    private readonly Thread worker;
    private volatile bool running = true;
    private nint device;
    /// <summary>
    /// Four buffer slots: header i always describes buffers[i], and prepared records which headers
    /// were prepared with the device.
    /// </summary>
    private readonly nint[] headers = new nint[4];
    private readonly nint[] buffers = new nint[4];
    private readonly bool[] prepared = new bool[4];
    /// <summary>
    /// Set by the worker to the message of the exception that stopped it.
    /// </summary>
    internal volatile string Error;
    /// <summary>
    /// 441 frames at 44100 Hz is 10 ms; with 2 channels of 16 bits, each buffer is 1764 bytes.
    /// </summary>
    private const int Frames = 441;

    internal SvenPcmOutput()
    {
        try
        {
            // bytesPerSecond is 44100 frames times 4 bytes, and blockAlign is 2 channels times 2
            // bytes. uint.MaxValue selects the default mapped device, and flag 0 requests no
            // callback, so the worker polls instead.
            var format = new WaveFormat { tag = 1, channels = 2, rate = 44100, bytesPerSecond = 176400, blockAlign = 4, bits = 16 };
            Check(waveOutOpen(out device, uint.MaxValue, ref format, 0, 0, 0), "open");
            for (int index = 0; index < headers.Length; index++)
            {
                buffers[index] = Marshal.AllocHGlobal(Frames * 4);
                headers[index] = Marshal.AllocHGlobal((int)HeaderSize);
                Marshal.StructureToPtr(new WaveHeader { data = buffers[index], length = (uint)Frames * 4 }, headers[index], false);
                Check(waveOutPrepareHeader(device, headers[index], HeaderSize), "prepare");
                prepared[index] = true;
            }
            worker = new Thread(Pump) { IsBackground = true, Name = "Sven PCM output" };
            worker.Start();
        }
        catch
        {
            // Any failure releases whatever was already opened or allocated before the exception
            // is rethrown.
            Release();
            throw;
        }
    }

    internal Voice Play(float[] samples, float left, float right)
    {
        if (samples is null || samples.Length == 0)
            throw new ArgumentException("Empty sound");
        var voice = new Voice { samples = samples, left = left, right = right };
        lock (gate)
        {
            // After shutdown, the voice is returned already stopped and is never mixed.
            if (!running)
                voice.Stop();
            else
            {
                voices.RemoveAll(v => v.stopped);
                // At most 40 voices play at once. When the list is full, the oldest is stopped and
                // dropped, so a 41st sound cuts off the first.
                if (voices.Count >= 40)
                {
                    voices[0].Stop();
                    voices.RemoveAt(0);
                }
                voices.Add(voice);
            }
        }
        return voice;
    }

    internal void SetGain(Voice voice, float left, float right)
    {
        lock (gate)
        {
            voice.left = left;
            voice.right = right;
        }
    }

    internal void Mix(short[] output)
    {
        lock (gate)
        {
            // The output is interleaved left/right, so half its length is the frame count.
            for (int frame = 0; frame < output.Length / 2; frame++)
            {
                float l = 0, r = 0;
                foreach (Voice voice in voices)
                {
                    if (voice.stopped)
                        continue;
                    // Each voice supplies one mono sample per frame, scaled by its two gains, and
                    // stops itself after its last sample.
                    float sample = voice.samples[voice.cursor++];
                    l += sample * voice.left;
                    r += sample * voice.right;
                    if (voice.cursor == voice.samples.Length)
                        voice.Stop();
                }
                // Sums are clamped to -1..1 before scaling. Two voices at 0.8 with gain 1 give
                // 1.6, which is clamped to 1 and written as 32767.
                output[frame * 2] = (short)(Math.Max(-1, Math.Min(1, l)) * 32767);
                output[frame * 2 + 1] = (short)(Math.Max(-1, Math.Min(1, r)) * 32767);
            }
            voices.RemoveAll(v => v.stopped);
        }
    }

    private void Pump()
    {
        try
        {
            short[] tone = new short[Frames * 2];
            bool[] queued = new bool[headers.Length];
            int index = 0;
            while (running)
            {
                // The header is reread from unmanaged memory on each pass to see whether the
                // device has flagged it done.
                var header = Marshal.PtrToStructure<WaveHeader>(headers[index]);
                // A queued buffer that is still playing holds the loop on this slot, which waits 2
                // ms and checks again, so buffers are refilled strictly in rotation.
                if (queued[index] && (header.flags & 1) == 0)
                {
                    Thread.Sleep(2);
                    continue;
                }
                Mix(tone);
                Marshal.Copy(tone, 0, buffers[index], tone.Length);
                Check(waveOutWrite(device, headers[index], HeaderSize), "write");
                queued[index] = true;
                index = (index + 1) % headers.Length;
            }
        }
        catch (Exception exception) { Error = exception.Message; }
        finally
        {
            // On any exit, normal or failed, the flag clears so Play returns only stopped voices.
            // Every voice is then stopped and the device is released on the worker thread.
            running = false;
            lock (gate)
            {
                foreach (Voice voice in voices)
                    voice.Stop();
                voices.Clear();
            }
            Release();
        }
    }

    public void Dispose()
    {
        running = false;
        // Only signals the worker and waits up to one second; the release itself happens in the
        // worker's finally block.
        worker?.Join(1000);
    }

    private void Release()
    {
        // Reset returns all queued buffers first; if reset fails, Release stops here and frees
        // nothing.
        if (device != 0 && waveOutReset(device) != 0)
            return;
        // Headers that were never prepared are freed directly, while prepared ones are freed only
        // when unpreparing succeeds; freed slots are set to zero.
        for (int index = 0; index < headers.Length; index++)
            if (!prepared[index] || waveOutUnprepareHeader(device, headers[index], HeaderSize) == 0)
            {
                if (headers[index] != 0) Marshal.FreeHGlobal(headers[index]);
                if (buffers[index] != 0) Marshal.FreeHGlobal(buffers[index]);
                headers[index] = buffers[index] = 0;
            }
        if (device != 0)
            waveOutClose(device);
        device = 0;
    }

    internal static float[] ReadWave(System.IO.Stream stream)
    {
        using var reader = new System.IO.BinaryReader(stream);
        // The RIFF size field is read and ignored; chunks are then walked until fewer than 8 bytes
        // remain.
        if (new string(reader.ReadChars(4)) != "RIFF")
            throw new System.IO.InvalidDataException("Not RIFF");
        reader.ReadUInt32();
        if (new string(reader.ReadChars(4)) != "WAVE")
            throw new System.IO.InvalidDataException("Not WAVE");
        ushort channels = 0; byte[] pcm = null;
        while (stream.Position + 8 <= stream.Length)
        {
            string name = new(reader.ReadChars(4));
            uint length = reader.ReadUInt32();
            // Each chunk starts with a 4-byte name and a 4-byte length, and a length that reaches
            // past the end of the stream is rejected.
            long end = stream.Position + length;
            if (end > stream.Length)
                throw new System.IO.InvalidDataException("Truncated WAV chunk");
            if (name == "fmt ")
            {
                // Only format tag 1 (plain PCM), mono or stereo, 44100 Hz and 16 bits is accepted;
                // the byte rate and block align are read and skipped.
                if (length < 16 || reader.ReadUInt16() != 1)
                    throw new System.IO.InvalidDataException("Expected PCM WAV");
                channels = reader.ReadUInt16();
                uint rate = reader.ReadUInt32();
                reader.ReadUInt32();
                reader.ReadUInt16();
                int bits = reader.ReadUInt16();
                if ((channels != 1 && channels != 2) || rate != 44100 || bits != 16)
                    throw new System.IO.InvalidDataException("Expected mono/stereo PCM16 44100 Hz");
            }
            else if (name == "data")
                pcm = reader.ReadBytes(checked((int)length));
            // Chunks are padded to even length, so an 11-byte chunk advances 12 bytes past the
            // start of its data.
            stream.Position = end + (length & 1);
        }
        // The data must hold whole frames: a multiple of 4 bytes for stereo and of 2 bytes for
        // mono.
        if (channels == 0 || pcm == null || pcm.Length == 0 || pcm.Length % (2 * channels) != 0)
            throw new System.IO.InvalidDataException("Missing or incomplete WAV samples");
        float[] result = new float[pcm.Length / (2 * channels)];
        // Channels are averaged into one mono value in -1..1. Stereo samples 16384 and -16384 give
        // 16384/65536 plus -16384/65536, which is 0.
        for (int frame = 0; frame < result.Length; frame++)
            for (int channel = 0; channel < channels; channel++)
                result[frame] += BitConverter.ToInt16(pcm, (frame * channels + channel) * 2) / (32768f * channels);
        return result;
    }

    /// <summary>
    /// Any nonzero waveOut result becomes an exception that names the step and the result code.
    /// </summary>
    private static void Check(uint result, string operation)
    {
        if (result != 0)
            throw new InvalidOperationException($"Sven audio {operation} failed ({result})");
    }
}

// Stand-in for the Windows audio endpoint list (MMDevice API / winmm), which does not exist on
// Linux under Mono. The devices are files: with the environment variable DRASALIN_AUDIO_DEVICES
// naming a folder,
//   capture/<Friendly Name>.wav   is one active microphone; it plays that WAV file, looping;
//   playback/<Name>.wav           is one playback device; any file with that name counts (an
//                                 empty marker file is enough); what the device plays is
//                                 appended to that file as WAV.
// Devices are listed in ordinal order of their file names and re-read on every enumeration, so
// files can be added or removed while the program runs. No variable or no folder: no devices.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using NAudio.Wave;

namespace NAudio;

internal static class FileAudioEndpoints
{
    private static readonly object WriteLock = new();

    /// <summary>Full paths of the .wav files in the "capture" or "playback" subfolder.</summary>
    public static IReadOnlyList<string> List(string kind)
    {
        var root = Environment.GetEnvironmentVariable("DRASALIN_AUDIO_DEVICES");
        if (string.IsNullOrEmpty(root))
            return Array.Empty<string>();
        var folder = Path.Combine(root, kind);
        if (!Directory.Exists(folder))
            return Array.Empty<string>();
        return Directory.GetFiles(folder)
            .Where(path => path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
            .OrderBy(Path.GetFileName, StringComparer.Ordinal)
            .ToArray();
    }

    public static string Name(string path) => Path.GetFileNameWithoutExtension(path);

    /// <summary>
    /// Raises a device's stopped event on the synchronization context it was created on, as
    /// NAudio does, or on the calling thread when there was none.
    /// </summary>
    public static void RaiseStopped(SynchronizationContext? context, EventHandler<StoppedEventArgs>? handler, object sender, Exception? failure)
    {
        if (handler is null)
            return;
        if (context is null)
            handler(sender, new StoppedEventArgs(failure));
        else
            context.Post(_ => handler(sender, new StoppedEventArgs(failure)), null);
    }

    /// <summary>
    /// Appends played bytes to a device file kept as a plain WAV (RIFF, fmt, data: a 44-byte header
    /// for PCM, 46 for float) whose sizes are rewritten after every write, so the file is valid
    /// whenever it is read. A file that is empty, not in that layout or in another format is
    /// started afresh (checked once per Init).
    /// </summary>
    public static void Append(string path, WaveFormat format, byte[] data, int count, ref bool headerChecked)
    {
        lock (WriteLock)
        {
            using var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            var header = Header(format);
            if (!headerChecked)
            {
                var existing = new byte[header.Length];
                var read = file.Read(existing, 0, existing.Length);
                // Bytes 4..7 and the last four are the sizes; everything else must match.
                var same = read == header.Length &&
                           existing.Take(4).SequenceEqual(header.Take(4)) &&
                           existing.Skip(8).Take(header.Length - 12).SequenceEqual(header.Skip(8).Take(header.Length - 12));
                if (!same)
                {
                    file.SetLength(0);
                    file.Write(header, 0, header.Length);
                }
                headerChecked = true;
            }
            file.Seek(0, SeekOrigin.End);
            file.Write(data, 0, count);
            var length = file.Length;
            file.Seek(4, SeekOrigin.Begin);
            file.Write(BitConverter.GetBytes((uint)(length - 8)), 0, 4);
            file.Seek(header.Length - 4, SeekOrigin.Begin);
            file.Write(BitConverter.GetBytes((uint)(length - header.Length)), 0, 4);
        }
    }

    private static byte[] Header(WaveFormat format)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.ASCII);
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(36u);
        writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        var pcm = format.Encoding == WaveFormatEncoding.Pcm;
        writer.Write(pcm ? 16 : 18);
        writer.Write((short)format.Encoding);
        writer.Write((short)format.Channels);
        writer.Write(format.SampleRate);
        writer.Write(format.AverageBytesPerSecond);
        writer.Write((short)format.BlockAlign);
        writer.Write((short)format.BitsPerSample);
        if (!pcm)
            writer.Write((short)0);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(0u);
        writer.Flush();
        return stream.ToArray();
    }
}

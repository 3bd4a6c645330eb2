// Stand-in for NAudio.Wasapi's MediaFoundationResampler, which drives the Windows Media Foundation
// resampler DSP (a COM object that does not exist on Linux). Like that DSP it converts sample
// rate, 1<->2 channels and sample type (PCM 8/16/24/32 or float in, plain or
// WAVE_FORMAT_EXTENSIBLE; 16/24-bit PCM or 32-bit float out) in one step, here with NAudio.Core's
// managed converters and WDL resampler.
// ResamplerQuality is accepted (1..60) but the WDL resampler has one quality.
using System;
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave;

public class MediaFoundationResampler : IWaveProvider, IDisposable
{
    private readonly IWaveProvider output;
    private int resamplerQuality = 60;

    public MediaFoundationResampler(IWaveProvider sourceProvider, WaveFormat outputFormat)
    {
        // WAVE_FORMAT_EXTENSIBLE sources (e.g. 24-bit files) are read as their plain equivalent.
        if (sourceProvider.WaveFormat.Encoding == WaveFormatEncoding.Extensible)
            sourceProvider = new Standard(sourceProvider);
        var samples = sourceProvider.ToSampleProvider();
        int from = samples.WaveFormat.Channels, to = outputFormat.Channels;
        if (from == 1 && to == 2)
            samples = new MonoToStereoSampleProvider(samples);
        else if (from == 2 && to == 1)
            samples = new StereoToMonoSampleProvider(samples);
        else if (from != to)
            throw new ArgumentException($"Cannot convert {from} channels to {to}.", nameof(outputFormat));
        if (samples.WaveFormat.SampleRate != outputFormat.SampleRate)
            samples = new WdlResamplingSampleProvider(samples, outputFormat.SampleRate);
        output = (outputFormat.Encoding, outputFormat.BitsPerSample) switch
        {
            (WaveFormatEncoding.IeeeFloat, 32) => new SampleToWaveProvider(samples),
            (WaveFormatEncoding.Pcm, 16) => new SampleToWaveProvider16(samples),
            (WaveFormatEncoding.Pcm, 24) => new SampleToWaveProvider24(samples),
            _ => throw new ArgumentException("Unsupported output format " + outputFormat, nameof(outputFormat))
        };
    }

    public WaveFormat WaveFormat => output.WaveFormat;

    public int ResamplerQuality
    {
        get => resamplerQuality;
        set => resamplerQuality = value is >= 1 and <= 60
            ? value
            : throw new ArgumentOutOfRangeException(nameof(value), "Quality must be between 1 and 60");
    }

    /// <summary>Returns 0 once the source is exhausted.</summary>
    public int Read(byte[] buffer, int offset, int count) => output.Read(buffer, offset, count);

    /// <summary>The source is not disposed, as with the real class.</summary>
    public void Dispose()
    {
    }

    private sealed class Standard(IWaveProvider source) : IWaveProvider
    {
        // A WAV file's extensible header arrives as WaveFormatExtraData: the sub-format tag is at
        // byte 6 of the extra data (1 = PCM, 3 = IEEE float).
        public WaveFormat WaveFormat { get; } = source.WaveFormat switch
        {
            WaveFormatExtraData { ExtraData.Length: >= 8 } f when BitConverter.ToUInt16(f.ExtraData, 6) == 3
                => WaveFormat.CreateIeeeFloatWaveFormat(f.SampleRate, f.Channels),
            WaveFormatExtraData { ExtraData.Length: >= 8 } f => new WaveFormat(f.SampleRate, f.BitsPerSample, f.Channels),
            var f => f.AsStandardWaveFormat()
        };

        public int Read(byte[] buffer, int offset, int count) => source.Read(buffer, offset, count);
    }
}

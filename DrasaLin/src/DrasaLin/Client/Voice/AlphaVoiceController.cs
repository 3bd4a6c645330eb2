/*
 * Runs one voice session at a time: ConnectAsync starts a background task that bootstraps a
 * control session, opens a datagram transport, starts microphone capture and NAudio playback, and
 * then runs a send loop, a receive loop and a control monitor until one of them ends or the
 * session is cancelled. The send loop reads capture frames one by one and passes each through the
 * game-focus, push-to-talk release-tail and open-mic gates. From their result it sends encoded
 * audio, encoded silence or an empty keepalive as numbered uplink datagrams. The receive loop
 * reorders downlink datagrams by sequence in a small jitter buffer, decodes them into the playback
 * buffer, and trims that buffer when latency grows. Settings, mute flags and server mute state
 * live in volatile fields and small locks that the loops read on every frame, and a SemaphoreSlim
 * serialises session start, stop and teardown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace DrasaLin.Client.Voice;

/// <summary>
/// Owns the server-assigned microphone-to-playback session.
/// </summary>
internal sealed class AlphaVoiceController : IAsyncDisposable
{
    /// <summary>
    /// Samples per channel in one frame. At the 48 kHz playback rate, 960 samples last 20 ms, which
    /// matches FrameIntervalMilliseconds.
    /// </summary>
    private const int FrameSamples = 960;
    /// <summary>
    /// Bytes in one decoded downlink frame: 960 samples × 2 channels × 2 bytes of 16-bit PCM =
    /// 3840. It is the copy size per frame and the unit for turning playback buffer bytes into
    /// milliseconds.
    /// </summary>
    private const int FrameBytes = 3840;
    private const int FrameIntervalMilliseconds = 20;
    /// <summary>
    /// Guards activeMicrophone, so a settings change on another thread can clear queued capture
    /// frames while the session publishes or withdraws its microphone.
    /// </summary>
    private readonly object captureSync = new();
    private LiveMicrophoneCapture? activeMicrophone;
    private readonly PttReleaseTailGate releaseTail = new(PttReleaseTailGate.DefaultMilliseconds);
    /// <summary>
    /// Cached copy of the release-tail setting, compared in ApplyTransmitSettings so the gate is
    /// reconfigured only when the value changes.
    /// </summary>
    private volatile int pushToTalkReleaseTailMilliseconds;
    private readonly GameFocusTransmitGate gameFocusGate = new();
    private readonly OpenMicrophoneGate openMicrophoneGate = new(OpenMicrophoneGate.DefaultThresholdDbfs);
    /// <summary>
    /// Cached copy of the open-mic threshold, compared on each settings change in the same way as
    /// the release tail.
    /// </summary>
    private volatile int openMicrophoneThresholdDbfs;
    private readonly object uiDiagnosticsSync = new();
    /// <summary>
    /// Immutable record that is replaced whole under uiDiagnosticsSync, so UiDiagnostics readers
    /// always see capture and receive fields from one consistent snapshot.
    /// </summary>
    private VoiceUiDiagnostics uiDiagnostics = VoiceUiDiagnostics.Empty;
    /// <summary>
    /// Serialises changes to sessionTask and sessionCancellation among ConnectAsync,
    /// DisconnectAsync and the teardown in RunManagedSessionAsync.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Guards activePlayback, so ApplySettings can change the volume of the live output device
    /// while the session sets it or clears it.
    /// </summary>
    private readonly object playbackSync = new();
    private CancellationTokenSource? sessionCancellation;
    private Task? sessionTask;
    private string status = "Offline";
    private WaveOutEvent? activePlayback;
    private string preferredMicrophone;
    private string preferredPlaybackDevice;
    private volatile bool muted;
    private volatile bool deafened;
    private volatile int playbackVolumePercent;
    private volatile bool pushToTalkEnabled;
    private volatile int pushToTalkKey;
    private volatile HotkeyModifiers pushToTalkModifiers;
    private volatile bool transmitting;
    private volatile bool sessionActive;
    private volatile bool serverMuted;
    private volatile bool serverMuteAuthorityUnavailable;
    /// <summary>
    /// Read and written through Interlocked because a long field cannot be volatile. Zero means the
    /// server mute has no expiry.
    /// </summary>
    private long serverMuteExpiresUnix;

    /// <summary>
    /// Only copies settings into fields. No device or network work happens until ConnectAsync.
    /// </summary>
    public AlphaVoiceController(ClientSettings settings)
    {
        preferredMicrophone = settings.PreferredMicrophone;
        preferredPlaybackDevice = settings.PreferredPlaybackDevice;
        muted = settings.Muted;
        deafened = settings.Deafened;
        playbackVolumePercent = settings.PlaybackVolumePercent;
        pushToTalkEnabled = settings.PushToTalkEnabled;
        pushToTalkKey = (int)settings.PushToTalkKey;
        pushToTalkModifiers = settings.PushToTalkHotkeyModifiers;
        InitialiseTransmitSettings(settings);
    }

    public string Status => Volatile.Read(ref status);
    public bool IsSessionActive => sessionActive;
    public bool IsMuted => muted;
    public bool IsDeafened => deafened;
    public bool IsTransmitting => transmitting;
    public bool IsServerMuted => serverMuted;
    public PttReleaseTailDiagnostics TransmitDiagnostics => releaseTail.Snapshot();
    public GameFocusTransmitDiagnostics GameFocusDiagnostics => gameFocusGate.Snapshot();
    public OpenMicrophoneGateDiagnostics OpenMicrophoneDiagnostics => openMicrophoneGate.Snapshot();
    public VoiceUiDiagnostics UiDiagnostics { get { lock (uiDiagnosticsSync) return uiDiagnostics; } }

    /// <summary>
    /// Configures both gates unconditionally at construction. ApplyTransmitSettings later reacts
    /// only to differences.
    /// </summary>
    private void InitialiseTransmitSettings(ClientSettings settings)
    {
        pushToTalkReleaseTailMilliseconds = settings.PushToTalkReleaseTailMilliseconds;
        releaseTail.Configure(pushToTalkReleaseTailMilliseconds);
        openMicrophoneThresholdDbfs = settings.OpenMicrophoneThresholdDbfs;
        openMicrophoneGate.Configure(openMicrophoneThresholdDbfs);
    }

    /// <summary>
    /// Receives the values ApplySettings held before it overwrote them, so each transition can
    /// reset the matching gate state. A new release tail only drops queued capture frames. A
    /// threshold change, a push-to-talk mode toggle, newly enabled mute or a different microphone
    /// cancels transmit outright. Unmuting cancels nothing; the send loop reopens on a later frame.
    /// </summary>
    private void ApplyTransmitSettings(ClientSettings settings, string priorMicrophone,
        bool priorMuted, bool priorPushToTalkEnabled)
    {
        if (pushToTalkReleaseTailMilliseconds != settings.PushToTalkReleaseTailMilliseconds)
        {
            pushToTalkReleaseTailMilliseconds = settings.PushToTalkReleaseTailMilliseconds;
            releaseTail.Configure(pushToTalkReleaseTailMilliseconds);
            ClearPendingCapture();
        }

        if (openMicrophoneThresholdDbfs != settings.OpenMicrophoneThresholdDbfs)
        {
            openMicrophoneThresholdDbfs = settings.OpenMicrophoneThresholdDbfs;
            openMicrophoneGate.Configure(openMicrophoneThresholdDbfs);
            CancelTransmit(TransmitCancellationReason.SettingsChanged);
        }

        if (priorPushToTalkEnabled != settings.PushToTalkEnabled)
        {
            CancelTransmit(TransmitCancellationReason.SettingsChanged);
        }

        if (!priorMuted && settings.Muted)
        {
            CancelTransmit(TransmitCancellationReason.Mute);
        }

        // The names are compared case-insensitively, so a change from "Mic" to "MIC" does not
        // cancel. The running session keeps the microphone it opened, because preferredMicrophone
        // is read only in RunSessionAsync.
        if (!string.Equals(
            priorMicrophone,
            settings.PreferredMicrophone,
            StringComparison.OrdinalIgnoreCase))
        {
            CancelTransmit(TransmitCancellationReason.DeviceReplacement);
        }
    }

    /// <summary>
    /// Public entry point for callers to stop transmitting immediately; the gates and the pending
    /// capture frames are reset exactly as for any other cancellation.
    /// </summary>
    public void NotifyAuthorityIneligible() =>
        CancelTransmit(TransmitCancellationReason.AuthorityIneligible);

    private void SetActiveMicrophone(LiveMicrophoneCapture microphone)
    {
        lock (captureSync)
        {
            activeMicrophone = microphone;
        }
    }

    /// <summary>
    /// Clears the field only if it still refers to this instance, so late teardown of an older
    /// capture cannot withdraw a newer one.
    /// </summary>
    private void ClearActiveMicrophone(LiveMicrophoneCapture microphone)
    {
        lock (captureSync)
        {
            if (ReferenceEquals(activeMicrophone, microphone))
            {
                activeMicrophone = null;
            }
        }
    }

    /// <summary>
    /// Clears unconditionally. Session teardown uses it because by then no capture of that session
    /// may stay published.
    /// </summary>
    private void ClearAnyActiveMicrophone()
    {
        lock (captureSync)
        {
            activeMicrophone = null;
        }
    }

    /// <summary>
    /// Resets both gates with the given reason, drops the overlay flag and discards frames already
    /// queued by the microphone. As a result, the next frames the send loop reads were captured
    /// after the cancellation.
    /// </summary>
    private void CancelTransmit(TransmitCancellationReason reason)
    {
        releaseTail.Cancel(reason);
        openMicrophoneGate.Cancel(reason);
        transmitting = false;
        ClearPendingCapture();
    }

    private void ClearPendingCapture()
    {
        lock (captureSync)
        {
            activeMicrophone?.ClearPendingFrames();
        }
    }

    /// <summary>
    /// Computes mono level over the whole frame. For example, {1000, -3000} gives a peak of 3000
    /// and an RMS of sqrt((1e6 + 9e6) / 2) ≈ 2236. The cast to int keeps Math.Abs from throwing on
    /// short.MinValue.
    /// </summary>
    private static (double Rms, int Peak) CalculateCaptureLevel(short[] samples)
    {
        double sumSquares = 0;
        var peak = 0;
        foreach (var sample in samples)
        {
            var absolute = Math.Abs((int)sample);
            peak = Math.Max(peak, absolute);
            sumSquares += (double)sample * sample;
        }

        return (Math.Sqrt(sumSquares / samples.Length), peak);
    }

    /// <summary>
    /// Treats even indices as the first channel and odd indices as the second of interleaved
    /// stereo. For example, {100, -200, 300, 0} gives a first-channel peak of 300 and RMS of
    /// sqrt((1e4 + 9e4) / 2) ≈ 224, and a second-channel peak of 200 and RMS ≈ 141. Empty or
    /// odd-length input throws, and in the receive loop that ends the session.
    /// </summary>
    private static (double Rms, int Peak, double SecondRms, int SecondPeak) CalculateStereoLevel(short[] samples)
    {
        if (samples.Length == 0 || samples.Length % 2 != 0)
        {
            throw new ArgumentException(
                "Stereo samples must contain complete interleaved frames.", nameof(samples));
        }

        double firstSumSquares = 0;
        double secondSumSquares = 0;
        var firstPeak = 0;
        var secondPeak = 0;
        var framesPerChannel = samples.Length / 2;
        for (var i = 0; i < samples.Length; i += 2)
        {
            int first = samples[i];
            int second = samples[i + 1];
            var firstAbsolute = Math.Abs(first);
            var secondAbsolute = Math.Abs(second);
            firstPeak = Math.Max(firstPeak, firstAbsolute);
            secondPeak = Math.Max(secondPeak, secondAbsolute);
            firstSumSquares += first * (double)first;
            secondSumSquares += second * (double)second;
        }

        return (
            Math.Sqrt(firstSumSquares / framesPerChannel), firstPeak,
            Math.Sqrt(secondSumSquares / framesPerChannel), secondPeak);
    }

    /// <summary>
    /// Replaces only the capture-side fields. The focus text has three states: focused, not focused
    /// while the focus gate has detected a game process id above zero, and not running otherwise.
    /// </summary>
    private void UpdateCaptureUiDiagnostics(double captureRms, int capturePeak,
        long uplinkDatagramsSent, long microphoneFramesTransmitted,
        long silenceFramesTransmitted, bool gameFocused)
    {
        lock (uiDiagnosticsSync)
        {
            uiDiagnostics = uiDiagnostics with
            {
                CaptureRms = captureRms,
                CapturePeak = capturePeak,
                CaptureDbfsRms = ToDbfs(captureRms),
                CaptureDbfsPeak = ToDbfs(capturePeak),
                UplinkDatagramsSent = uplinkDatagramsSent,
                MicrophoneFramesTransmitted = microphoneFramesTransmitted,
                SilenceFramesTransmitted = silenceFramesTransmitted,
                GameFocused = gameFocused,
                GameFocusState = gameFocused ? "THE ISLE FOCUSED" :
                    gameFocusGate.Snapshot().DetectedGameProcessId > 0 ? "THE ISLE NOT FOCUSED" : "THE ISLE NOT RUNNING"
            };
        }
    }

    /// <summary>
    /// Post-volume values are estimates from the clamped volume, not measurements of output. At 150
    /// percent the factor clamps to 1.0. At 50 percent a peak of 10001 gives 5000.5, which
    /// Math.Round rounds to the even 5000.
    /// </summary>
    private void UpdateReceiveUiDiagnostics(double receiveRms, int receivePeak, int playbackBufferMilliseconds)
    {
        var volume = Math.Clamp(playbackVolumePercent / 100.0, 0.0, 1.0);
        lock (uiDiagnosticsSync)
        {
            uiDiagnostics = uiDiagnostics with
            {
                ReceiveRms = receiveRms,
                ReceivePeak = receivePeak,
                PostVolumeReceiveRms = receiveRms * volume,
                PostVolumeReceivePeak = (int)Math.Round(receivePeak * volume),
                PlaybackBufferMilliseconds = playbackBufferMilliseconds
            };
        }
    }

    /// <summary>
    /// Converts a sample level to dBFS against 32767, floored at -60 and capped at 0. For example,
    /// 3276.7 gives -20 dB, 32 gives about -60.2 and clamps to -60, and a peak of 32768 clamps to
    /// 0. Zero or negative input returns -60 without calling Log10.
    /// </summary>
    private static double ToDbfs(double value)
    {
        if (value <= 0)
        {
            return -60;
        }

        return Math.Clamp(20 * Math.Log10(value / 32767.0), -60, 0);
    }

    /// <summary>
    /// Saves the previous microphone, mute and push-to-talk values before overwriting them, because
    /// ApplyTransmitSettings needs the transitions. The loops pick up the other flags on their next
    /// frame. Volume is pushed to the live device here, and the playback device name is only read
    /// when the next session starts.
    /// </summary>
    public void ApplySettings(ClientSettings settings)
    {
        var priorMicrophone = preferredMicrophone;
        var priorMuted = muted;
        var priorPushToTalkEnabled = pushToTalkEnabled;
        preferredMicrophone = settings.PreferredMicrophone;
        preferredPlaybackDevice = settings.PreferredPlaybackDevice;
        muted = settings.Muted;
        deafened = settings.Deafened;
        playbackVolumePercent = settings.PlaybackVolumePercent;
        pushToTalkEnabled = settings.PushToTalkEnabled;
        pushToTalkKey = (int)settings.PushToTalkKey;
        pushToTalkModifiers = settings.PushToTalkHotkeyModifiers;
        ApplyTransmitSettings(
            settings, priorMicrophone, priorMuted, priorPushToTalkEnabled);
        lock (playbackSync)
        {
            if (activePlayback is not null)
            {
                activePlayback.Volume = Math.Clamp(playbackVolumePercent / 100f, 0f, 1f);
            }
        }
    }

    /// <summary>
    /// The input file is consumed by AlphaSessionInput.LoadAndDelete before connecting, and any
    /// error from loading reaches the caller instead of the status.
    /// </summary>
    public async Task ConnectFromFileAsync(string path)
    {
        var input = AlphaSessionInput.LoadAndDelete(path);
        await ConnectAsync(input).ConfigureAwait(false);
    }

    /// <summary>
    /// Holds the gate only long enough to start the session on the thread pool. IsSessionActive
    /// turns true before the background task runs, and failures inside the session are reported
    /// through Status, not thrown here.
    /// </summary>
    public async Task ConnectAsync(AlphaSessionInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Only one session may run at a time. The exception is caught below and logged; the
            // running session keeps its state and status.
            if (sessionTask is not null && !sessionTask.IsCompleted)
            {
                throw new InvalidOperationException("A voice session is already active.");
            }

            SetStatus("Connecting");
            sessionCancellation = new CancellationTokenSource();
            sessionActive = true;
            // The session gets its own CancellationTokenSource, so its teardown can check whether
            // the shared fields still refer to it.
            sessionTask = Task.Run(
                () => RunManagedSessionAsync(input, sessionCancellation));
        }

        catch (Exception exception)
        {
            if (sessionTask is null || sessionTask.IsCompleted)
            {
                sessionActive = false;
                SetStatus($"Failed: {Humanise(exception.Message)}");
            }
            ClientLog.Write(
                "session_start_failed",
                $"{exception.GetType().Name}: {exception.Message}");
        }

        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Cancels transmit before waiting on the gate, so sending stops even while the gate is busy.
    /// The session task is awaited only after the gate is released, because its teardown needs the
    /// same gate and waiting under it would deadlock.
    /// </summary>
    public async Task DisconnectAsync()
    {
        CancelTransmit(TransmitCancellationReason.Disconnect);
        Task? observed = null;
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (sessionTask is null || sessionTask.IsCompleted)
            {
                sessionActive = false;
                SetStatus("Waiting for session");
                return;
            }
            SetStatus("Disconnecting");
            sessionCancellation?.Cancel();
            observed = sessionTask;
        }
        finally
        {
            gate.Release();
        }
        if (observed is not null)
        {
            // Exceptions are swallowed here because RunManagedSessionAsync has already turned them
            // into status text and log entries.
            try { await observed.ConfigureAwait(false); } catch { }
        }
    }
    /// <summary>
    /// Disconnects first, so the session's teardown has released the gate before the gate is
    /// disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync().ConfigureAwait(false);
        sessionCancellation?.Dispose();
        gate.Dispose();
    }
    /// <summary>
    /// Turns the outcome of RunSessionAsync into status text. A normal end that was not requested
    /// gives "Session ended", a requested cancellation gives "Waiting for session", and any other
    /// failure gives a truncated message plus a log entry. The finally block resets shared session
    /// state on every path.
    /// </summary>
    private async Task RunManagedSessionAsync(
        AlphaSessionInput input,
        CancellationTokenSource cancellation)
    {
        try
        {
            try
            {
                await RunSessionAsync(input, cancellation.Token).ConfigureAwait(false);
                if (!cancellation.IsCancellationRequested)
                {
                    SetStatus("Session ended");
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                SetStatus("Waiting for session");
            }
            catch (Exception exception)
            {
                SetStatus($"Failed: {Humanise(exception.Message)}");
                ClientLog.Write("session_failed", $"{exception.GetType().Name}: {exception.Message}");
            }
        }
        finally
        {
            sessionActive = false;
            // Server mute belongs to the session, so it is cleared when the session ends, and the
            // clearing is logged like any other mute update.
            ApplyServerMuteState(ServerVoiceMuteState.Unmuted);
            CancelTransmit(TransmitCancellationReason.SessionLoss);
            ClearAnyActiveMicrophone();
            lock (playbackSync)
            {
                activePlayback = null;
            }

            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // The fields are released only if they still belong to this run, so the teardown
                // never disposes or forgets a source it does not own.
                if (ReferenceEquals(sessionCancellation, cancellation))
                {
                    sessionCancellation.Dispose();
                    sessionCancellation = null;
                    sessionTask = null;
                }
            }
            finally
            {
                gate.Release();
            }
        }
    }

    /// <summary>
    /// Resets the gates so no transmit state leaks from an earlier session. It then bootstraps
    /// control, checks the media transport, and opens the transport, microphone and playback in
    /// that order. The await using and using declarations dispose them in reverse order on every
    /// exit, including exceptions thrown partway through setup.
    /// </summary>
    private async Task RunSessionAsync(AlphaSessionInput input, CancellationToken cancellationToken)
    {
        releaseTail.ResetForReplacementSession();
        openMicrophoneGate.ResetForReplacementSession();
        gameFocusGate.Reset();
        transmitting = false;
        SetStatus("Connecting control");
        await using var session = await PrivateVoiceUdpSession.BootstrapAsync(
            input.Host, input.Port, input.TicketEnvelope).ConfigureAwait(false);
        // Applies the mute state reported at bootstrap before any loop starts, so the first frames
        // already respect a server mute.
        ApplyServerMuteState(session.Parameters.VoiceMute);
        // A mismatched media transport aborts the session, and RunManagedSessionAsync reports it
        // as a failure.
        if (session.Parameters.MediaTransport != ReleaseIdentity.MediaTransportVersion)
            throw new InvalidOperationException("Server did not advertise the supported UDP media transport.");
        await using var transport = session.CreateDatagramTransport(input.Host);
        // Checked after the control session and transport exist; throwing here still disposes both
        // through await using.
        if (string.IsNullOrWhiteSpace(preferredMicrophone))
            throw new InvalidOperationException("No microphone is selected.");
        await using var microphone = new LiveMicrophoneCapture(preferredMicrophone);
        SetActiveMicrophone(microphone);
        // The 48 kHz, 16-bit stereo format matches FrameBytes, so one decoded frame adds 20 ms to
        // the buffer.
        var playbackFormat = new WaveFormat(48000, 16, 2);
        // Two seconds at this format is 384000 bytes. Overflowing audio is discarded instead of
        // throwing. ReadFully makes empty reads return silence, so playback keeps running between
        // datagrams.
        var playbackBuffer = new BufferedWaveProvider(playbackFormat)
        {
            BufferDuration = TimeSpan.FromSeconds(2),
            DiscardOnBufferOverflow = true,
            ReadFully = true
        };
        using var playback = new WaveOutEvent
        {
            DeviceNumber = AudioDevices.ResolvePlaybackDevice(preferredPlaybackDevice),
            DesiredLatency = 60,
            NumberOfBuffers = 3,
            Volume = Math.Clamp(playbackVolumePercent / 100f, 0f, 1f)
        };
        playback.Init(playbackBuffer);
        // Published under the lock so ApplySettings can adjust its volume while the session runs.
        lock (playbackSync)
        {
            activePlayback = playback;
        }
        microphone.Start();
        playback.Play();
        ClientLog.Write("session_connected", $"transport=tls13+udp port={session.Parameters.PublicMediaPort}");
        // Initial status priority: server mute first, then local mute, then plain connected. The
        // send loop refreshes it on every frame.
        SetStatus(serverMuted ? ServerMuteStatus() : muted ? "Connected — muted" : "Connected");
        // Linked to the session token, so the first loop to finish can stop the other two without
        // cancelling the session itself.
        using var loopCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken);
        var sendTask = SendLoopAsync(
            transport,
            microphone,
            session.Parameters.IdleMediaSuppressionEnabled,
            session.Parameters.IdleKeepaliveIntervalMilliseconds,
            loopCancellation.Token);
        var receiveTask = ReceiveLoopAsync(
            transport,
            playbackBuffer,
            loopCancellation.Token);
        var controlTask = session.MonitorControlAsync(
            ApplyServerMuteState,
            loopCancellation.Token);
        // Whichever loop ends first, normally or by fault, ends the session. The others are
        // cancelled and awaited, and only the cancellation caused here is swallowed.
        var completed = await Task.WhenAny(sendTask, receiveTask, controlTask).ConfigureAwait(false);
        loopCancellation.Cancel();
        try
        {
            await Task.WhenAll(sendTask, receiveTask, controlTask).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (loopCancellation.IsCancellationRequested)
        {
        }
        // Awaiting the first finished task again surfaces its own exception, unless the session
        // was cancelled from outside.
        if (!cancellationToken.IsCancellationRequested && completed.IsCompleted)
        {
            await completed.ConfigureAwait(false);
        }

        // Orderly shutdown on the normal path: stop capture, stop output, empty the buffer and
        // withdraw the microphone before disposal.
        await microphone.StopAsync().ConfigureAwait(false);
        playback.Stop();
        playbackBuffer.ClearBuffer();
        ClearActiveMicrophone(microphone);
        ClientLog.Write("session_disconnected", "clean=yes");
    }

    /// <summary>
    /// Called with the bootstrap state, from the control monitor and with Unmuted during teardown.
    /// An active mute demands a fresh push-to-talk press and cancels transmit; lifting it
    /// re-enables nothing directly, because the send loop recomputes the gates on each frame. A
    /// missing expiry is stored as 0.
    /// </summary>
    private void ApplyServerMuteState(ServerVoiceMuteState value)
    {
        serverMuted = value.Active;
        serverMuteAuthorityUnavailable = value.AuthorityUnavailable;
        Interlocked.Exchange(ref serverMuteExpiresUnix, value.ExpiresUnix ?? 0);
        if (value.Active)
        {
            gameFocusGate.RequireFreshPress();
            CancelTransmit(TransmitCancellationReason.ServerMute);
        }

        ClientLog.Write(
            "server_voice_mute_state",
            $"active={value.Active} authority_unavailable={value.AuthorityUnavailable} " +
            $"expires_unix={value.ExpiresUnix?.ToString() ?? "none"}");
    }

    /// <summary>
    /// Status priority: unavailable authority first, then a mute without expiry, then a mute with a
    /// local expiry time. For example, an expiry of 0 or less gives the plain "server muted" text.
    /// </summary>
    private string ServerMuteStatus()
    {
        if (serverMuteAuthorityUnavailable)
        {
            return "Connected — server mute authority unavailable";
        }

        var expiresUnix = Interlocked.Read(ref serverMuteExpiresUnix);
        if (expiresUnix <= 0)
        {
            return "Connected — server muted";
        }

        var expiresAt = DateTimeOffset.FromUnixTimeSeconds(expiresUnix).ToLocalTime();
        return $"Connected — server muted until {expiresAt:g}";
    }

    /// <summary>
    /// Keeps only letters, digits, '-', '.' and '_', capped at 96 characters, so the name stays one
    /// token in the space-separated log line. For example, "my game.exe" becomes "mygame.exe". A
    /// name with no kept characters becomes "unknown", and a blank one becomes "none".
    /// </summary>
    private static string SanitizeProcessName(string processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
            return "none";

        var safe = new string(processName
            .Where(static character => char.IsLetterOrDigit(character) || character is '-' or '.' or '_')
            .Take(96)
            .ToArray());
        return safe.Length == 0 ? "unknown" : safe;
    }
    /// <summary>
    /// Runs once per capture frame and is paced by ReadFrameAsync, with no timer. Each frame is
    /// measured, gated, possibly sent, then wiped, and the UI diagnostics and status are refreshed.
    /// </summary>
    private async Task SendLoopAsync(PrivateVoiceUdpDatagramTransport transport,
        LiveMicrophoneCapture microphone,
        bool idleMediaSuppressionEnabled,
        int idleKeepaliveIntervalMilliseconds,
        CancellationToken cancellationToken)
    {
        var encoder = new PrivateVoiceOpusCodec(1);
        var silence = new short[FrameSamples];
        // Incremented only after a datagram is actually sent, so gaps seen downlink come from
        // loss, not from suppressed frames.
        ulong sequence = 1;
        long lastSendTimestamp = 0;
        long lastDiagnosticsTimestamp = Stopwatch.GetTimestamp();
        var recentSendIntervals = new Queue<double>(64);
        long captureFramesAvailable = 0;
        long uplinkDatagramsSent = 0;
        long microphoneFramesTransmitted = 0;
        long silenceFramesTransmitted = 0;
        long idleKeepaliveDatagramsSent = 0;
        // The interval is only checked, and only used, when idle suppression is on; it must lie
        // between 5 and 60 seconds.
        if (idleMediaSuppressionEnabled &&
            (idleKeepaliveIntervalMilliseconds < 5000 || idleKeepaliveIntervalMilliseconds > 60000))
        {
            throw new InvalidOperationException("Idle-media keepalive interval was invalid.");
        }
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var captured = await microphone.ReadFrameAsync(cancellationToken).ConfigureAwait(false);
                var captureFrameAvailable = true;
                captureFramesAvailable++;
                var (captureRms, capturePeak) = CalculateCaptureLevel(captured);
                var captureDbfs = ToDbfs(captureRms);
                // The key and its modifiers must both be down, and only while push-to-talk is
                // enabled.
                var pttHeld = pushToTalkEnabled &&
                              GlobalKeyboardState.IsDown(pushToTalkKey) &&
                              GlobalKeyboardState.ModifiersAreDown(pushToTalkModifiers);
                var focus = GameDetector.GetFocusSnapshot();
                // The focus gate decides whether a held key counts for transmit, and asks for
                // cancellation when focus is lost mid-transmit.
                var focusState = gameFocusGate.Update(pushToTalkEnabled, pttHeld, focus);
                if (focusState.CancelTransmit)
                {
                    CancelTransmit(TransmitCancellationReason.GameFocusLost);
                }

                var now = Stopwatch.GetTimestamp();
                // Outside push-to-talk mode the release tail gets an all-false state. The open-mic
                // gate receives !pushToTalkEnabled as its enable flag, so only one of the two
                // gates is active.
                var transmitState = pushToTalkEnabled
                    ? releaseTail.Update(true, focusState.PttHeldForTransmit,
                        !muted && !serverMuted && focusState.GameFocused, now)
                    : new PttTransmitState(false, false, false, false);
                var openMicrophoneState = openMicrophoneGate.Update(
                    !pushToTalkEnabled, !muted && !serverMuted && focusState.GameFocused,
                    captureDbfs, now);
                // Server mute overrides whatever either gate returns. The overlay flag uses
                // OverlayTransmitting in push-to-talk mode, which can differ from the send
                // decision.
                var effectiveTransmitGate = !serverMuted && (pushToTalkEnabled
                    ? transmitState.EffectiveTransmitGate
                    : openMicrophoneState.EffectiveTransmitGate);
                transmitting = !serverMuted && (pushToTalkEnabled
                    ? transmitState.OverlayTransmitting
                    : openMicrophoneState.EffectiveTransmitGate);
                // A keepalive is due when suppression is on, the gate is closed, and nothing has
                // been sent yet or the interval has passed since the last send. For example, with
                // 15000 ms and a last send 15 s ago, this frame becomes a keepalive and the frames
                // before it sent nothing.
                var idleKeepaliveDue = idleMediaSuppressionEnabled && !effectiveTransmitGate &&
                    (lastSendTimestamp == 0 || Stopwatch.GetElapsedTime(lastSendTimestamp, now) >=
                        TimeSpan.FromMilliseconds(idleKeepaliveIntervalMilliseconds));
                // Without suppression every frame is sent as audio or encoded silence, one
                // datagram per captured frame.
                var shouldSend = !idleMediaSuppressionEnabled || effectiveTransmitGate ||
                    idleKeepaliveDue;
                byte[]? encoded = null;
                try
                {
                    if (shouldSend)
                    {
                        // A keepalive has an empty payload. Otherwise the encoder gets the
                        // captured frame when the gate is open, or the shared silent frame when it
                        // is not.
                        encoded = idleKeepaliveDue
                            ? Array.Empty<byte>()
                            : encoder.Encode(effectiveTransmitGate ? captured : silence);
                        await transport.SendUplinkAsync(sequence, encoded, cancellationToken)
                            .ConfigureAwait(false);
                        uplinkDatagramsSent++;
                        // Keepalives are counted as silence frames as well as in their own
                        // counter.
                        if (effectiveTransmitGate)
                        {
                            microphoneFramesTransmitted++;
                        }
                        else
                        {
                            silenceFramesTransmitted++;
                            if (idleKeepaliveDue)
                            {
                                idleKeepaliveDatagramsSent++;
                            }
                        }
                        // Tells the release tail whether this sent frame fell inside an active,
                        // open tail, for its FramesSentDuringReleaseTail count.
                        if (pushToTalkEnabled)
                        {
                            releaseTail.RecordMediaFrameSent(
                                transmitState.ReleaseTailActive && effectiveTransmitGate);
                        }
                        var sentAt = Stopwatch.GetTimestamp();
                        // Intervals between consecutive sends; only the latest 64 are kept for the
                        // logged average.
                        if (lastSendTimestamp != 0)
                        {
                            recentSendIntervals.Enqueue(
                                Stopwatch.GetElapsedTime(lastSendTimestamp, sentAt).TotalMilliseconds);
                            while (recentSendIntervals.Count > 64)
                            {
                                recentSendIntervals.Dequeue();
                            }
                        }

                        lastSendTimestamp = sentAt;
                        // checked makes a sequence overflow throw, which ends the session instead
                        // of wrapping to reused numbers.
                        sequence = checked(sequence + 1);
                    }
                }
                finally
                {
                    // The encoded payload is wiped once sent or failed; the shared empty keepalive
                    // array is skipped. The captured frame is cleared on every frame, whether or
                    // not it was sent.
                    if (encoded is { Length: > 0 })
                    {
                        System.Security.Cryptography.CryptographicOperations.ZeroMemory(encoded);
                    }
                    Array.Clear(captured);
                }

                UpdateCaptureUiDiagnostics(captureRms, capturePeak, uplinkDatagramsSent,
                    microphoneFramesTransmitted, silenceFramesTransmitted, focusState.GameFocused);
                // Status priority: server mute, local mute, lost focus, then the mode-specific
                // transmitting or standby text.
                SetStatus(serverMuted ? ServerMuteStatus() :
                    muted ? "Connected — muted" :
                    !focusState.GameFocused ? "Connected — The Isle not focused" :
                    pushToTalkEnabled ?
                        (focusState.PttHeldForTransmit ? "Connected — transmitting" : "Connected — push to talk") :
                        (openMicrophoneState.EffectiveTransmitGate ? "Connected — transmitting" : "Connected — open mic standby"));
                // Logged at most every five seconds, using the values of the current frame.
                if (Stopwatch.GetElapsedTime(lastDiagnosticsTimestamp, now) >= TimeSpan.FromSeconds(5))
                {
                    var diagnostics = releaseTail.Snapshot();
                    var focusDiagnostics = gameFocusGate.Snapshot();
                    var openMicrophoneDiagnostics = openMicrophoneGate.Snapshot();
                    var averageSendInterval = recentSendIntervals.Count == 0
                        ? 0
                        : recentSendIntervals.Average();
                    ClientLog.Write(
                        "media_diagnostics",
                        $"release_tail_ms={diagnostics.ConfiguredReleaseTailMilliseconds} " +
                        $"ptt_presses={diagnostics.PttPressCount} " +
                        $"ptt_releases={diagnostics.PttReleaseCount} " +
                        $"tail_activations={diagnostics.ReleaseTailActivationCount} " +
                        $"tail_cancellations={diagnostics.ReleaseTailCancellationCount} " +
                        $"tail_frames_sent={diagnostics.FramesSentDuringReleaseTail} " +
                        $"capture_frames_available={captureFramesAvailable} " +
                        $"uplink_datagrams_sent={uplinkDatagramsSent} " +
                        $"microphone_frames_transmitted={microphoneFramesTransmitted} " +
                        $"silence_frames_transmitted={silenceFramesTransmitted} " +
                        $"idle_media_suppression={idleMediaSuppressionEnabled} " +
                        $"idle_keepalive_datagrams_sent={idleKeepaliveDatagramsSent} " +
                        $"idle_keepalive_interval_ms=" +
                            $"{(idleMediaSuppressionEnabled ? idleKeepaliveIntervalMilliseconds : 0)} " +
                        $"capture_frame_available={captureFrameAvailable} " +
                        $"capture_rms={captureRms.ToString("F1",
                            System.Globalization.CultureInfo.InvariantCulture)} " +
                        $"capture_peak={capturePeak} " +
                        $"capture_dbfs_rms={ToDbfs(captureRms).ToString("F1",
                            System.Globalization.CultureInfo.InvariantCulture)} " +
                        $"capture_dbfs_peak={ToDbfs(capturePeak).ToString("F1",
                            System.Globalization.CultureInfo.InvariantCulture)} " +
                        $"ptt_held={diagnostics.PttHeld} " +
                        $"effective_gate={effectiveTransmitGate} " +
                        $"open_mic_threshold_dbfs={openMicrophoneDiagnostics.ThresholdDbfs} " +
                        $"open_mic_gate={openMicrophoneDiagnostics.EffectiveTransmitGate} " +
                        $"open_mic_attack_pending={openMicrophoneDiagnostics.AttackPending} " +
                        $"open_mic_release_hold={openMicrophoneDiagnostics.ReleaseHoldActive} " +
                        $"game_focused={focusDiagnostics.GameFocused} " +
                        $"foreground_pid={focus.ForegroundProcessId} " +
                        $"foreground_process={SanitizeProcessName(focus.ForegroundProcessName)} " +
                        $"detected_game_pid={focusDiagnostics.DetectedGameProcessId} " +
                        $"ptt_focus_rejections={focusDiagnostics.PttAttemptsRejectedWhileUnfocused} " +
                        $"focus_loss_cancellations={focusDiagnostics.FocusLossCancellationCount} " +
                        $"fresh_press_required={focusDiagnostics.FreshPressRequired} " +
                        $"send_interval_ms=" +
                            $"{averageSendInterval.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}");
                    lastDiagnosticsTimestamp = now;
                }
            }
        }
        finally
        {
            // Ensures the overlay flag and gate state fall back to idle however the loop exits.
            CancelTransmit(TransmitCancellationReason.SessionLoss);
            Array.Clear(silence);
        }
    }

    /// <summary>
    /// expectedSequence 0 means playout has not started. Playout starts once three datagrams are
    /// pending, at the lowest sequence among them, and then plays them in order through the pending
    /// jitter buffer.
    /// </summary>
    private async Task ReceiveLoopAsync(
        PrivateVoiceUdpDatagramTransport transport,
        BufferedWaveProvider playbackBuffer,
        CancellationToken cancellationToken)
    {
        var decoder = new PrivateVoiceOpusCodec(2);
        var pending = new SortedDictionary<ulong, byte[]>();
        var silence = new byte[FrameBytes];
        var frame = new byte[FrameBytes];
        var expectedSequence = 0UL;
        long lastTrimWarningAt = 0;
        long trimmedFrames = 0;
        long receivedFrames = 0;
        long decodedFrames = 0;
        long lastDownlinkDiagnosticsAt = Stopwatch.GetTimestamp();
        try
        {
            while (true)
            {
                var datagram = await transport.ReceiveDownlinkAsync(cancellationToken).ConfigureAwait(false);
                receivedFrames++;
                // Datagrams older than the next expected one arrived too late and are dropped.
                if (expectedSequence != 0 && datagram.Sequence < expectedSequence)
                {
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(
                        datagram.EncodedAudio);
                    continue;
                }
                // A duplicate sequence is dropped and the copy already queued is kept.
                if (!pending.TryAdd(datagram.Sequence, datagram.EncodedAudio))
                {
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(
                        datagram.EncodedAudio);
                    continue;
                }
                // For example, receiving 7, 5 and 6 starts playout at 5.
                if (expectedSequence == 0 && pending.Count >= 3)
                {
                    expectedSequence = pending.Keys.Min();
                }
                if (expectedSequence == 0)
                {
                    continue;
                }
                // Removes anything that has fallen behind the playout point, for example after a
                // skip.
                foreach (var stale in pending.Keys
                    .Where(key => key < expectedSequence)
                    .ToArray())
                {
                    var encodedStale = pending[stale];
                    pending.Remove(stale);
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(encodedStale);
                }
                // Skips a missing sequence once three datagrams are pending, or once the newest is
                // at least three ahead. For example, with 10 expected and {12, 13} pending, it
                // advances to 11 and waits. When 14 arrives, it advances to 12 and plays that.
                while (!pending.ContainsKey(expectedSequence) &&
                       pending.Count > 0 &&
                       (pending.Count >= 3 ||
                        pending.Keys.Max() - expectedSequence >= 3UL))
                {
                    expectedSequence = checked(expectedSequence + 1);
                }
                // The expected frame is still missing; the loop waits for more datagrams.
                if (!pending.Remove(expectedSequence, out var encoded))
                {
                    if (pending.Count > 12)
                    {
                        expectedSequence = pending.Keys.Min();
                    }
                    continue;
                }
                expectedSequence = checked(expectedSequence + 1);

                // Decoded as interleaved stereo. An empty or odd-length result makes
                // CalculateStereoLevel throw, which ends the receive loop and the session.
                var decoded = decoder.Decode(encoded);
                decodedFrames++;
                var (receiveRmsLeft, receivePeakLeft,
                    receiveRmsRight, receivePeakRight) = CalculateStereoLevel(decoded);
                // Integer division counts whole frames only. For example, 10000 buffered bytes is
                // 2 frames, shown as 40 ms.
                var bufferedMilliseconds = playbackBuffer.BufferedBytes / FrameBytes * FrameIntervalMilliseconds;
                UpdateReceiveUiDiagnostics(
                    (receiveRmsLeft + receiveRmsRight) / 2.0,
                    Math.Max(receivePeakLeft, receivePeakRight),
                    bufferedMilliseconds);
                var now = Stopwatch.GetTimestamp();
                if (Stopwatch.GetElapsedTime(lastDownlinkDiagnosticsAt, now) >= TimeSpan.FromSeconds(5))
                {
                    var bufferMs = playbackBuffer.BufferedBytes / FrameBytes * FrameIntervalMilliseconds;
                    ClientLog.Write("downlink_diagnostics",
                        $"downlink_frames_received={receivedFrames} " +
                        $"downlink_frames_decoded={decodedFrames} " +
                        $"left_rms={receiveRmsLeft.ToString("F1",
                            System.Globalization.CultureInfo.InvariantCulture)} " +
                        $"left_peak={receivePeakLeft} " +
                        $"right_rms={receiveRmsRight.ToString("F1",
                            System.Globalization.CultureInfo.InvariantCulture)} " +
                        $"right_peak={receivePeakRight} " +
                        $"decoded_receive_rms=" +
                            $"{((receiveRmsLeft + receiveRmsRight) / 2.0).ToString("F1",
                                System.Globalization.CultureInfo.InvariantCulture)} " +
                        $"decoded_receive_peak=" +
                            $"{Math.Max(receivePeakLeft, receivePeakRight)} " +
                        $"post_volume_receive_rms=" +
                            $"{((receiveRmsLeft + receiveRmsRight) / 2.0 *
                                Math.Clamp(playbackVolumePercent / 100.0, 0.0, 1.0))
                                .ToString("F1", System.Globalization.CultureInfo.InvariantCulture)} " +
                        $"post_volume_receive_peak=" +
                            $"{(int)Math.Round(Math.Max(receivePeakLeft, receivePeakRight) *
                                Math.Clamp(playbackVolumePercent / 100.0, 0.0, 1.0))} " +
                        $"playback_buffer_ms={bufferMs} " +
                        $"pending_jitter_frames={pending.Count} " +
                        $"playback_frames_trimmed={trimmedFrames} " +
                        $"deafened={deafened}");
                    lastDownlinkDiagnosticsAt = now;
                }

                try
                {
                    // While deafened, the frame is dropped and the buffer emptied, so undeafening
                    // does not play a backlog. Decoding continues, so sequencing and diagnostics
                    // stay current, and the finally blocks still wipe the buffers.
                    if (deafened)
                    {
                        playbackBuffer.ClearBuffer();
                        continue;
                    }

                    try
                    {
                        // Copies exactly FrameBytes bytes, which is 1920 shorts or 960 stereo
                        // samples. A shorter decoded array makes BlockCopy throw.
                        Buffer.BlockCopy(decoded, 0, frame, 0, frame.Length);

                        var trimmed = 0;
                        // Trims only when adding a frame would pass 34560 bytes, which is 9 frames
                        // or 180 ms. It then reads whole frames into the scratch array until at
                        // most 19200 bytes (5 frames, 100 ms) remain. For example, at 34560 bytes
                        // four frames are trimmed to 19200, and the new frame brings the buffer to
                        // 23040 bytes (120 ms).
                        if (playbackBuffer.BufferedBytes + FrameBytes > 34560)
                        {
                            while (playbackBuffer.BufferedBytes > 19200 &&
                                playbackBuffer.BufferedBytes >= FrameBytes &&
                                   playbackBuffer.Read(silence, 0, FrameBytes) == FrameBytes)
                                trimmed++;
                        }
                        if (trimmed > 0)
                        {
                            trimmedFrames += trimmed;
                            var currentTicks = Environment.TickCount64;
                            // Logs a trim warning at most once every 10 seconds, since TickCount64
                            // counts milliseconds; the trimmed total keeps growing between logs.
                            if (currentTicks - lastTrimWarningAt >= 10000)
                            {
                                lastTrimWarningAt = currentTicks;
                                ClientLog.Write("playback_latency_trim",
                                    $"trimmed_frames={trimmedFrames} " +
                                    $"buffered_ms={playbackBuffer.BufferedBytes / FrameBytes * FrameIntervalMilliseconds}");
                            }
                        }

                        playbackBuffer.AddSamples(frame, 0, frame.Length);
                    }
                    finally
                    {
                        // The copy buffer is reused for every frame and wiped after each one.
                        System.Security.Cryptography.CryptographicOperations.ZeroMemory(frame);
                    }
                }
                finally
                {
                    // The encoded and decoded data of each frame are wiped on every path,
                    // including the deafened one.
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(encoded);
                    Array.Clear(decoded);
                }
            }
        }
        finally
        {
            // On exit, wipes the scratch buffers and every datagram still waiting in the jitter
            // buffer.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(frame);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(silence);
            foreach (var queued in pending.Values)
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(queued);
            }
            pending.Clear();
        }
    }

    private void SetStatus(string value)
    {
        // Pairs with Volatile.Read in Status, so UI threads see the latest text written by the
        // loops.
        Volatile.Write(ref status, value);
    }

    /// <summary>
    /// Keeps status text on one line and at most 80 characters. For example, a 100-character
    /// message keeps its first 80.
    /// </summary>
    private static string Humanise(string message)
    {
        var clean = message.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return clean.Length <= 80 ? clean : clean[..80];
    }
}

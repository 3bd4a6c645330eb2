/*
 * Runs the client's voice lifecycle: a browser sign-in that runs in the background, polling for a
 * game session that is then connected through the controller, manual disconnects and wiping the
 * stored device. A one-slot semaphore keeps enrollment start, enrollment cleanup and each tick
 * from overlapping. The status string is shown only while no session is active; otherwise the
 * controller's own status is used.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Concentus.Enums;
using Concentus.Structs;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace DrasaLin;

internal sealed class VoiceLifecycleCoordinator : IAsyncDisposable
{
    private readonly AlphaVoiceController controller;
    private readonly VoiceApiClient api = new();
    /// <summary>
    /// Single permit. Ticks try it without waiting, so overlapping ticks are skipped; enrollment
    /// start and cleanup wait for it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Non-null while an enrollment runs, which blocks both ticks and a second enrollment.
    /// </summary>
    private CancellationTokenSource? enrollmentCancellation;
    /// <summary>
    /// MinValue means there is no delay before the first session request.
    /// </summary>
    private DateTimeOffset nextSessionAttempt = DateTimeOffset.MinValue;
    private DateTimeOffset automaticReconnectPausedUntil = DateTimeOffset.MinValue;
    private string status = "Sign in required";
    public VoiceLifecycleCoordinator(AlphaVoiceController value)
    {
        controller = value;
        if (api.HasValidCredential()) status = "Waiting for The Isle";
    }
    public string Status => controller.IsSessionActive ? controller.Status : Volatile.Read(ref status);
    public bool IsEnrolled => api.HasValidCredential();
    public async Task BeginEnrollmentAsync()
    {
        await gate.WaitAsync();
        try
        {
            // A repeated call while enrollment is running does nothing.
            if (enrollmentCancellation is not null) return;
            enrollmentCancellation = new CancellationTokenSource();
            SetStatus("Complete Steam sign-in in your browser");
            // Not awaited, so the gate is released right away; the enrollment takes the gate again
            // only in its finally block to clear this field.
            _ = RunEnrollmentAsync(enrollmentCancellation);
        }
        finally { gate.Release(); }
    }
    public async Task TickAsync(bool autoConnect, bool force = false)
    {
        // Zero timeout: if the gate is busy, this tick returns at once instead of queueing.
        if (!await gate.WaitAsync(0)) return;
        try
        {
            if (enrollmentCancellation is not null || controller.IsSessionActive) return;
            if (!api.HasValidCredential()) { SetStatus("Sign in required"); return; }
            if (!GameDetector.IsTheIsleRunning()) { SetStatus("Waiting for The Isle"); return; }
            // Force bypasses the autoConnect flag, the poll interval and the post-disconnect
            // pause. For example, after a disconnect at time T, a normal tick at T+10s returns
            // here, but a forced one goes on.
            if (!force && (!autoConnect || DateTimeOffset.UtcNow < nextSessionAttempt || DateTimeOffset.UtcNow < automaticReconnectPausedUntil)) return;
            SetStatus("Checking game session");
            (string result, AlphaSessionInput? session) = await api.RequestSessionAsync(CancellationToken.None);
            // Set after the reply arrives, so the interval counts from the end of the request.
            nextSessionAttempt = DateTimeOffset.UtcNow + VoiceProductConfiguration.SessionPollInterval;
            if (result == "issued" && session is not null)
            {
                SetStatus("Connecting");
                await controller.ConnectAsync(session);
                return;
            }
            // Any result not listed, including "issued" without a session, shows the generic
            // waiting text.
            SetStatus(result switch { "sign_in_required" => "Sign in required", "waiting_for_spawn" => "Waiting to spawn", "server_not_ready" => "Voice server not ready", "upgrade_required" => "Update required", _ => "Waiting for voice service" });
        }
        catch (Exception exception)
        {
            // Failed requests retry after 10 seconds instead of the configured poll interval.
            nextSessionAttempt = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(10);
            SetStatus("Waiting for voice service");
            ClientLog.Write("voice_api_request_failed", exception.GetType().Name);
        }
        finally { gate.Release(); }
    }
    public async Task DisconnectAsync()
    {
        // Holds back non-forced ticks for 30 seconds, so a manual disconnect is not undone at
        // once.
        automaticReconnectPausedUntil = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(30);
        await controller.DisconnectAsync();
        SetStatus("Disconnected");
    }
    public async Task ForgetDeviceAsync()
    {
        await DisconnectAsync();
        // Cancelling makes the running enrollment report "Sign in required". Its cleanup then
        // finds this field changed and does not dispose it a second time.
        enrollmentCancellation?.Cancel();
        enrollmentCancellation?.Dispose();
        enrollmentCancellation = null;
        api.ClearLocalCredential();
        DeviceIdentity.Delete();
        SetStatus("Sign in required");
    }
    public async ValueTask DisposeAsync()
    {
        enrollmentCancellation?.Cancel();
        enrollmentCancellation?.Dispose();
        await controller.DisposeAsync();
        api.Dispose();
        gate.Dispose();
    }
    private async Task RunEnrollmentAsync(CancellationTokenSource cancellation)
    {
        try
        {
            await api.EnrollAsync(cancellation.Token);
            SetStatus("Waiting for The Isle");
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The filter catches only cancellation from this source; other cancellations fall
            // through to the failure branch.
            SetStatus("Sign in required");
        }
        catch (Exception exception)
        {
            SetStatus("Sign-in failed");
            ClientLog.Write("device_enrollment_failed", exception.GetType().Name);
        }
        finally
        {
            await gate.WaitAsync();
            try
            {
                // Clears the field only if it still holds this run's source, so a newer enrollment
                // started later keeps its own.
                if (ReferenceEquals(enrollmentCancellation, cancellation))
                {
                    enrollmentCancellation.Dispose();
                    enrollmentCancellation = null;
                }
            }
            finally { gate.Release(); }
        }
    }
    /// <summary>
    /// Volatile write pairs with the volatile read in Status, which callers may read from another
    /// thread.
    /// </summary>
    private void SetStatus(string value) => Volatile.Write(ref status, value);
}

using System.Diagnostics;
using System.Runtime.InteropServices;

internal sealed record GameFocusSnapshot(
    bool GameFocused,
    int ForegroundProcessId,
    string ForegroundProcessName,
    int DetectedGameProcessId);

internal sealed record GameFocusTransmitState(
    bool GameFocused,
    bool PttHeldForTransmit,
    bool CancelTransmit,
    bool FreshPressRequired);

internal sealed record GameFocusTransmitDiagnostics(
    bool GameFocused,
    int DetectedGameProcessId,
    long PttAttemptsRejectedWhileUnfocused,
    long FocusLossCancellationCount,
    bool FreshPressRequired);

/// <summary>
/// Push-to-talk only counts while the game has the foreground. Losing focus cancels any transmit,
/// and a key still held then must go up and down again before it counts. All state is read and
/// written under one lock.
/// </summary>
internal sealed class GameFocusTransmitGate
{
    private readonly object sync = new();
    /// <summary>
    /// Holds the focus seen by the last Update. Loss is only detected on a focused-to-unfocused
    /// change, so the first Update after construction or Reset never reports one.
    /// </summary>
    private bool previouslyFocused;
    private bool freshPressRequired;
    private int detectedGameProcessId;
    private long pttAttemptsRejectedWhileUnfocused;
    private long focusLossCancellationCount;

    public GameFocusTransmitState Update(bool pushToTalkEnabled, bool pttHeld, GameFocusSnapshot snapshot)
    {
        lock (sync)
        {
            bool focused = snapshot.GameFocused;
            bool focusLost = previouslyFocused && !focused;
            previouslyFocused = focused;
            detectedGameProcessId = snapshot.DetectedGameProcessId;
            if (focusLost)
            {
                focusLossCancellationCount++;
            }
            bool held = pushToTalkEnabled && pttHeld;
            // Releasing the key, or switching push-to-talk off, is the only thing that clears the
            // fresh-press requirement.
            if (!held)
            {
                freshPressRequired = false;
            }
            else if (!focused && !freshPressRequired)
            {
                // A press made while another window has focus is counted once; a hold that
                // focus loss interrupted is counted as a cancellation instead.
                if (!focusLost)
                {
                    pttAttemptsRejectedWhileUnfocused++;
                }
                // Set once per hold, so later updates in the same hold neither count again nor
                // transmit.
                freshPressRequired = true;
            }
            // Example: a key held while focused transmits. Focus loss cancels it, counts one
            // cancellation and sets the requirement. Regaining focus with the key still down stays
            // silent until the key goes up and down again.
            return new GameFocusTransmitState(
                focused,
                held && focused && !freshPressRequired,
                focusLost,
                freshPressRequired);
        }
    }

    public GameFocusTransmitDiagnostics Snapshot()
    {
        lock (sync)
        {
            // GameFocused here is the focus seen by the last Update, not a fresh reading.
            return new GameFocusTransmitDiagnostics(
                previouslyFocused,
                detectedGameProcessId,
                pttAttemptsRejectedWhileUnfocused,
                focusLossCancellationCount,
                freshPressRequired);
        }
    }

    /// <summary>
    /// Voids the current hold, as a focus loss does.
    /// </summary>
    public void RequireFreshPress()
    {
        lock (sync)
        {
            // If the key is up at the next Update, the requirement is cleared at once.
            freshPressRequired = true;
        }
    }

    public void Reset()
    {
        lock (sync)
        {
            previouslyFocused = false;
            freshPressRequired = false;
            detectedGameProcessId = 0;
            pttAttemptsRejectedWhileUnfocused = 0;
            focusLossCancellationCount = 0;
        }
    }
}

internal static class GameDetector
{
    /// <summary>
    /// Compared ignoring case and without an extension, as Process.ProcessName carries none.
    /// </summary>
    private static readonly string[] KnownProcessNames = ["TheIsleClient-Win64-Shipping", "TheIsle-Win64-Shipping"];

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    public static bool IsKnownTheIsleProcessName(string processName) =>
        KnownProcessNames.Contains(processName, StringComparer.OrdinalIgnoreCase);

    public static bool IsTheIsleRunning() => FindGameProcessId() != 0;

    /// <summary>
    /// The game is focused when the foreground window belongs to the running game process.
    /// </summary>
    public static GameFocusSnapshot GetFocusSnapshot()
    {
        nint window = GetForegroundWindow();
        uint foregroundProcessId = 0;
        // With no foreground window the id stays 0, and nothing counts as focused.
        if (window != 0)
        {
            GetWindowThreadProcessId(window, out foregroundProcessId);
        }
        string foregroundName = string.Empty;
        if (foregroundProcessId != 0)
        {
            // The process may exit between reading the id and reading its name; the name then
            // stays empty.
            try
            {
                using Process process = Process.GetProcessById(checked((int)foregroundProcessId));
                foregroundName = process.ProcessName;
            }
            catch (ArgumentException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }
        // A foreground process with a known name is used directly. Otherwise the first running
        // instance is looked up, and that one is not the foreground process.
        int gameProcessId = IsKnownTheIsleProcessName(foregroundName) ? (int)foregroundProcessId : FindGameProcessId();
        return new GameFocusSnapshot(
            gameProcessId != 0 && gameProcessId == foregroundProcessId,
            (int)foregroundProcessId,
            foregroundName,
            gameProcessId);
    }

    private static int FindGameProcessId()
    {
        foreach (string name in KnownProcessNames)
        {
            // Every returned Process holds a handle, so all are disposed, not only the one whose
            // Id is read.
            Process[] processes = Process.GetProcessesByName(name);
            try
            {
                if (processes.Length > 0)
                {
                    return processes[0].Id;
                }
            }
            finally
            {
                foreach (Process process in processes)
                {
                    process.Dispose();
                }
            }
        }
        // 0 means no process with a known name is running.
        return 0;
    }
}

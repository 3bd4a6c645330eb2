/*
 * Each instance builds its own environment: a fresh temporary home with separate data, config and
 * temp folders, plus an optional device folder of speech audio. Start launches mono DrasaLin.exe
 * with those variables and closes its input. Run adds a timeout and returns the exit code with all
 * output, and AssertPassed checks both.
 */
using System.Diagnostics;

namespace DrasaLin.Tests;

using Process = System.Diagnostics.Process;

/// <summary>
/// Starts the built client as a user does, "mono DrasaLin.exe SWITCH", with its own home folder
/// so that settings, credentials, keys and the registry stay apart from every other run.
/// </summary>
internal sealed class ClientProcess
{
    public static string RepositoryRoot { get; } = FindRoot();
    public static string ClientDirectory => Path.Combine(RepositoryRoot, "DrasaLin", "bin", "Debug", "net48");

    public ClientProcess()
    {
        // The compact GUID makes every home unique, so tests running in parallel never share
        // files.
        Home = Path.Combine(Path.GetTempPath(), "drasalin-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Home);
        Environment["HOME"] = Home;
        Environment["XDG_DATA_HOME"] = Path.Combine(Home, ".local", "share");
        Environment["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
        // The single-instance lock file lives in the temporary folder, so each run gets its own.
        Environment["TMPDIR"] = Path.Combine(Home, "tmp");
        Directory.CreateDirectory(Environment["TMPDIR"]);
    }

    public string Home { get; }
    public string DataDirectory => Path.Combine(Environment["XDG_DATA_HOME"], "DrasaLin");
    public string Log => File.Exists(Path.Combine(DataDirectory, "client.log")) ? File.ReadAllText(Path.Combine(DataDirectory, "client.log")) : string.Empty;
    public Dictionary<string, string> Environment { get; } = new();

    /// <summary>
    /// Gives the client a device folder with a spoken microphone, one playback device and that
    /// microphone chosen in its settings; returns the playback device's file.
    /// </summary>
    public string UseSpeechDevices()
    {
        string devices = Path.Combine(Home, "devices");
        Directory.CreateDirectory(Path.Combine(devices, "capture"));
        Directory.CreateDirectory(Path.Combine(devices, "playback"));
        // espeak-ng writes the sentence into the capture file, and waiting for it to exit ensures
        // the wave file is complete before the client opens it.
        using (Process speech = Process.Start("espeak-ng", "-w \"" + Path.Combine(devices, "capture", "Speech Microphone.wav") + "\" \"One two three, this is the test microphone speaking.\""))
            speech.WaitForExit();
        string playback = Path.Combine(devices, "playback", "Speakers.wav");
        // The speaker file starts empty, and the loopback test later reads the audio the client
        // wrote into it.
        File.WriteAllBytes(playback, []);
        Environment["DRASALIN_AUDIO_DEVICES"] = devices;
        Directory.CreateDirectory(DataDirectory);
        // The preferred microphone matches the capture file's name without its .wav extension.
        File.WriteAllText(Path.Combine(DataDirectory, "settings.json"), "{\"schemaVersion\":9,\"preferredMicrophone\":\"Speech Microphone\"}");
        return playback;
    }

    public (int ExitCode, string Output) Run(string arguments, string? standardInput = null, int timeoutSeconds = 120)
    {
        using Process process = Start(arguments, standardInput);
        // Both pipes are drained while waiting, so the client cannot stall on a full pipe buffer.
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> errors = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(timeoutSeconds * 1000))
        {
            process.Kill();
            throw new TimeoutException("DrasaLin.exe " + arguments + " did not exit.");
        }
        // After the timed wait succeeds, output.Result and errors.Result still block until their
        // streams reach the end.
        process.WaitForExit();
        // Error text is appended to standard output, so a pass line printed to either stream is
        // found.
        return (process.ExitCode, output.Result + errors.Result);
    }

    public Process Start(string arguments, string? standardInput = null)
    {
        ProcessStartInfo start = new("mono", "DrasaLin.exe " + arguments)
        {
            WorkingDirectory = ClientDirectory,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (KeyValuePair<string, string> variable in Environment)
            start.EnvironmentVariables[variable.Key] = variable.Value;
        Process process = Process.Start(start)!;
        // Input is closed even when none is given, so a client that reads it sees end of input
        // instead of waiting.
        process.StandardInput.Write(standardInput ?? string.Empty);
        process.StandardInput.Close();
        return process;
    }

    public static void AssertPassed((int ExitCode, string Output) result, string passLine)
    {
        Assert.True(result.ExitCode == 0, result.Output);
        Assert.Contains(passLine + "=PASS", result.Output);
    }

    private static string FindRoot()
    {
        string? directory = AppContext.BaseDirectory;
        // Walks up from the test binaries until a folder holding DrasaLin appears, and throws if
        // it reaches the file-system root.
        while (directory is not null && !Directory.Exists(Path.Combine(directory, "DrasaLin")))
            directory = Path.GetDirectoryName(directory);
        return directory ?? throw new InvalidOperationException("The repository root was not found.");
    }
}

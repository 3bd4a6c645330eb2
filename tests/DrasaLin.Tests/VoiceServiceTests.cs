using System.Diagnostics;

namespace DrasaLin.Tests;

using Process = System.Diagnostics.Process;

/// <summary>
/// Runs the voice service stand-in on its own loopback ports and data folder for the tests that
/// need the service.
/// </summary>
public sealed class VoiceServiceFixture : IDisposable
{
    private static readonly string Service = Path.Combine(ClientProcess.RepositoryRoot, "stubs", "VoiceService", "bin", "Debug", "net10.0", "VoiceService.dll");
    private readonly Process service;
    private bool usedInThisProcess;

    public VoiceServiceFixture()
    {
        Data = Path.Combine(Path.GetTempPath(), "drasalin-voice-" + Guid.NewGuid().ToString("N"));
        Environment = new()
        {
            ["VOICE_STANDIN_DATA"] = Data,
            ["VOICE_STANDIN_PROXY_PORT"] = "28080",
            ["VOICE_STANDIN_HTTPS_PORT"] = "28443",
            ["VOICE_STANDIN_ADMIN_PORT"] = "28081",
            ["VOICE_STANDIN_CONTROL_PORT"] = "27443",
            ["VOICE_STANDIN_MEDIA_PORT"] = "27444",
            ["VOICE_STANDIN_INSTALLER"] = Path.Combine(ClientProcess.RepositoryRoot, "DrasaLinSetup", "bin", "Debug", "net48", "DrasaLinSetup.exe")
        };
        service = StartService("serve");
        for (string? line; (line = service.StandardOutput.ReadLine()) is not null && !line.Contains("VOICE_STANDIN_READY=YES");)
        {
        }
        Assert.False(service.HasExited, "The voice service stand-in did not start.");
    }

    public string Data { get; }
    public Dictionary<string, string> Environment { get; }

    /// <summary>
    /// A ticket job, as the self-tests read it on standard input.
    /// </summary>
    public string TicketJob(string kind) => Operator("ticket-job " + kind);

    /// <summary>
    /// Runs an operator verb against the running stand-in and returns what it printed.
    /// </summary>
    public string Operator(string arguments)
    {
        using Process job = StartService(arguments);
        string text = job.StandardOutput.ReadToEnd();
        job.WaitForExit();
        Assert.Equal(0, job.ExitCode);
        return text;
    }

    /// <summary>
    /// Lets the client's own classes in the test process reach the stand-in as start.sh lets the
    /// client: its variables, the proxy, stubs/bin on PATH (the browser stand-in), and its CA in a
    /// Mono trust store under fresh data and configuration folders.
    /// </summary>
    public void UseInThisProcess()
    {
        if (usedInThisProcess)
            return;
        usedInThisProcess = true;
        foreach (KeyValuePair<string, string> variable in Environment)
            System.Environment.SetEnvironmentVariable(variable.Key, variable.Value);
        string home = Path.Combine(Data, "test-process");
        System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
        System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
        System.Environment.SetEnvironmentVariable("PATH", Path.Combine(ClientProcess.RepositoryRoot, "stubs", "bin") + ":" + System.Environment.GetEnvironmentVariable("PATH"));
        ProcessStartInfo trust = new("cert-sync", "--quiet --user \"" + Path.Combine(Data, "ca.pem") + "\"") { UseShellExecute = false };
        trust.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, "config");
        using (Process sync = Process.Start(trust)!)
            sync.WaitForExit();
        System.Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:28080");
    }

    public void Dispose()
    {
        service.Kill();
        service.Dispose();
    }

    private Process StartService(string arguments)
    {
        ProcessStartInfo start = new("dotnet", "\"" + Service + "\" " + arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        foreach (KeyValuePair<string, string> variable in Environment)
            start.EnvironmentVariables[variable.Key] = variable.Value;
        return Process.Start(start)!;
    }
}

/// <summary>
/// One stand-in serves every test of this collection, one test at a time; the tests that set the
/// test process's own environment belong to it too.
/// </summary>
[CollectionDefinition("voice service")]
public class VoiceServiceCollection : ICollectionFixture<VoiceServiceFixture>
{
}

/// <summary>
/// The self-tests that read a ticket job from standard input, against the stand-in.
/// </summary>
[Collection("voice service")]
public class VoiceServiceTests(VoiceServiceFixture voice)
{
    [Fact]
    public void SessionSelfTestBootstrapsOverTls13()
    {
        ClientProcess.AssertPassed(new ClientProcess().Run("--session-self-test", voice.TicketJob("session")), "PRIVATE_VOICE_SESSION_SELF_TEST");
    }

    [Theory]
    [InlineData("--live-media-self-test", "live-media", "PRIVATE_VOICE_LIVE_MEDIA_SELF_TEST")]
    [InlineData("--real-audio-self-test", "real-audio", "PRIVATE_VOICE_REAL_AUDIO_SELF_TEST")]
    [InlineData("--tray-runtime-qualification", "tray-qualification", "PRIVATE_VOICE_TRAY_RUNTIME_QUALIFICATION")]
    public void TwoTicketJobPassesWithASpokenMicrophone(string switchName, string kind, string passLine)
    {
        ClientProcess client = new();
        client.UseSpeechDevices();
        ClientProcess.AssertPassed(client.Run(switchName, voice.TicketJob(kind)), passLine);
    }
}

/*
 * Reads a JSON job of host, port and ticket envelopes from standard input, loads saved client
 * settings, and takes a per-session named mutex so only one client instance runs. It then hosts a
 * tray context whose background task runs the transport qualification with the preferred
 * microphone. The exit code comes from that context, or is 1 if setup throws.
 */
using System.Text.Json;

namespace DrasaLin;

internal static class PrivateVoiceTrayQualification
{
    public static int Run()
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(Console.In.ReadToEnd());
            JsonElement root = document.RootElement;
            string host = root.GetProperty("host").GetString() ?? throw new InvalidOperationException("Host was absent.");
            int port = root.GetProperty("port").GetInt32();
            // Cloning keeps the elements usable apart from the parsed document, because the lambda
            // reads them later on a background task.
            JsonElement[] envelopes = root.GetProperty("ticket_envelopes").EnumerateArray().Select(element => element.Clone()).ToArray();
            ClientSettings settings = SettingsStore.Load();
            using Mutex single = new(true, "Local\\BoneyardPrivateVoiceClientAlpha", out bool created);
            // created is false when the named mutex already existed; the using keeps it owned
            // until Run returns.
            if (!created) throw new InvalidOperationException("Another Drasalin client instance is active.");
            ApplicationConfiguration.Initialize();
            ClientLog.Write("tray_live_runtime_started", "version=0.16.0");
            TrayVoiceQualificationContext context = new((setStatus, cancellationToken) =>
                TrayVoiceTransport.RunQualificationAsync(host, port, envelopes, settings.PreferredMicrophone, setStatus, cancellationToken));
            Application.Run(context);
            return context.ExitCode;
        }
        catch (Exception exception)
        {
            // Any setup failure, including a missing JSON property or a null host, ends here as
            // three stderr lines and exit code 1.
            Console.Error.WriteLine("PRIVATE_VOICE_TRAY_RUNTIME_QUALIFICATION=FAIL");
            Console.Error.WriteLine("failure_type=" + exception.GetType().Name);
            Console.Error.WriteLine("failure_message=" + Sanitise(exception.Message));
            return 1;
        }
    }
    private static string Sanitise(string value)
    {
        string sanitised = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Line breaks become spaces so the message stays on one stderr line, e.g. "bad\r\ninput"
        // becomes "bad  input"; anything longer is cut to 240 characters.
        return sanitised.Length <= 240 ? sanitised : sanitised[..240];
    }
}

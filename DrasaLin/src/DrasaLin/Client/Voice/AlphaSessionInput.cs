using System.IO;
using System.Text.Json;

namespace DrasaLin.Client.Voice;

/// <summary>
/// Where to connect and the server's ticket envelope for one voice session.
/// </summary>
internal sealed record AlphaSessionInput(string Host, int Port, JsonElement TicketEnvelope)
{
    /// <summary>
    /// Reads host, port and ticket_envelope from a JSON file, which is deleted whether or not it
    /// could be read.
    /// </summary>
    public static AlphaSessionInput LoadAndDelete(string path)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(path));
            JsonElement root = document.RootElement;
            return new AlphaSessionInput(
                root.GetProperty("host").GetString() ?? throw new InvalidDataException("Session host was absent."),
                root.GetProperty("port").GetInt32(),
                root.GetProperty("ticket_envelope").Clone());
        }
        finally
        {
            File.Delete(path);
        }
    }
}

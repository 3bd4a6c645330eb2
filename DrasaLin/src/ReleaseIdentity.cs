/*
 * Holds the client's fixed version identifiers and update-manifest locations as constants and
 * read-only URIs.
 */
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using Concentus.Enums;
using Concentus.Structs;
using NAudio.Wave;

internal static class ReleaseIdentity
{
    // The control protocol version remains 0.17.0.
    public const string ProductVersion = "0.20.0-beta.5";
    public const string ControlProtocolClientVersion = "0.17.0";
    /// <summary>
    /// Names the media transport format as a string, separate from the numeric versions.
    /// </summary>
    public const string MediaTransportVersion = "udp-datagram-v1";
    public const string MinimumSupportedClientVersion = "0.17.0";
    /// <summary>
    /// This is a schema number for the update manifest, independent of the product version string.
    /// </summary>
    public const int UpdateManifestVersion = 2;
    public static readonly Uri UpdateManifestUri = new("https://voice-service.example/api/voice/v1/update-manifest");
    public static readonly Uri UpdateDownloadPageUri = new("https://voice-service.example/voice/download");
}

// Stand-in: Mono 6.8's Process.Start with UseShellExecute cannot open a URL (it takes the URL for
// a file path and gives up before trying the desktop's opener), so for the client's files in
// namespace DrasaLin a URL goes to xdg-open, the desktop's URL opener, as Windows would hand it to
// the browser. Anything else is started by System.Diagnostics.Process as it is.
namespace DrasaLin;

internal static class Process
{
    public static System.Diagnostics.Process? Start(System.Diagnostics.ProcessStartInfo startInfo)
    {
        if (startInfo.UseShellExecute && Uri.TryCreate(startInfo.FileName, UriKind.Absolute, out Uri? uri) && !uri.IsFile)
        {
            return System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdg-open", "\"" + uri.AbsoluteUri + "\"") { UseShellExecute = false });
        }
        return System.Diagnostics.Process.Start(startInfo);
    }
}

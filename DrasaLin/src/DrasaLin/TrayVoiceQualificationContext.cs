/*
 * Shows a tray icon with a status item and a stop command while a background task runs the
 * supplied qualification. The task and the UI thread share state only through fields: the task
 * writes the status text, exit code and exit flag. A 100 ms UI timer copies the status into the
 * menu and tooltip, and it ends the message loop once the flag is set.
 */
namespace DrasaLin;

internal sealed class TrayVoiceQualificationContext : ApplicationContext
{
    private readonly NotifyIcon notifyIcon;
    private readonly ContextMenuStrip menu;
    private readonly ToolStripMenuItem statusItem;
    private readonly System.Windows.Forms.Timer uiTimer;
    private readonly CancellationTokenSource cancellation = new();
    private volatile bool exitRequested;
    private volatile string currentStatus = "Starting";
    private int exitCode = 1;
    public TrayVoiceQualificationContext(Func<Action<string>, CancellationToken, Task> qualification)
    {
        menu = new ContextMenuStrip();
        statusItem = new ToolStripMenuItem("Status: Starting") { Enabled = false };
        ToolStripMenuItem stopItem = new("Stop qualification");
        // Stop only cancels the token; the loop ends once the qualification returns or throws and
        // the task sets exitRequested.
        stopItem.Click += (_, _) => { currentStatus = "Stopping"; cancellation.Cancel(); };
        menu.Items.Add(statusItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(stopItem);
        notifyIcon = new NotifyIcon { Icon = SystemIcons.Application, Text = "The DrasaLin - Starting", ContextMenuStrip = menu, Visible = true };
        uiTimer = new System.Windows.Forms.Timer { Interval = 100 };
        uiTimer.Tick += (_, _) =>
        {
            statusItem.Text = "Status: " + currentStatus;
            string tooltip = "The DrasaLin - " + currentStatus;
            // The tooltip is cut to at most 63 characters before being assigned.
            notifyIcon.Text = tooltip.Length <= 63 ? tooltip : tooltip[..63];
            // ExitThread runs here on the UI thread, which leads to ExitThreadCore and makes
            // Application.Run return.
            if (exitRequested) { uiTimer.Stop(); ExitThread(); }
        };
        uiTimer.Start();
        _ = Task.Run(async () =>
        {
            try
            {
                // The status callback only writes the volatile field, so the background task never
                // touches controls directly.
                await qualification(status => currentStatus = status, cancellation.Token);
                // The exit code becomes 0 only when the qualification completes without throwing.
                exitCode = 0;
            }
            catch (OperationCanceledException)
            {
                Console.Error.WriteLine("PRIVATE_VOICE_TRAY_RUNTIME_QUALIFICATION=FAIL");
                Console.Error.WriteLine("failure_type=OperationCanceledException");
                Console.Error.WriteLine("failure_message=Qualification was cancelled.");
                exitCode = 1;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("PRIVATE_VOICE_TRAY_RUNTIME_QUALIFICATION=FAIL");
                Console.Error.WriteLine("failure_type=" + exception.GetType().Name);
                Console.Error.WriteLine("failure_message=" + Sanitise(exception.Message));
                ClientLog.Write("tray_live_qualification", "version=0.16.0 result=fail type=" + exception.GetType().Name);
                exitCode = 1;
            }
            finally
            {
                // The flag is set in finally, so success, cancellation and failure all end the
                // message loop.
                exitRequested = true;
            }
        });
    }

    public int ExitCode => exitCode;
    protected override void ExitThreadCore()
    {
        // Cancelling before disposal signals a still-running qualification when the loop ends by a
        // route other than the task finishing.
        cancellation.Cancel();
        ClientLog.Write("tray_live_runtime_stopped", "version=0.16.0");
        notifyIcon.Visible = false;
        notifyIcon.Dispose();
        uiTimer.Dispose();
        menu.Dispose();
        cancellation.Dispose();
        base.ExitThreadCore();
    }
    private static string Sanitise(string value)
    {
        string sanitised = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return sanitised.Length <= 240 ? sanitised : sanitised[..240];
    }
}

/*
 * Runs a four-page Windows Forms setup wizard: Welcome, Options, Installing and Finished. The
 * constructor builds a fixed-size shell with a branded sidebar, a content area and a button
 * footer, then creates all four pages up front and hides them. ShowPage switches between them by
 * index and resets titles, step highlighting and button states. Clicking Install runs
 * Program.PerformInstall on a worker thread, feeds its progress into the Installing page, and then
 * fills the Finished page with either the result or the error. The installing flag blocks
 * navigation, cancel and window closing while that work runs, and ExitCode records the outcome for
 * the caller.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DrasaLin.Setup;

internal sealed class InstallerWizardForm : Form
{
    /// <summary>
    /// Dark palette shared by every builder method. Window is the page background, Sidebar and
    /// Input are darker and lighter surfaces, Primary and Secondary are text colours, and Accent
    /// marks the current step and the primary button.
    /// </summary>
    private static readonly Color Window = Color.FromArgb(30, 33, 36);
    private static readonly Color Sidebar = Color.FromArgb(25, 28, 31);
    private static readonly Color Input = Color.FromArgb(43, 48, 54);
    private static readonly Color Border = Color.FromArgb(58, 64, 72);
    private static readonly Color Primary = Color.FromArgb(242, 243, 245);
    private static readonly Color Secondary = Color.FromArgb(181, 186, 193);
    private static readonly Color Accent = Color.FromArgb(213, 164, 106);
    private static readonly Color Success = Color.FromArgb(114, 201, 75);
    private static readonly Color Error = Color.FromArgb(201, 79, 79);

    /// <summary>
    /// The shell's first column and each step label's width (265 − 60 = 205) are both derived from
    /// this, so they stay aligned if it changes.
    /// </summary>
    internal const int SidebarWidth = 265;
    internal const int DefaultWindowWidth = 880;
    private readonly string productVersion;
    private readonly string installRoot;
    private readonly string? previousRelease;
    private readonly Panel pageHost;
    private readonly Label pageTitle;
    private readonly Label pageSubtitle;
    private readonly Label[] stepLabels;
    private readonly Button backButton;
    private readonly Button nextButton;
    private readonly Button cancelButton;
    /// <summary>
    /// These controls are created by the Build*Page methods and handed back through out parameters
    /// in the constructor. The null! initialisers only satisfy nullable analysis until then.
    /// </summary>
    private CheckBox desktopShortcut = null!;
    private CheckBox launchAfterInstall = null!;
    private CheckBox completionLaunch = null!;
    private ProgressBar progressBar = null!;
    private Label progressStage = null!;
    private Label progressDetail = null!;
    private Label completionHeading = null!;
    private Label completionMessage = null!;
    private Label completionLog = null!;
    /// <summary>
    /// Null until an install succeeds. FinishWizard reads it for the application path to launch.
    /// </summary>
    private Program.InstallResult? installResult;
    /// <summary>
    /// True only while BeginInstallAsync is awaiting the install. NextAsync, PreviousPage,
    /// CancelWizard and OnWizardClosing all return early or refuse to act while it is set.
    /// </summary>
    private bool installing;
    private bool completed;
    /// <summary>
    /// Set when the install throws. ShowPage uses it to pick the page-3 title and subtitle, and
    /// FinishWizard uses it to skip launching.
    /// </summary>
    private bool failed;
    /// <summary>
    /// Always kept within 0–3 by ShowPage. It doubles as the index into pageHost.Controls, titles,
    /// subtitles and stepLabels.
    /// </summary>
    private int currentPage;

    /// <summary>
    /// Starts at 2, which stands for closing or cancelling without installing. A successful install
    /// sets it to 0. A failure takes 1, 3, 4 or 5 from DetermineFailureExitCode.
    /// </summary>
    public int ExitCode { get; private set; } = 2;

    public InstallerWizardForm(string version, string managedInstallRoot, string? installedRelease)
    {
        productVersion = version;
        installRoot = managedInstallRoot;
        previousRelease = installedRelease;
        Text = "The DrasaLin Setup";
        // An empty path is used when the process path is unknown.
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? string.Empty);
        // Minimum and maximum equal the client size, so together with FixedDialog the window
        // cannot be resized.
        ClientSize = new Size(DefaultWindowWidth, 540);
        MinimumSize = new Size(DefaultWindowWidth, 540);
        MaximumSize = new Size(DefaultWindowWidth, 540);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        BackColor = Window;
        ForeColor = Primary;

        // Two columns hold the fixed-width sidebar and the remaining content. Two rows hold the
        // page area and a 66-pixel footer for the buttons.
        TableLayoutPanel shell = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, SidebarWidth));
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
        Controls.Add(shell);

        Panel sidebar = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Sidebar,
            Padding = new Padding(22, 24, 22, 22)
        };
        shell.Controls.Add(sidebar, 0, 0);
        // The sidebar spans both rows, so the footer sits only under the content column.
        shell.SetRowSpan(sidebar, 2);

        // Sidebar rows from top to bottom: 150 px hero image, 66 px product name, the step list
        // filling the rest, and 28 px for the version line.
        TableLayoutPanel sidebarStack = new() { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1 };
        sidebarStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
        sidebarStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
        sidebarStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        sidebarStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        sidebar.Controls.Add(sidebarStack);

        PictureBox hero = new()
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            Image = BrandAssets.LoadInstallerHero(),
            Margin = new Padding(8, 0, 8, 8)
        };
        sidebarStack.Controls.Add(hero, 0, 0);

        Label productName = new()
        {
            Dock = DockStyle.Fill,
            Text = "THE BONEYARD\nVOICE",
            TextAlign = ContentAlignment.TopCenter,
            Font = new Font("Segoe UI", 14.5f, FontStyle.Bold),
            ForeColor = Primary
        };
        sidebarStack.Controls.Add(productName, 0, 1);

        FlowLayoutPanel steps = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(2, 18, 0, 0) };
        // Each label's position in this array matches a page index, and ShowPage highlights the
        // label whose index equals currentPage.
        stepLabels =
        [
            StepLabel("1   Welcome"),
            StepLabel("2   Options"),
            StepLabel("3   Installing"),
            StepLabel("4   Finished")
        ];
        steps.Controls.AddRange(stepLabels);
        sidebarStack.Controls.Add(steps, 0, 2);

        Label sidebarVersion = new()
        {
            Dock = DockStyle.Fill,
            Text = "Version " + productVersion,
            ForeColor = Secondary,
            TextAlign = ContentAlignment.MiddleCenter
        };
        sidebarStack.Controls.Add(sidebarVersion, 0, 3);

        Panel content = new() { Dock = DockStyle.Fill, Padding = new Padding(34, 28, 34, 12), BackColor = Window };
        shell.Controls.Add(content, 1, 0);

        // Content rows: title, subtitle, then pageHost filling whatever height is left.
        TableLayoutPanel contentStack = new() { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
        contentStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        contentStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        contentStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        content.Controls.Add(contentStack);

        pageTitle = new Label
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 15.5f, FontStyle.Bold),
            ForeColor = Primary,
            TextAlign = ContentAlignment.MiddleLeft
        };
        contentStack.Controls.Add(pageTitle, 0, 0);

        pageSubtitle = new Label
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = Secondary,
            TextAlign = ContentAlignment.TopLeft
        };
        contentStack.Controls.Add(pageSubtitle, 0, 1);

        pageHost = new Panel { Dock = DockStyle.Fill, BackColor = Window };
        contentStack.Controls.Add(pageHost, 0, 2);

        Panel footer = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(26, 29, 32),
            Padding = new Padding(20, 14, 24, 12)
        };
        shell.Controls.Add(footer, 1, 1);
        FlowLayoutPanel buttons = new() { Dock = DockStyle.Right, AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        footer.Controls.Add(buttons);

        backButton = WizardButton("< Back");
        nextButton = WizardButton("Next >", primary: true);
        cancelButton = WizardButton("Cancel");
        backButton.Click += (_, _) => PreviousPage();
        // The async lambda lets the install await without blocking the UI thread. Exceptions from
        // the install itself are caught inside BeginInstallAsync.
        nextButton.Click += async (_, _) => await NextAsync();
        cancelButton.Click += (_, _) => CancelWizard();
        buttons.Controls.AddRange([backButton, nextButton, cancelButton]);

        Panel welcomePage = BuildWelcomePage();
        // The builders must run after pageHost exists. Each returns its panel and passes back the
        // controls that later steps update.
        Panel optionsPage = BuildOptionsPage(out desktopShortcut, out launchAfterInstall);
        Panel installingPage = BuildInstallingPage(out progressBar, out progressStage, out progressDetail);
        Panel finishedPage = BuildFinishedPage(out completionHeading, out completionMessage, out completionLog, out completionLaunch);

        // The order these are added fixes each page's index in pageHost.Controls. ShowPage relies
        // on that index to match currentPage, so welcome must be 0, options 1, installing 2 and
        // finished 3.
        pageHost.Controls.Add(welcomePage);
        pageHost.Controls.Add(optionsPage);
        pageHost.Controls.Add(installingPage);
        pageHost.Controls.Add(finishedPage);
        // Every page is docked to fill the host and starts hidden, so only the page ShowPage
        // selects is ever visible.
        foreach (Control page in pageHost.Controls)
        {
            page.Dock = DockStyle.Fill;
            page.Visible = false;
        }

        FormClosing += OnWizardClosing;
        AcceptButton = nextButton;
        CancelButton = cancelButton;
        // Showing page 0 also sets the first title, the step highlight and the button states.
        ShowPage(0);
    }

    private Panel BuildWelcomePage()
    {
        Panel page = PagePanel();
        Label body = BodyLabel();
        // A null previousRelease means a fresh install. Otherwise the text describes an upgrade
        // from that release to productVersion.
        body.Text = previousRelease is null
            ? "This wizard will install The DrasaLin on your computer.\n\nSetup uses a managed per-user release directory and verifies every application file before activation.\n\nClose The Isle and any existing DrasaLin window before continuing."
            : "The DrasaLin " + previousRelease + " is currently installed.\n\nSetup will upgrade it to " + productVersion + " while preserving your settings and retaining the previous release for rollback.\n\nClose The Isle before continuing.";
        page.Controls.Add(body);
        return page;
    }

    private Panel BuildOptionsPage(out CheckBox createDesktopShortcut, out CheckBox launch)
    {
        Panel page = PagePanel();
        // Two columns: the location box stretches across the first, and the second is a fixed 105
        // px for the Browse button. Every other row spans both columns.
        TableLayoutPanel stack = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 6,
            Padding = new Padding(0, 4, 0, 0)
        };
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 105));
        page.Controls.Add(stack);

        stack.Controls.Add(FieldLabel("INSTALL LOCATION"), 0, 0);
        // The field label was added without a reference, so it is fetched back from cell (0,0) to
        // give it the two-column span.
        stack.SetColumnSpan(stack.GetControlFromPosition(0, 0), 2);

        TextBox location = new()
        {
            ReadOnly = true,
            Text = installRoot,
            Dock = DockStyle.Fill,
            BackColor = Input,
            ForeColor = Primary,
            BorderStyle = BorderStyle.FixedSingle,
            Margin = new Padding(0, 8, 10, 16)
        };
        Button browse = WizardButton("Browse…");
        browse.Margin = new Padding(0, 8, 0, 16);
        // The location cannot be changed here. Browse only shows an explanatory message, and the
        // read-only text box always shows installRoot.
        browse.Click += (_, _) => MessageBox.Show("This beta uses a managed per-user installation directory so upgrades, credentials, settings and rollback remain reliable.", "Managed install location", MessageBoxButtons.OK, MessageBoxIcon.Information);
        stack.Controls.Add(location, 0, 1);
        stack.Controls.Add(browse, 1, 1);

        Label spaceRequired = new()
        {
            AutoSize = true,
            ForeColor = Secondary,
            Text = BuildDiskSpaceText(),
            Margin = new Padding(0, 0, 0, 15)
        };
        stack.Controls.Add(spaceRequired, 0, 2);
        stack.SetColumnSpan(spaceRequired, 2);

        // Both checkboxes default to checked. BeginInstallAsync reads them into InstallerOptions
        // when Install is clicked.
        createDesktopShortcut = new CheckBox { Text = "Create a desktop shortcut", Checked = true, AutoSize = true, ForeColor = Primary, Margin = new Padding(0, 6, 0, 8) };
        stack.Controls.Add(createDesktopShortcut, 0, 3);
        stack.SetColumnSpan(createDesktopShortcut, 2);

        launch = new CheckBox { Text = "Launch The DrasaLin when setup finishes", Checked = true, AutoSize = true, ForeColor = Primary, Margin = new Padding(0, 4, 0, 8) };
        stack.Controls.Add(launch, 0, 4);
        stack.SetColumnSpan(launch, 2);

        Label rollback = new()
        {
            AutoSize = true,
            MaximumSize = new Size(530, 0),
            ForeColor = Secondary,
            Text = previousRelease is null ? "A future upgrade will retain the immediately previous release for rollback." : "Rollback after this upgrade: " + previousRelease,
            Margin = new Padding(0, 14, 0, 0)
        };
        stack.Controls.Add(rollback, 0, 5);
        stack.SetColumnSpan(rollback, 2);
        return page;
    }

    private Panel BuildInstallingPage(out ProgressBar progress, out Label stage, out Label detail)
    {
        Panel page = PagePanel();
        TableLayoutPanel stack = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            RowCount = 4,
            ColumnCount = 1,
            Padding = new Padding(0, 32, 0, 0)
        };
        page.Controls.Add(stack);

        // The stage label is both a display and the source for the failure exit code.
        // BeginInstallAsync passes its current text to DetermineFailureExitCode when the install
        // throws.
        stage = new Label
        {
            AutoSize = true,
            Text = "Preparing installation…",
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            ForeColor = Primary,
            Margin = new Padding(0, 0, 0, 8)
        };
        stack.Controls.Add(stage, 0, 0);

        detail = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(530, 0),
            Text = "Please wait while Setup installs The DrasaLin.",
            ForeColor = Secondary,
            Margin = new Padding(0, 0, 0, 20)
        };
        stack.Controls.Add(detail, 0, 1);

        // The range is 0–100, which is why reported percentages are clamped before being assigned.
        progress = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            Height = 24,
            Width = 530,
            Style = ProgressBarStyle.Continuous,
            Margin = new Padding(0, 0, 0, 16)
        };
        stack.Controls.Add(progress, 0, 2);

        Label note = new()
        {
            AutoSize = true,
            MaximumSize = new Size(530, 0),
            ForeColor = Secondary,
            Text = "Do not shut down the computer while the active release marker is being updated."
        };
        stack.Controls.Add(note, 0, 3);
        return page;
    }

    private Panel BuildFinishedPage(out Label heading, out Label message, out Label log, out CheckBox launch)
    {
        Panel page = PagePanel();
        TableLayoutPanel stack = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            RowCount = 5,
            ColumnCount = 1,
            Padding = new Padding(0, 16, 0, 0)
        };
        page.Controls.Add(stack);

        // These defaults are placeholders. BeginInstallAsync rewrites the heading, message and log
        // text for both success and failure before page 3 is shown.
        heading = new Label
        {
            AutoSize = true,
            Text = "Installation complete",
            Font = new Font("Segoe UI", 14f, FontStyle.Bold),
            ForeColor = Success,
            Margin = new Padding(0, 0, 0, 12)
        };
        stack.Controls.Add(heading, 0, 0);

        message = BodyLabel();
        message.Margin = new Padding(0, 0, 0, 12);
        stack.Controls.Add(message, 0, 1);

        // This checkbox is separate from the Options-page launch box. Its value is copied from
        // that box on success, and it is unchecked and disabled on failure.
        launch = new CheckBox
        {
            Text = "Launch The DrasaLin",
            Checked = true,
            AutoSize = true,
            ForeColor = Primary,
            Margin = new Padding(0, 8, 0, 14)
        };
        stack.Controls.Add(launch, 0, 2);

        log = new Label { AutoSize = true, MaximumSize = new Size(530, 0), ForeColor = Secondary };
        stack.Controls.Add(log, 0, 3);

        Button openLog = WizardButton("Open installer log");
        openLog.AutoSize = true;
        openLog.Click += (_, _) => OpenInstallerLog();
        stack.Controls.Add(openLog, 0, 4);
        return page;
    }

    /// <summary>
    /// Routes Next by page. Page 0 moves to Options, page 1 starts the install, page 3 finishes,
    /// and page 2 does nothing because the install itself moves on to page 3.
    /// </summary>
    private async Task NextAsync()
    {
        if (installing)
        {
            return;
        }
        if (currentPage == 0)
        {
            ShowPage(1);
            return;
        }
        if (currentPage == 1)
        {
            await BeginInstallAsync();
            return;
        }
        if (currentPage == 3)
        {
            FinishWizard();
        }
    }

    /// <summary>
    /// In practice only Options returns to Welcome. Welcome has no earlier page, Finished cannot go
    /// back, and Installing is left only when the install completes.
    /// </summary>
    private void PreviousPage()
    {
        if (installing || currentPage == 0 || currentPage == 3)
        {
            return;
        }
        ShowPage(currentPage - 1);
    }

    /// <summary>
    /// Runs the install and always lands on page 3. The catch turns any exception into a failure
    /// result shown on that page, and the finally clears installing so Finish becomes usable.
    /// </summary>
    private async Task BeginInstallAsync()
    {
        installing = true;
        failed = false;
        ShowPage(2);
        backButton.Enabled = false;
        nextButton.Enabled = false;
        cancelButton.Enabled = false;
        InstallerLog.Write("setup_started", $"version={productVersion} previous={previousRelease ?? "none"}");

        // Progress<T> is constructed on the UI thread, so its callback runs there and may safely
        // update controls written to from the worker thread's reports.
        Progress<InstallerProgress> progress = new(value =>
        {
            // ProgressBar.Value throws outside Minimum..Maximum, so a report of 105 is shown as
            // 100 and −5 as 0.
            progressBar.Value = Math.Clamp(value.Percent, 0, 100);
            progressStage.Text = value.Stage;
            progressDetail.Text = value.Detail;
        });

        try
        {
            InstallerOptions options = new(
                CreateDesktopShortcut: desktopShortcut.Checked,
                LaunchAfterInstall: launchAfterInstall.Checked);
            // Task.Run keeps the message loop responsive. The await resumes on the UI thread, so
            // the completion controls below are updated there.
            installResult = await Task.Run(() => Program.PerformInstall(null, options, progress));
            completed = true;
            ExitCode = 0;
            // The Finished-page launch choice starts out as whatever the user chose on the Options
            // page.
            completionLaunch.Checked = launchAfterInstall.Checked;
            completionHeading.Text = "The DrasaLin was installed successfully";
            completionHeading.ForeColor = Success;
            completionMessage.Text = "Installed release: " + installResult.ReleaseName + "\n\n"
                + (previousRelease is null
                    ? "The application is ready for first use."
                    : "Your previous release has been retained for rollback.");
            completionLog.Text = "Installer log: " + InstallerLog.PathForDisplay;
            InstallerLog.Write("setup_completed", "release=" + installResult.ReleaseName + " exit_code=0");
        }
        catch (Exception exception)
        {
            failed = true;
            completed = true;
            // The exit code is derived from the stage label as last updated by progress reports.
            // For example, a failure while the stage reads "Extracting payload" gives 3.
            ExitCode = DetermineFailureExitCode(progressStage.Text);
            // A failed install must not offer to launch anything, so the checkbox is both cleared
            // and disabled.
            completionLaunch.Checked = false;
            completionLaunch.Enabled = false;
            completionHeading.Text = "Setup could not complete";
            completionHeading.ForeColor = Error;
            completionMessage.Text = "Stage: " + progressStage.Text + "\n\n"
                + exception.Message + "\n\nThe previous release remains available where rollback was possible.";
            completionLog.Text = "Installer log: " + InstallerLog.PathForDisplay;
            InstallerLog.Write("setup_failed", "type=" + exception.GetType().Name + " exit_code=" + ExitCode);
        }
        finally
        {
            // This must be cleared before ShowPage(3), because ShowPage enables Finish only when
            // installing is false.
            installing = false;
            ShowPage(3);
        }
    }

    /// <summary>
    /// Any index is clamped, so ShowPage(7) shows page 3. Only the host child whose index equals
    /// currentPage is made visible.
    /// </summary>
    private void ShowPage(int page)
    {
        currentPage = Math.Clamp(page, 0, 3);
        for (int index = 0; index < pageHost.Controls.Count; index++)
        {
            pageHost.Controls[index].Visible = index == currentPage;
        }

        // The title and subtitle for the last page depend on failed, so ShowPage(3) must run after
        // failed has been set.
        string[] titles = ["Welcome to The DrasaLin Setup", "Installation options", "Installing The DrasaLin", failed ? "Setup result" : "Completing setup"];
        string[] subtitles =
        [
            "This wizard will guide you through installation and upgrades.",
            "Review the managed install location and shortcut preferences.",
            "Setup is verifying and activating the new release.",
            failed ? "Review the error and installer log before trying again." : "The installation transaction has completed."
        ];
        pageTitle.Text = titles[currentPage];
        pageSubtitle.Text = subtitles[currentPage];
        for (int index = 0; index < stepLabels.Length; index++)
        {
            stepLabels[index].ForeColor = index == currentPage ? Accent : Secondary;
            // A new Font is created for every step label on every page change, bold for the
            // current step only.
            stepLabels[index].Font = new Font("Segoe UI", 9.5f, index == currentPage ? FontStyle.Bold : FontStyle.Regular);
        }

        // Back works only from Options. Cancel is available on pages 0–2 when nothing is
        // installing. Next is enabled whenever no install is running, including on page 2 after
        // the install returns.
        backButton.Enabled = currentPage == 1 && !installing;
        cancelButton.Enabled = !installing && currentPage < 3;
        nextButton.Enabled = !installing;
        nextButton.Text = currentPage switch
        {
            0 => "Next >",
            1 => "Install",
            2 => "Next >",
            3 => "Finish",
            _ => "Next >"
        };
        // AcceptButton is reassigned so Enter keeps triggering Next, Install or Finish as its
        // label changes.
        AcceptButton = nextButton;
    }

    /// <summary>
    /// Cancelling mid-install is ignored. Otherwise ExitCode is reset to 2 and the form closes;
    /// OnWizardClosing then also sees completed false and ExitCode 2, so it writes a setup_closed
    /// entry after setup_cancelled.
    /// </summary>
    private void CancelWizard()
    {
        if (installing)
        {
            return;
        }
        ExitCode = 2;
        InstallerLog.Write("setup_cancelled", "page=" + currentPage + " exit_code=2");
        Close();
    }

    /// <summary>
    /// Launches only after a successful install with the Finished-page box still checked. A launch
    /// exception is logged and reported, but the wizard still closes.
    /// </summary>
    private void FinishWizard()
    {
        if (!failed && completionLaunch.Checked && installResult is not null)
        {
            try
            {
                Program.StartInstalledApplication(installResult.ApplicationPath);
            }
            catch (Exception exception)
            {
                InstallerLog.Write("launch_failed", exception.GetType().Name);
                MessageBox.Show("Installation succeeded, but the application could not be launched automatically. Start it from the desktop or Start menu shortcut.", "The DrasaLin", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        Close();
    }

    /// <summary>
    /// Handles every close path, including the title-bar button and Alt+F4. Closing is refused
    /// while an install runs. A close before any install finished, with ExitCode still 2, is
    /// logged.
    /// </summary>
    private void OnWizardClosing(object? sender, FormClosingEventArgs eventArgs)
    {
        if (installing)
        {
            eventArgs.Cancel = true;
            return;
        }
        if (!completed && ExitCode == 2)
        {
            InstallerLog.Write("setup_closed", "exit_code=2");
        }
    }

    /// <summary>
    /// Maps a stage description to an exit code by case-insensitive substring checks, in order.
    /// Payload, extraction or file validation gives 3, settings gives 4, and activation, Windows
    /// integration or finalising gives 5. Anything else, such as "Preparing installation…", gives
    /// 1. Because the checks run in order, a stage containing both "settings" and "Activating"
    /// returns 4.
    /// </summary>
    internal static int DetermineFailureExitCode(string stage)
    {
        if (stage.Contains("payload", StringComparison.OrdinalIgnoreCase)
            || stage.Contains("Extracting", StringComparison.OrdinalIgnoreCase)
            || stage.Contains("Validating installed files", StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }
        if (stage.Contains("settings", StringComparison.OrdinalIgnoreCase))
        {
            return 4;
        }
        if (stage.Contains("Activating", StringComparison.OrdinalIgnoreCase)
            || stage.Contains("Windows integration", StringComparison.OrdinalIgnoreCase)
            || stage.Contains("Finalising", StringComparison.OrdinalIgnoreCase))
        {
            return 5;
        }
        return 1;
    }

    /// <summary>
    /// Opens the log in Notepad with the path quoted, so paths containing spaces stay one argument.
    /// A missing file or a failure to start Notepad is silently ignored.
    /// </summary>
    private void OpenInstallerLog()
    {
        try
        {
            string path = InstallerLog.PathForDisplay;
            if (!File.Exists(path))
            {
                return;
            }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "notepad.exe",
                Arguments = "\"" + path + "\"",
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reports free space on the drive that holds installRoot. For example, 53,687,091,200 free
    /// bytes divided by 1024³ gives 50.0, shown as "50.0 GB". If the drive cannot be queried, only
    /// the required-space line is returned.
    /// </summary>
    private string BuildDiskSpaceText()
    {
        try
        {
            // If GetPathRoot returns null, the install root itself is passed to DriveInfo.
            DriveInfo drive = new(Path.GetPathRoot(installRoot) ?? installRoot);
            double freeGb = drive.AvailableFreeSpace / 1024d / 1024d / 1024d;
            return "Space required: approximately 150 MB\nSpace available: " + freeGb.ToString("F1") + " GB";
        }
        catch
        {
            return "Space required: approximately 150 MB";
        }
    }

    private static Panel PagePanel()
    {
        return new Panel { BackColor = Window, Padding = new Padding(0, 4, 0, 0) };
    }

    /// <summary>
    /// MaximumSize with a height of 0 lets the label grow downward while wrapping text at 530
    /// pixels wide. The same limit is used by the other wrapping labels on the pages.
    /// </summary>
    private static Label BodyLabel()
    {
        return new Label
        {
            AutoSize = true,
            MaximumSize = new Size(530, 0),
            ForeColor = Secondary,
            Font = new Font("Segoe UI", 10f),
            Location = new Point(0, 12)
        };
    }

    private static Label FieldLabel(string text)
    {
        return new Label { Text = text, AutoSize = true, ForeColor = Secondary, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold) };
    }

    private static Label StepLabel(string text)
    {
        return new Label
        {
            Text = text,
            AutoSize = false,
            Width = SidebarWidth - 60,
            Height = 35,
            ForeColor = Secondary,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0, 0, 0, 2)
        };
    }

    /// <summary>
    /// Primary buttons use the accent background with text in the window colour. The others use the
    /// input colour with light text and a border.
    /// </summary>
    private static Button WizardButton(string text, bool primary = false)
    {
        return new Button
        {
            Text = text,
            AutoSize = false,
            Width = 96,
            Height = 34,
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Accent : Input,
            ForeColor = primary ? Color.FromArgb(30, 33, 36) : Primary,
            Margin = new Padding(8, 0, 0, 0),
            Cursor = Cursors.Hand,
            FlatAppearance = { BorderColor = primary ? Accent : Border, BorderSize = 1 }
        };
    }
}

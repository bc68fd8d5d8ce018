/*
 * Runs a Windows Forms wizard that gathers installation settings into one shared InstallerOptions
 * object and then hands that object to a deployment run. InstallerWizardForm holds an ordered list
 * of WizardPage controls, and every page is bound to the same options instance. A page copies its
 * control values into the options in ValidatePage and refreshes its controls from them in
 * LoadOptions, which ShowPage calls every time the page appears. ShouldShow lets a page drop out
 * depending on the chosen mode, and both navigation directions and the step list skip such pages.
 * Pressing Next on the last page hides the wizard and opens InstallProgressForm, which runs
 * InstallerDeployment on a worker thread and streams its log lines back to the UI thread.
 */
using System.Drawing;
using System.Reflection;
using WinFormsOpenFileDialog = System.Windows.Forms.OpenFileDialog;

namespace TelnoRix.Installer;

internal static class Program
{
    /// <summary>
    /// Windows Forms and the common dialogs, such as the database Browse dialog, need a
    /// single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        // This must run before the first form is constructed, because
        // SetCompatibleTextRenderingDefault throws once any window has been created.
        ApplicationConfiguration.Initialize();
        System.Windows.Forms.Application.Run(new InstallerWizardForm());
    }
}

/// <summary>
/// The startup settings that .NET 6 and later generate for Windows Forms, which net48 lacks.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        // Passing false makes controls that support both renderers draw text with GDI through
        // TextRenderer rather than GDI+.
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class TextBoxExtensions
{
    /// <summary>
    /// This extension block gives every TextBox a settable PlaceholderText, so page code can assign
    /// it as if the property were built in.
    /// </summary>
    extension(System.Windows.Forms.TextBox textBox)
    {
        /// <summary>
        /// TextBox.PlaceholderText is missing from net48 and Mono, so the hint shows as the box's
        /// tooltip instead.
        /// </summary>
        public string PlaceholderText
        {
            // Each assignment creates a ToolTip bound to this box. ShowAlways makes the hint
            // appear even when the form is not the active window.
            set => new System.Windows.Forms.ToolTip { ShowAlways = true }.SetToolTip(textBox, value);
        }
    }
}

/// <summary>
/// These colours form the shared palette for the wizard and progress windows. Pages and StyleButton
/// read these fields rather than literal colours, so both windows match.
/// </summary>
internal static class InstallerTheme
{
    public static readonly Color Header = Color.FromArgb(12, 18, 44);
    public static readonly Color HeaderMuted = Color.FromArgb(192, 205, 235);
    public static readonly Color Navigation = Color.FromArgb(17, 24, 55);
    public static readonly Color NavigationMuted = Color.FromArgb(184, 194, 218);
    public static readonly Color Surface = Color.FromArgb(248, 250, 253);
    public static readonly Color AppBackground = Color.FromArgb(239, 243, 249);
    public static readonly Color Text = Color.FromArgb(20, 28, 48);
    public static readonly Color Label = Color.FromArgb(61, 72, 101);
    public static readonly Color Muted = Color.FromArgb(96, 110, 137);
    public static readonly Color Border = Color.FromArgb(197, 207, 224);
    public static readonly Color Accent = Color.FromArgb(89, 96, 238);
    public static readonly Color AccentHover = Color.FromArgb(72, 80, 218);
}

internal static class InstallerAssets
{
    /// <summary>
    /// Returns the icon associated with the running executable, or null when extraction throws.
    /// Callers must therefore accept a missing icon.
    /// </summary>
    public static Icon? LoadIcon()
    {
        try
        {
            return Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
        }
        catch
        {
            return null;
        }
    }

    public static Image LoadLogo()
    {
        // The resource name must match the embedded manifest name exactly. When no resource is
        // found, a 96x96 accent-coloured placeholder is drawn instead.
        // The stream stays open, because the bitmap reads from it for as long as it lives.
        var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("telnorix-logo.png");
        if (stream is not null) return new Bitmap(stream);

        // The fallback bitmap is returned to the caller, so only the Graphics, font and brush used
        // to draw it are disposed here.
        var fallback = new Bitmap(96, 96);
        using var graphics = Graphics.FromImage(fallback);
        graphics.Clear(InstallerTheme.Accent);
        using var font = new Font("Segoe UI Semibold", 24, FontStyle.Bold);
        using var brush = new SolidBrush(Color.White);
        // The text goes at a fixed offset rather than a measured one. Changing the font size or
        // the bitmap size means this offset must change with it.
        graphics.DrawString("S", font, brush, 30, 23);
        return fallback;
    }
}

/// <summary>
/// The main wizard window has a header across the top, a footer with the navigation buttons at the
/// bottom, and a two-column body. The body shows the step list on the left and the current page on
/// the right. _pageIndex is the only navigation state, and every move goes through ShowPage, so the
/// page, the buttons and the step list stay in step with it.
/// </summary>
internal sealed class InstallerWizardForm : System.Windows.Forms.Form
{
    /// <summary>
    /// One options instance is created here and passed to every page and to the progress form.
    /// Values a page writes are therefore what later pages, the summary and the deployment read.
    /// </summary>
    private readonly InstallerOptions _options = InstallerOptions.CreateDefault();
    private readonly List<WizardPage> _pages = new();
    private readonly System.Windows.Forms.Panel _content = new()
    {
        Dock = System.Windows.Forms.DockStyle.Fill,
        BackColor = InstallerTheme.Surface,
        Padding = new System.Windows.Forms.Padding(22, 18, 22, 18)
    };
    private readonly System.Windows.Forms.FlowLayoutPanel _steps = new()
    {
        Dock = System.Windows.Forms.DockStyle.Fill,
        FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
        WrapContents = false,
        Padding = new System.Windows.Forms.Padding(14, 18, 14, 14),
        BackColor = InstallerTheme.Navigation
    };
    private readonly System.Windows.Forms.Button _backButton = new() { Text = "Back", Width = 90 };
    private readonly System.Windows.Forms.Button _nextButton = new() { Text = "Next", Width = 90 };
    private readonly System.Windows.Forms.Button _cancelButton = new() { Text = "Cancel", Width = 90 };
    /// <summary>
    /// This is an index into _pages for the page now shown. It counts hidden pages too, so it can
    /// differ from the step number in the navigation list.
    /// </summary>
    private int _pageIndex;

    public InstallerWizardForm()
    {
        Text = "TelnoRix Installer";
        Icon = InstallerAssets.LoadIcon();
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        MinimumSize = new Size(760, 520);
        Size = new Size(820, 560);
        Font = new Font("Segoe UI", 9F);
        BackColor = InstallerTheme.AppBackground;

        var footer = new System.Windows.Forms.FlowLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Bottom,
            FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft,
            Height = 56,
            Padding = new System.Windows.Forms.Padding(14, 11, 14, 10),
            WrapContents = false,
            BackColor = InstallerTheme.Surface
        };
        StyleButton(_backButton, false);
        StyleButton(_nextButton, true);
        StyleButton(_cancelButton, false);

        var body = new System.Windows.Forms.TableLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Fill,
            BackColor = InstallerTheme.AppBackground,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new System.Windows.Forms.Padding(0)
        };
        // The step-list column is fixed at 185 pixels, and the page column takes all remaining
        // width.
        body.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 185));
        body.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
        body.Controls.Add(_steps, 0, 0);
        body.Controls.Add(_content, 1, 0);
        // With RightToLeft flow the first control added sits at the right edge. Adding them in
        // this order shows Back, Next and Cancel from left to right.
        footer.Controls.AddRange([_cancelButton, _nextButton, _backButton]);
        // Controls added later sit further back in the z-order and are docked first. The header
        // and footer therefore claim their edges before the Fill body takes the space between
        // them, and reordering these three lines changes the layout.
        Controls.Add(body);
        Controls.Add(footer);
        Controls.Add(CreateHeader());

        _cancelButton.Click += (_, _) => Close();
        _backButton.Click += (_, _) => MovePage(-1);
        _nextButton.Click += (_, _) => NextOrInstall();
        // The pages must exist before ShowPage(0), which indexes _pages.
        BuildPages();
        ShowPage(0);
    }

    /// <summary>
    /// List order is wizard order. MovePage never skips the first and last entries, and ShowPage
    /// relabels Next as Install on the last one. ModePage and SummaryPage must therefore stay at
    /// the two ends.
    /// </summary>
    private void BuildPages()
    {
        _pages.Add(new ModePage(_options));
        _pages.Add(new IisPage(_options));
        _pages.Add(new UninstallOptionsPage(_options));
        _pages.Add(new AppPoolPage(_options));
        _pages.Add(new LdapPage(_options));
        _pages.Add(new EmailPage(_options));
        _pages.Add(new DatabasePage(_options));
        _pages.Add(new SummaryPage(_options));
    }

    /// <summary>
    /// Back calls this with offset -1. The current page must validate first, which also writes its
    /// values into the options. A page with invalid input therefore blocks moving backwards as well
    /// as forwards.
    /// </summary>
    private void MovePage(int offset)
    {
        if (!_pages[_pageIndex].ValidatePage(out var message))
        {
            System.Windows.Forms.MessageBox.Show(this, message, "TelnoRix Installer", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return;
        }
        var next = _pageIndex;
        // Steps in the given direction, clamping to the list bounds, until it reaches a page whose
        // ShouldShow is true, or the first or last page, which are accepted without asking.
        // Example: in Upgrade mode, going back from SummaryPage (7) passes over 6, 5, 4 and 3,
        // which are shown only for Clean, and 2, which is shown only for Uninstall, then stops at
        // 1, the IIS page.
        do
        {
            next = Math.Clamp(next + offset, 0, _pages.Count - 1);
        }
        while (next > 0 && next < _pages.Count - 1 && !_pages[next].ShouldShow(_options));

        ShowPage(next);
    }

    /// <summary>
    /// Validates and stores the current page, then moves to the next page whose ShouldShow is true.
    /// SummaryPage keeps the base ShouldShow, which returns true, so FindNextVisiblePage returns
    /// _pages.Count only while the summary itself is showing. That result is what starts the
    /// installation.
    /// </summary>
    private void NextOrInstall()
    {
        if (!_pages[_pageIndex].ValidatePage(out var message))
        {
            System.Windows.Forms.MessageBox.Show(this, message, "TelnoRix Installer", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            return;
        }

        var next = FindNextVisiblePage(_pageIndex);
        if (next < _pages.Count)
        {
            ShowPage(next);
            return;
        }

        // The wizard hides while the progress dialog is modal and closes once the dialog returns,
        // which ends Application.Run and with it the program. The using declaration disposes the
        // progress form after ShowDialog returns.
        using var progress = new InstallProgressForm(_options);
        Hide();
        progress.ShowDialog(this);
        Close();
    }

    /// <summary>
    /// Each page refreshes its controls from the shared options every time it appears, not just the
    /// first time. The step list is rebuilt because a mode chosen since the last change may have
    /// hidden or revealed pages.
    /// </summary>
    private void ShowPage(int index)
    {
        _pageIndex = index;
        // Clear only detaches the previous page. It stays in _pages and keeps its control state
        // for when it is shown again.
        _content.Controls.Clear();
        _content.Controls.Add(_pages[index]);
        _pages[index].Dock = System.Windows.Forms.DockStyle.Fill;
        // LoadOptions runs after the page is placed in the content panel and docked.
        _pages[index].LoadOptions();
        _backButton.Enabled = index > 0;
        _nextButton.Text = index == _pages.Count - 1 ? "Install" : "Next";
        RenderSteps();
    }

    /// <summary>
    /// Returns the index of the first later page whose ShouldShow is true, or _pages.Count when no
    /// such page is left.
    /// </summary>
    private int FindNextVisiblePage(int currentIndex)
    {
        for (var i = currentIndex + 1; i < _pages.Count; i++)
        {
            if (_pages[i].ShouldShow(_options)) return i;
        }
        return _pages.Count;
    }

    private static System.Windows.Forms.Control CreateHeader()
    {
        // The banner's children use absolute positions, so its 78-pixel height bounds the logo,
        // title and subtitle placed inside it.
        var header = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Top, Height = 78, BackColor = InstallerTheme.Header };
        // Zoom scales the logo, including the 96x96 fallback, into the 48x48 box while keeping its
        // aspect ratio.
        var icon = new System.Windows.Forms.PictureBox
        {
            Image = InstallerAssets.LoadLogo(),
            SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom,
            Location = new Point(18, 14),
            Size = new Size(48, 48),
            BackColor = Color.Transparent
        };
        var title = new System.Windows.Forms.Label { AutoSize = false, Location = new Point(78, 14), Size = new Size(520, 28), ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold), Text = "TelnoRix Deployment Wizard" };
        var subtitle = new System.Windows.Forms.Label { AutoSize = false, Location = new Point(80, 43), Size = new Size(600, 22), ForeColor = InstallerTheme.HeaderMuted, Font = new Font("Segoe UI", 9F), Text = "Install, upgrade, or remove TelnoRix with guided IIS configuration." };
        header.Controls.Add(icon);
        header.Controls.Add(title);
        header.Controls.Add(subtitle);
        return header;
    }

    /// <summary>
    /// Rebuilds the step list from scratch on every page change. Only pages whose ShouldShow is
    /// true get a label and a number, so the numbers stay consecutive when pages are skipped.
    /// Example: in Upgrade mode on the summary, only pages 0, 1 and 7 are listed, as "OK  Install
    /// mode", "OK  IIS" and an active "3  Summary".
    /// </summary>
    private void RenderSteps()
    {
        // Layout is suspended, so removing and adding labels causes one layout pass at
        // ResumeLayout instead of one pass per control.
        _steps.SuspendLayout();
        var oldLabels = _steps.Controls.Cast<System.Windows.Forms.Control>().ToList();
        _steps.Controls.Clear();
        // Each label below gets its own Font object, so the old font is disposed with its label
        // once the label is detached.
        foreach (var oldLabel in oldLabels)
        {
            oldLabel.Font.Dispose();
            oldLabel.Dispose();
        }
        var stepNumber = 1;
        for (var i = 0; i < _pages.Count; i++)
        {
            var page = _pages[i];
            if (!page.ShouldShow(_options)) continue;
            var active = i == _pageIndex;
            // Completion is judged by list position alone. It does not reflect whether the page
            // was ever shown or validated.
            var complete = i < _pageIndex;
            var label = new System.Windows.Forms.Label
            {
                AutoSize = false,
                Width = 154,
                Height = 38,
                Text = $"{(complete ? "OK" : stepNumber.ToString())}  {page.StepTitle}",
                Font = new Font("Segoe UI Semibold", 9F, active ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = active ? Color.White : InstallerTheme.NavigationMuted,
                BackColor = active ? InstallerTheme.Accent : InstallerTheme.Navigation,
                Padding = new System.Windows.Forms.Padding(10, 8, 8, 6),
                Margin = new System.Windows.Forms.Padding(0, 0, 0, 6)
            };
            _steps.Controls.Add(label);
            stepNumber++;
        }
        _steps.ResumeLayout();
    }

    /// <summary>
    /// InstallProgressForm shares this method. Each call assigns a new Font to the button. A
    /// primary button gets an accent fill with white text; any other gets the surface colour with a
    /// border.
    /// </summary>
    internal static void StyleButton(System.Windows.Forms.Button button, bool primary)
    {
        button.Height = 32;
        button.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        button.Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold);
        button.Cursor = System.Windows.Forms.Cursors.Hand;
        button.BackColor = primary ? InstallerTheme.Accent : InstallerTheme.Surface;
        button.ForeColor = primary ? Color.White : InstallerTheme.Text;
        button.FlatAppearance.BorderColor = primary ? InstallerTheme.Accent : InstallerTheme.Border;
        button.FlatAppearance.MouseOverBackColor = primary ? InstallerTheme.AccentHover : InstallerTheme.AppBackground;
    }
}

/// <summary>
/// This is the base for every wizard page. It builds the heading and description, offers a shared
/// two-column form layout, and defines the hooks the wizard calls. Those hooks are LoadOptions when
/// the page is shown, ValidatePage before any move away from it, and ShouldShow to decide whether
/// it takes part for the current options.
/// </summary>
internal abstract class WizardPage : System.Windows.Forms.UserControl
{
    public string StepTitle { get; }

    protected WizardPage(string title, string description)
    {
        // StepTitle is the short label used in the navigation list. The four long titles listed
        // here are shortened, and any other title is used unchanged.
        StepTitle = title switch
        {
            "IIS and folders" => "IIS",
            "Application pool identity" => "App Pool",
            "Email alerts" => "Email",
            "Ready to install" => "Summary",
            _ => title
        };
        BackColor = InstallerTheme.Surface;
        Padding = new System.Windows.Forms.Padding(0);

        var heading = new System.Windows.Forms.Label { AutoSize = false, Dock = System.Windows.Forms.DockStyle.Top, Height = 30, ForeColor = InstallerTheme.Text, Font = new Font("Segoe UI Semibold", 14F, FontStyle.Bold), Text = title };
        var label = new System.Windows.Forms.Label { AutoSize = false, Dock = System.Windows.Forms.DockStyle.Top, Height = 42, ForeColor = InstallerTheme.Muted, Font = new Font("Segoe UI", 9F), Text = description };
        // The description is added before the heading, and both dock Top. The heading, added later
        // and so further back in the z-order, docks first and ends up above the description.
        Controls.Add(label);
        Controls.Add(heading);
    }

    /// <summary>
    /// The content that a page adds after the heading and description goes to the back of the
    /// z-order, so it docks last and sits below them.
    /// </summary>
    protected override void OnControlAdded(System.Windows.Forms.ControlEventArgs e)
    {
        base.OnControlAdded(e);
        // During the constructor's two adds, Count is 1 and then 2, so only controls added after
        // that are moved. Each one goes to index 0, and several such controls therefore dock top
        // to bottom in the order they were added.
        if (Controls.Count > 2) Controls.SetChildIndex(e.Control, 0);
    }

    /// <summary>
    /// ShowPage calls this each time the page is shown. Overrides copy the shared option values
    /// into the page's controls.
    /// </summary>
    public virtual void LoadOptions()
    {
    }

    /// <summary>
    /// Navigation and the step list both ask this. A page returning false is skipped and gets no
    /// step number, though MovePage never asks the first or last page.
    /// </summary>
    public virtual bool ShouldShow(InstallerOptions options) => true;

    /// <summary>
    /// The wizard calls this before every move, forward or back. Overrides write their control
    /// values into the options, then return false with a message to keep the page open.
    /// </summary>
    public virtual bool ValidatePage(out string message)
    {
        message = string.Empty;
        return true;
    }

    protected static System.Windows.Forms.TextBox TextBox(string text = "", bool password = false) => new() { Text = text, Width = 360, Height = 30, UseSystemPasswordChar = password, BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle };

    protected static System.Windows.Forms.Label Label(string text) =>
        new() { Text = text, AutoSize = true, ForeColor = InstallerTheme.Label, Margin = new System.Windows.Forms.Padding(3, 8, 3, 3) };

    /// <summary>
    /// The table is Top-docked and AutoSize, so it grows with its rows. Labels go in a fixed
    /// 180-pixel column and controls fill the rest, and the 18-pixel top padding separates the
    /// table from the description.
    /// </summary>
    protected static System.Windows.Forms.TableLayoutPanel FormTable()
    {
        var table = new System.Windows.Forms.TableLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            Padding = new System.Windows.Forms.Padding(0, 18, 0, 0)
        };
        table.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 180));
        table.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100));
        return table;
    }

    /// <summary>
    /// RowCount doubles as the next free row index. A new table has RowCount 0, so the first call
    /// places its pair in row 0 and leaves RowCount at 1.
    /// </summary>
    protected static void AddRow(System.Windows.Forms.TableLayoutPanel table, string label, System.Windows.Forms.Control control)
    {
        table.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        table.Controls.Add(Label(label), 0, table.RowCount);
        table.Controls.Add(control, 1, table.RowCount);
        table.RowCount++;
    }

    protected static void AddFullWidthRow(System.Windows.Forms.TableLayoutPanel table, System.Windows.Forms.Control control)
    {
        table.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        // This uses the same row bookkeeping as AddRow, except that the control starts in column 0
        // and spans both columns.
        table.Controls.Add(control, 0, table.RowCount);
        table.SetColumnSpan(control, 2);
        table.RowCount++;
    }

}

/// <summary>
/// The radio buttons write the mode straight into the options as they change, rather than in
/// ValidatePage. The mode is therefore already set when the wizard evaluates ShouldShow for the
/// pages that follow.
/// </summary>
internal sealed class ModePage : WizardPage
{
    private readonly InstallerOptions _options;
    private readonly System.Windows.Forms.RadioButton _clean = new() { Text = "Clean installation", AutoSize = true, Checked = true };
    private readonly System.Windows.Forms.RadioButton _upgrade = new() { Text = "Upgrade existing installation", AutoSize = true };
    private readonly System.Windows.Forms.RadioButton _uninstall = new() { Text = "Uninstall TelnoRix", AutoSize = true };
    /// <summary>
    /// This flag makes detection on first show run only once. Returning to the page later leaves
    /// the user's choice alone.
    /// </summary>
    private bool _initialized;

    public ModePage(InstallerOptions options) : base("Install mode", "Choose whether this server is getting TelnoRix for the first time, an upgrade, or a controlled uninstall.")
    {
        _options = options;
        var table = FormTable();
        AddRow(table, "Mode", Stack(_clean, _upgrade, _uninstall));
        Controls.Add(table);
        _clean.CheckedChanged += (_, _) =>
        {
            // Choosing Clean changes only the mode. Values already copied from a detected install
            // stay in the options.
            if (_clean.Checked) _options.Mode = InstallMode.Clean;
        };
        _upgrade.CheckedChanged += (_, _) =>
        {
            if (_upgrade.Checked)
            {
                _options.Mode = InstallMode.Upgrade;
                // Upgrade and Uninstall rerun discovery each time they are chosen. They overwrite
                // the path, site, pool and port, and the scripts directory too when discovery
                // supplies one.
                ApplyExistingInstall();
            }
        };
        _uninstall.CheckedChanged += (_, _) =>
        {
            if (_uninstall.Checked)
            {
                _options.Mode = InstallMode.Uninstall;
                ApplyExistingInstall();
            }
        };
    }

    public override void LoadOptions()
    {
        if (_initialized) return;
        _initialized = true;
        // On first show, a detected install fills the options and preselects Upgrade. Setting
        // Checked raises CheckedChanged, whose handler sets the mode and runs discovery a second
        // time.
        var discovered = InstallerDiscovery.FindExistingInstall();
        if (!discovered.IsDetected) return;
        ApplyExistingInstall(discovered);
        _upgrade.Checked = true;
    }

    private void ApplyExistingInstall() => ApplyExistingInstall(InstallerDiscovery.FindExistingInstall());

    private void ApplyExistingInstall(ExistingInstall discovered)
    {
        if (!discovered.IsDetected) return;
        _options.InstallPath = discovered.InstallPath;
        _options.SiteName = discovered.SiteName;
        _options.AppPoolName = discovered.AppPoolName;
        _options.HttpPort = discovered.HttpPort;
        // The scripts directory from the options is kept when discovery reports it empty or
        // whitespace. The other four values are copied whatever they hold.
        if (!string.IsNullOrWhiteSpace(discovered.ScriptsDirectory)) _options.ScriptsDirectory = discovered.ScriptsDirectory;
    }

    /// <summary>
    /// Putting the radio buttons in one panel makes them a single mutually exclusive group and lets
    /// them share one table cell.
    /// </summary>
    private static System.Windows.Forms.Control Stack(params System.Windows.Forms.Control[] controls)
    {
        var panel = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true, FlowDirection = System.Windows.Forms.FlowDirection.TopDown };
        panel.Controls.AddRange(controls);
        return panel;
    }
}

internal sealed class IisPage : WizardPage
{
    private readonly InstallerOptions _options;
    private readonly System.Windows.Forms.TextBox _installPath;
    private readonly System.Windows.Forms.TextBox _siteName;
    private readonly System.Windows.Forms.TextBox _appPoolName;
    private readonly System.Windows.Forms.NumericUpDown _httpPort = new() { Minimum = 1, Maximum = 65535, Width = 120 };
    private readonly System.Windows.Forms.TextBox _scriptsDirectory;
    private readonly System.Windows.Forms.Label _upgradeHint = new()
    {
        AutoSize = false,
        Dock = System.Windows.Forms.DockStyle.Fill,
        Height = 54,
        Text = "Upgrade mode uses these detected installation values and preserves appsettings.json, web.config, database, logs, branding, LDAP, Exchange, and the current IIS app-pool identity.",
        ForeColor = InstallerTheme.Muted,
        BackColor = Color.FromArgb(244, 247, 252),
        BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle,
        Padding = new System.Windows.Forms.Padding(12, 8, 12, 8)
    };

    public IisPage(InstallerOptions options) : base("IIS and folders", "The installer configures IIS, the application pool, folders, permissions, and the TelnoRix script directory.")
    {
        _options = options;
        _installPath = TextBox(_options.InstallPath);
        _siteName = TextBox(_options.SiteName);
        _appPoolName = TextBox(_options.AppPoolName);
        _scriptsDirectory = TextBox(_options.ScriptsDirectory);
        // Starts at 443 when IsTcpPortInUse reports that port free, and at 1705 otherwise.
        _httpPort.Value = InstallerDiscovery.IsTcpPortInUse(443) ? 1705 : 443;

        var table = FormTable();
        AddRow(table, "Install path", _installPath);
        AddRow(table, "IIS site name", _siteName);
        AddRow(table, "Application pool name", _appPoolName);
        AddRow(table, "HTTP port", _httpPort);
        AddRow(table, "Scripts directory", _scriptsDirectory);
        AddFullWidthRow(table, _upgradeHint);
        Controls.Add(table);
    }

    public override void LoadOptions()
    {
        _installPath.Text = _options.InstallPath;
        _siteName.Text = _options.SiteName;
        _appPoolName.Text = _options.AppPoolName;
        _scriptsDirectory.Text = _options.ScriptsDirectory;
        // NumericUpDown throws when Value falls outside Minimum to Maximum, so the stored port is
        // clamped first. An options port of 0 shows as 1, and 70000 shows as 65535.
        _httpPort.Value = Math.Clamp(_options.HttpPort, (int)_httpPort.Minimum, (int)_httpPort.Maximum);

        // In Upgrade mode the detected values are shown read-only with the hint. ValidatePage
        // still copies them back into the options unchanged.
        var upgrade = _options.Mode == InstallMode.Upgrade;
        _installPath.ReadOnly = upgrade;
        _siteName.ReadOnly = upgrade;
        _appPoolName.ReadOnly = upgrade;
        _scriptsDirectory.ReadOnly = upgrade;
        _httpPort.Enabled = !upgrade;
        _upgradeHint.Visible = upgrade;
    }

    /// <summary>
    /// Trimmed values are stored before they are checked, so the options hold the trimmed text even
    /// when validation fails. The port needs no check because the control limits it to 1 through
    /// 65535.
    /// </summary>
    public override bool ValidatePage(out string message)
    {
        _options.InstallPath = _installPath.Text.Trim();
        _options.SiteName = _siteName.Text.Trim();
        _options.AppPoolName = _appPoolName.Text.Trim();
        _options.HttpPort = (int)_httpPort.Value;
        _options.ScriptsDirectory = _scriptsDirectory.Text.Trim();

        if (string.IsNullOrWhiteSpace(_options.InstallPath) || string.IsNullOrWhiteSpace(_options.SiteName) || string.IsNullOrWhiteSpace(_options.AppPoolName) || string.IsNullOrWhiteSpace(_options.ScriptsDirectory))
        {
            message = "Install path, site name, app pool name, and scripts directory are required.";
            return false;
        }

        message = string.Empty;
        return true;
    }

    /// <summary>
    /// The page is shown for every mode except Uninstall. In Uninstall mode it is shown only when
    /// discovery finds an existing install, and discovery runs again on every call, including each
    /// step-list rebuild.
    /// </summary>
    public override bool ShouldShow(InstallerOptions options) => options.Mode != InstallMode.Uninstall || InstallerDiscovery.FindExistingInstall().IsDetected;
}

internal sealed class UninstallOptionsPage : WizardPage
{
    private const string ConfirmationText = "DELETE TELNORIX";
    private readonly InstallerOptions _options;
    private readonly System.Windows.Forms.RadioButton _backup = new() { Text = "Keep a safety backup before uninstalling (recommended)", AutoSize = true, Checked = true };
    private readonly System.Windows.Forms.RadioButton _completeRemoval = new() { Text = "Complete removal - delete TelnoRix files without creating a backup", AutoSize = true };
    private readonly System.Windows.Forms.CheckBox _removeExistingBackups = new() { Text = "Also remove existing TelnoRix backup folders", AutoSize = true, Enabled = false };
    private readonly System.Windows.Forms.TextBox _confirmation = TextBox();
    private readonly System.Windows.Forms.Label _warning = new()
    {
        AutoSize = false,
        Dock = System.Windows.Forms.DockStyle.Fill,
        Height = 74,
        Text = "Warning: complete removal is irreversible. It deletes the IIS application files and can remove scripts and existing backups. The SQLite database will not be recoverable unless you already copied it elsewhere.",
        ForeColor = Color.FromArgb(150, 55, 25),
        BackColor = Color.FromArgb(255, 242, 219),
        Padding = new System.Windows.Forms.Padding(10)
    };

    public UninstallOptionsPage(InstallerOptions options) : base("Uninstall behavior", "By default, TelnoRix creates a safety backup before removing IIS resources and application files.")
    {
        _options = options;
        // The confirmation box starts disabled because backup is the initial choice.
        _confirmation.Enabled = false;
        _confirmation.PlaceholderText = "Type DELETE TELNORIX to confirm complete removal";

        var table = FormTable();
        AddRow(table, "Default behavior", _backup);
        AddRow(table, "Danger zone", _completeRemoval);
        AddRow(table, "", _removeExistingBackups);
        AddRow(table, "", _warning);
        AddRow(table, "Confirmation", _confirmation);
        Controls.Add(table);

        // Switching radio buttons raises CheckedChanged on both of them, so either handler is
        // enough to resync the dependent controls.
        _backup.CheckedChanged += (_, _) => SyncState();
        _completeRemoval.CheckedChanged += (_, _) => SyncState();
        SyncState();
    }

    /// <summary>
    /// This page takes part only in Uninstall mode.
    /// </summary>
    public override bool ShouldShow(InstallerOptions options) => options.Mode == InstallMode.Uninstall;

    public override bool ValidatePage(out string message)
    {
        // Complete removal sets three flags together: no backup, delete the scripts directory, and
        // delete existing backup roots, the last only when its box is also ticked. The flags are
        // written before the confirmation check, so they hold the latest choice even when the page
        // refuses to move.
        _options.UninstallNoBackup = _completeRemoval.Checked;
        _options.UninstallRemoveScriptsDirectory = _completeRemoval.Checked;
        _options.UninstallRemoveBackupRoot = _completeRemoval.Checked && _removeExistingBackups.Checked;

        // The typed text must equal the confirmation constant after trimming, using an ordinal,
        // case-sensitive comparison. For example, "delete telnorix" is rejected, while " DELETE
        // TELNORIX " is accepted.
        if (_completeRemoval.Checked && !_confirmation.Text.Trim().Equals(ConfirmationText, StringComparison.Ordinal))
        {
            message = "Complete removal requires typing DELETE TELNORIX exactly.";
            return false;
        }

        message = string.Empty;
        return true;
    }

    /// <summary>
    /// The confirmation box and the extra checkbox are usable only while complete removal is
    /// selected. Switching back to backup clears any typed confirmation and unticks the box.
    /// </summary>
    private void SyncState()
    {
        _confirmation.Enabled = _completeRemoval.Checked;
        _removeExistingBackups.Enabled = _completeRemoval.Checked;
        if (!_completeRemoval.Checked)
        {
            _confirmation.Clear();
            _removeExistingBackups.Checked = false;
        }
    }
}

internal sealed class AppPoolPage : WizardPage
{
    private readonly InstallerOptions _options;
    private readonly System.Windows.Forms.RadioButton _builtIn = new() { Text = "Built-in ApplicationPoolIdentity (recommended)", AutoSize = true, Checked = true };
    private readonly System.Windows.Forms.RadioButton _custom = new() { Text = "Custom account", AutoSize = true };
    private readonly System.Windows.Forms.TextBox _userName = TextBox();
    private readonly System.Windows.Forms.TextBox _password = TextBox(password: true);

    public AppPoolPage(InstallerOptions options) : base("Application pool identity", "The IIS application pool runs TelnoRix under this identity, which also gets modify rights on the TelnoRix folders.")
    {
        _options = options;
        var table = FormTable();
        AddRow(table, "Identity", _builtIn);
        AddRow(table, "", _custom);
        AddRow(table, "User name", _userName);
        AddRow(table, "Password", _password);
        Controls.Add(table);
        _custom.CheckedChanged += (_, _) => SyncState();
    }

    /// <summary>
    /// Restores the identity choice from the options each time the page is shown. Checking one
    /// radio button unchecks the other, and SyncState then enables the account fields only for a
    /// custom account.
    /// </summary>
    public override void LoadOptions()
    {
        _custom.Checked = _options.UseCustomAppPoolIdentity;
        _builtIn.Checked = !_options.UseCustomAppPoolIdentity;
        _userName.Text = _options.AppPoolUserName;
        _password.Text = _options.AppPoolPassword;
        SyncState();
    }

    /// <summary>
    /// This page takes part only in a clean installation.
    /// </summary>
    public override bool ShouldShow(InstallerOptions options) => options.Mode == InstallMode.Clean;

    public override bool ValidatePage(out string message)
    {
        _options.UseCustomAppPoolIdentity = _custom.Checked;
        _options.AppPoolUserName = _userName.Text.Trim();
        // The password is kept exactly as typed, unlike the trimmed user name. It is rejected only
        // when empty, so a password made of spaces passes.
        _options.AppPoolPassword = _password.Text;
        if (_custom.Checked && (string.IsNullOrWhiteSpace(_options.AppPoolUserName) || string.IsNullOrEmpty(_options.AppPoolPassword)))
        {
            message = "A custom account needs a user name and a password.";
            return false;
        }

        message = string.Empty;
        return true;
    }

    private void SyncState()
    {
        _userName.Enabled = _custom.Checked;
        _password.Enabled = _custom.Checked;
    }
}

internal sealed class LdapPage : WizardPage
{
    private readonly InstallerOptions _options;
    private readonly System.Windows.Forms.CheckBox _enabled = new() { Text = "Use LDAP sign-in", AutoSize = true };
    private readonly System.Windows.Forms.TextBox _server = TextBox();
    private readonly System.Windows.Forms.NumericUpDown _port = new() { Minimum = 1, Maximum = 65535, Width = 120 };
    private readonly System.Windows.Forms.TextBox _baseDn = TextBox();

    public LdapPage(InstallerOptions options) : base("LDAP", "Optionally let users sign in to TelnoRix with their directory accounts.")
    {
        _options = options;
        var table = FormTable();
        AddRow(table, "Sign-in", _enabled);
        AddRow(table, "LDAP server", _server);
        AddRow(table, "Port", _port);
        AddRow(table, "Base DN", _baseDn);
        Controls.Add(table);
    }

    public override void LoadOptions()
    {
        _enabled.Checked = _options.UseLdap;
        _server.Text = _options.LdapServer;
        // The stored port is clamped into the control's range before assignment, because an
        // out-of-range Value throws.
        _port.Value = Math.Clamp(_options.LdapPort, (int)_port.Minimum, (int)_port.Maximum);
        _baseDn.Text = _options.LdapBaseDn;
    }

    public override bool ShouldShow(InstallerOptions options) => options.Mode == InstallMode.Clean;

    /// <summary>
    /// Values are stored even when LDAP sign-in is off. The server and base DN are required only
    /// when it is on.
    /// </summary>
    public override bool ValidatePage(out string message)
    {
        _options.UseLdap = _enabled.Checked;
        _options.LdapServer = _server.Text.Trim();
        _options.LdapPort = (int)_port.Value;
        _options.LdapBaseDn = _baseDn.Text.Trim();
        if (_options.UseLdap && (string.IsNullOrWhiteSpace(_options.LdapServer) || string.IsNullOrWhiteSpace(_options.LdapBaseDn)))
        {
            message = "LDAP sign-in needs a server and a base DN.";
            return false;
        }

        message = string.Empty;
        return true;
    }
}

internal sealed class EmailPage : WizardPage
{
    private readonly InstallerOptions _options;
    private readonly System.Windows.Forms.CheckBox _enabled = new() { Text = "Send email alerts", AutoSize = true };
    private readonly System.Windows.Forms.TextBox _server = TextBox();
    private readonly System.Windows.Forms.NumericUpDown _port = new() { Minimum = 1, Maximum = 65535, Width = 120 };
    private readonly System.Windows.Forms.TextBox _sender = TextBox();
    private readonly System.Windows.Forms.TextBox _recipients = TextBox();

    public EmailPage(InstallerOptions options) : base("Email alerts", "Optionally send TelnoRix alerts through an Exchange or SMTP server.")
    {
        _options = options;
        var table = FormTable();
        AddRow(table, "Alerts", _enabled);
        AddRow(table, "Exchange/SMTP server", _server);
        AddRow(table, "Port", _port);
        AddRow(table, "Sender address", _sender);
        AddRow(table, "Recipients", _recipients);
        Controls.Add(table);
    }

    public override void LoadOptions()
    {
        _enabled.Checked = _options.SendEmailAlerts;
        _server.Text = _options.SmtpServer;
        // The stored port is clamped for the same reason as the LDAP port.
        _port.Value = Math.Clamp(_options.SmtpPort, (int)_port.Minimum, (int)_port.Maximum);
        _sender.Text = _options.EmailSender;
        _recipients.Text = _options.EmailRecipients;
    }

    public override bool ShouldShow(InstallerOptions options) => options.Mode == InstallMode.Clean;

    /// <summary>
    /// All fields are stored whatever the checkbox state. The server, sender and recipients are
    /// checked only when alerts are on, and the recipients text is not parsed here.
    /// </summary>
    public override bool ValidatePage(out string message)
    {
        _options.SendEmailAlerts = _enabled.Checked;
        _options.SmtpServer = _server.Text.Trim();
        _options.SmtpPort = (int)_port.Value;
        _options.EmailSender = _sender.Text.Trim();
        _options.EmailRecipients = _recipients.Text.Trim();
        if (_options.SendEmailAlerts && (string.IsNullOrWhiteSpace(_options.SmtpServer) || string.IsNullOrWhiteSpace(_options.EmailSender) || string.IsNullOrWhiteSpace(_options.EmailRecipients)))
        {
            message = "Email alerts need a server, a sender address, and recipients.";
            return false;
        }

        message = string.Empty;
        return true;
    }
}

internal sealed class DatabasePage : WizardPage
{
    private readonly InstallerOptions _options;
    private readonly System.Windows.Forms.TextBox _databasePath = TextBox();
    private readonly System.Windows.Forms.Button _browse = new() { Text = "Browse...", AutoSize = true };

    public DatabasePage(InstallerOptions options) : base("Database", "TelnoRix keeps its data in a SQLite database file, which need not exist yet.")
    {
        _options = options;
        var table = FormTable();
        AddRow(table, "Database file", _databasePath);
        AddRow(table, "", _browse);
        Controls.Add(table);
        _browse.Click += (_, _) => Browse();
    }

    /// <summary>
    /// Until a database file is chosen, the page offers App_Data\TelnoRix.db under the install path.
    /// </summary>
    public override void LoadOptions()
    {
        // The default is rebuilt from InstallPath on every show. It therefore follows a changed
        // install path until ValidatePage stores a non-empty path. For example, an install path of
        // C:\Sites\App suggests C:\Sites\App\App_Data\TelnoRix.db.
        _databasePath.Text = string.IsNullOrWhiteSpace(_options.DatabasePath)
            ? Path.Combine(_options.InstallPath, "App_Data", "TelnoRix.db")
            : _options.DatabasePath;
    }

    public override bool ShouldShow(InstallerOptions options) => options.Mode == InstallMode.Clean;

    public override bool ValidatePage(out string message)
    {
        _options.DatabasePath = _databasePath.Text.Trim();
        if (string.IsNullOrWhiteSpace(_options.DatabasePath))
        {
            message = "The database file is required.";
            return false;
        }

        message = string.Empty;
        return true;
    }

    private void Browse()
    {
        // CheckFileExists is false, so a file that does not exist yet can be chosen. Cancelling
        // leaves the current text unchanged.
        using var dialog = new WinFormsOpenFileDialog { Filter = "SQLite database (*.db)|*.db|All files (*.*)|*.*", CheckFileExists = false };
        if (dialog.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) _databasePath.Text = dialog.FileName;
    }
}

internal sealed class SummaryPage : WizardPage
{
    private readonly InstallerOptions _options;
    private readonly System.Windows.Forms.TextBox _summary = new() { Multiline = true, ReadOnly = true, ScrollBars = System.Windows.Forms.ScrollBars.Vertical, Width = 540, Height = 250, BackColor = InstallerTheme.Surface, BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle };

    public SummaryPage(InstallerOptions options) : base("Ready to install", "Check what the installer will do. Use Back to change a value.")
    {
        _options = options;
        var table = FormTable();
        AddFullWidthRow(table, _summary);
        Controls.Add(table);
    }

    /// <summary>
    /// Describes the chosen mode with the values entered; the app-pool password is never shown.
    /// </summary>
    public override void LoadOptions()
    {
        var o = _options;
        // The summary is rebuilt on every show from options that earlier pages already wrote in
        // ValidatePage. Any mode other than Upgrade or Uninstall gets the clean-install text,
        // which names ApplicationPoolIdentity as the account when no custom identity is chosen.
        string[] lines = o.Mode switch
        {
            InstallMode.Upgrade =>
            [
                $"Upgrade TelnoRix in {o.InstallPath}.",
                $"The application pool {o.AppPoolName} is stopped, the new files are copied over the install folder, and the pool is started again.",
                "appsettings.json, web.config, the database, logs, branding, LDAP, Exchange, and the app-pool identity are kept.",
                $"Scripts directory: {o.ScriptsDirectory}"
            ],
            InstallMode.Uninstall =>
            [
                $"Uninstall TelnoRix from {o.InstallPath}.",
                o.UninstallNoBackup ? "No backup is made." : "A safety backup of the install folder is made first, in TelnoRix-Backups beside it.",
                $"The IIS site {o.SiteName}, the application pool {o.AppPoolName}, the installed package, and the install folder are removed.",
                o.UninstallRemoveScriptsDirectory ? $"The scripts directory {o.ScriptsDirectory} is deleted." : $"The scripts directory {o.ScriptsDirectory} is kept.",
                o.UninstallRemoveBackupRoot ? "Existing TelnoRix backup folders are deleted." : "Existing TelnoRix backup folders are kept."
            ],
            _ =>
            [
                $"Clean installation into {o.InstallPath}.",
                $"IIS site {o.SiteName} on HTTP port {o.HttpPort}, application pool {o.AppPoolName} running as {(o.UseCustomAppPoolIdentity ? o.AppPoolUserName : "ApplicationPoolIdentity")}.",
                $"Scripts directory: {o.ScriptsDirectory}",
                o.UseLdap ? $"LDAP sign-in: {o.LdapServer}:{o.LdapPort}, base DN {o.LdapBaseDn}" : "LDAP sign-in: off",
                o.SendEmailAlerts ? $"Email alerts: {o.SmtpServer}:{o.SmtpPort} from {o.EmailSender} to {o.EmailRecipients}" : "Email alerts: off",
                $"Database: {o.DatabasePath}"
            ]
        };
        _summary.Text = string.Join(Environment.NewLine, lines);
    }
}

/// <summary>
/// Runs the chosen mode off the UI thread and shows each step; Close is enabled once it ends.
/// </summary>
internal sealed class InstallProgressForm : System.Windows.Forms.Form
{
    private readonly InstallerOptions _options;
    /// <summary>
    /// The bar runs as a marquee while work is in progress and is switched to a full continuous bar
    /// when the work ends.
    /// </summary>
    private readonly System.Windows.Forms.ProgressBar _progress = new() { Dock = System.Windows.Forms.DockStyle.Top, Height = 22, Style = System.Windows.Forms.ProgressBarStyle.Marquee };
    private readonly System.Windows.Forms.TextBox _log = new() { Dock = System.Windows.Forms.DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = System.Windows.Forms.ScrollBars.Vertical, BackColor = InstallerTheme.Surface, ForeColor = InstallerTheme.Text };
    private readonly System.Windows.Forms.Button _closeButton = new() { Text = "Close", Width = 90, Enabled = false };

    public InstallProgressForm(InstallerOptions options)
    {
        _options = options;
        Text = "TelnoRix Installer";
        Icon = InstallerAssets.LoadIcon();
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        Size = new Size(760, 480);
        Font = new Font("Segoe UI", 9F);
        BackColor = InstallerTheme.AppBackground;
        Padding = new System.Windows.Forms.Padding(14);

        var footer = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Bottom, FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft, Height = 46, Padding = new System.Windows.Forms.Padding(0, 10, 0, 0) };
        InstallerWizardForm.StyleButton(_closeButton, true);
        footer.Controls.Add(_closeButton);
        // These are added in reverse docking order. The footer, added last, docks first at the
        // bottom, then the progress bar at the top, and the Fill log takes the remaining space.
        Controls.Add(_log);
        Controls.Add(_progress);
        Controls.Add(footer);
        _closeButton.Click += (_, _) => Close();
    }

    /// <summary>
    /// The override is async void because it handles an event. The await resumes on the UI thread,
    /// so the lines after it can touch controls directly. The second argument is the folder named
    /// app under the installer's base directory. Any exception from the run is written to the log
    /// as a failure line instead of propagating, and success and failure both end with a full bar
    /// and an enabled Close button.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        try
        {
            await Task.Run(() => InstallerDeployment.Run(_options, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app"), AppendLog));
            AppendLog("Finished successfully.");
        }
        catch (Exception ex)
        {
            AppendLog($"Failed: {ex.Message}");
        }

        _progress.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
        _progress.Value = _progress.Maximum;
        _closeButton.Enabled = true;
    }

    // The window stays open until the work has ended, so the run is never cut off half way.
    protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
    {
        // Cancelling while the button is disabled also blocks the title-bar close box and Alt+F4.
        e.Cancel = !_closeButton.Enabled;
        base.OnFormClosing(e);
    }

    /// <summary>
    /// InstallerDeployment calls this from the worker thread, and OnShown calls it on the UI
    /// thread. Off the UI thread it reposts itself with BeginInvoke, which does not wait, so the
    /// worker is never blocked and lines appear in the order they were posted.
    /// </summary>
    private void AppendLog(string line)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action<string>(AppendLog), line);
            return;
        }

        _log.AppendText(line + Environment.NewLine);
    }
}

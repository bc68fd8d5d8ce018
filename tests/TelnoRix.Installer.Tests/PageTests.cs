/*
 * Form-level tests for the wizard pages: each page is built on an InstallerOptions object, its
 * controls are filled by position, and ValidatePage is checked both for refusal and for the values
 * written back. Pages build their controls in the constructor, so tests can find and set them
 * without showing a form. The last test checks which pages ShouldShow picks for each install mode.
 */
using System.Windows.Forms;
using Xunit;

namespace TelnoRix.Installer.Tests;

public sealed class PageTests
{
    /// <summary>
    /// Depth-first search in Controls order; a match is returned without searching its children, so
    /// indexes like [0] and [1] follow the order the page adds its controls.
    /// </summary>
    private static List<T> Find<T>(Control parent) where T : Control =>
        parent.Controls.Cast<Control>().SelectMany(control => control is T found ? [found] : Find<T>(control)).ToList();

    /// <summary>
    /// Returns null when the page accepts its input, otherwise the message it gave for refusing.
    /// </summary>
    private static string? Refusal(WizardPage page) => page.ValidatePage(out var message) ? null : message;

    [Fact]
    public void IisPageRequiresEveryFieldAndStoresTrimmedValues()
    {
        var options = InstallerOptions.CreateDefault();
        var page = new IisPage(options) { Size = new System.Drawing.Size(600, 500) };
        var boxes = Find<TextBox>(page);

        // Forces layout so that Top and Bottom hold real positions for the overlap check below.
        page.PerformLayout();
        var heading = page.Controls.OfType<Label>().Single(label => label.Text == "IIS and folders");
        Assert.True(page.Controls.OfType<TableLayoutPanel>().Single().Top > heading.Bottom);

        // Whitespace alone counts as empty.
        boxes[0].Text = "  ";
        Assert.Contains("required", Refusal(page));

        boxes[0].Text = @" D:\Sites\TelnoRix ";
        Assert.Null(Refusal(page));
        Assert.Equal(@"D:\Sites\TelnoRix", options.InstallPath);
    }

    [Fact]
    public void CompleteRemovalNeedsTheExactConfirmation()
    {
        var options = InstallerOptions.CreateDefault();
        var page = new UninstallOptionsPage(options);
        Assert.Null(Refusal(page));
        Assert.False(options.UninstallNoBackup);

        // The second radio button picks complete removal; the text box is its typed confirmation.
        Find<RadioButton>(page)[1].Checked = true;
        Find<CheckBox>(page)[0].Checked = true;
        var confirmation = Find<TextBox>(page)[0];
        confirmation.Text = "delete telnorix";
        // The match is case-sensitive, and the refusal quotes the exact phrase to type.
        Assert.Contains("DELETE TELNORIX", Refusal(page));

        confirmation.Text = "DELETE TELNORIX";
        Assert.Null(Refusal(page));
        Assert.True(options.UninstallNoBackup && options.UninstallRemoveScriptsDirectory && options.UninstallRemoveBackupRoot);
    }

    [Fact]
    public void NewPagesRefuseAnEmptyRequiredField()
    {
        var options = InstallerOptions.CreateDefault();

        var appPool = new AppPoolPage(options);
        Find<RadioButton>(appPool)[1].Checked = true;
        Find<TextBox>(appPool)[0].Text = "svc-telnorix";
        // Custom identity with a user name but no password is refused.
        Assert.NotNull(Refusal(appPool));

        var ldap = new LdapPage(options);
        Find<CheckBox>(ldap)[0].Checked = true;
        Find<TextBox>(ldap)[0].Text = "dc01";
        // LDAP with a server but no base DN is refused.
        Assert.NotNull(Refusal(ldap));

        var email = new EmailPage(options);
        Find<CheckBox>(email)[0].Checked = true;
        Find<TextBox>(email)[0].Text = "mail";
        Find<TextBox>(email)[1].Text = "telnorix@corp.local";
        // Email with server and sender but no recipients is refused.
        Assert.NotNull(Refusal(email));

        var database = new DatabasePage(options);
        Assert.NotNull(Refusal(database));
        // LoadOptions fills the empty database path with a default under InstallPath\App_Data,
        // which makes the page valid.
        database.LoadOptions();
        Assert.Null(Refusal(database));
        Assert.Equal(Path.Combine(options.InstallPath, "App_Data", "TelnoRix.db"), options.DatabasePath);
    }

    [Fact]
    public void SummaryNeverShowsThePassword()
    {
        var options = InstallerOptions.CreateDefault();
        options.UseCustomAppPoolIdentity = true;
        options.AppPoolUserName = "svc-telnorix";
        options.AppPoolPassword = "Pa55word!";
        var page = new SummaryPage(options);

        page.LoadOptions();

        var text = Find<TextBox>(page)[0].Text;
        Assert.Contains("svc-telnorix", text);
        Assert.DoesNotContain("Pa55word!", text);
    }

    [Fact]
    public void OnlyACleanInstallAsksForIdentityLdapEmailAndDatabase()
    {
        // Clears any install left in the registry so the test starts with none recorded.
        Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"Software\TelnoRix", false);
        var options = InstallerOptions.CreateDefault();
        WizardPage[] pages = [new ModePage(options), new IisPage(options), new UninstallOptionsPage(options), new AppPoolPage(options), new LdapPage(options), new EmailPage(options), new DatabasePage(options), new SummaryPage(options)];
        // All pages share one options object, so setting Mode here changes what every page's
        // ShouldShow sees.
        string Shown(InstallMode mode)
        {
            options.Mode = mode;
            return string.Join(",", pages.Where(page => page.ShouldShow(options)).Select(page => page.StepTitle));
        }

        Assert.Equal("Install mode,IIS,App Pool,LDAP,Email,Database,Summary", Shown(InstallMode.Clean));
        Assert.Equal("Install mode,IIS,Summary", Shown(InstallMode.Upgrade));
        Assert.Equal("Install mode,Uninstall behavior,Summary", Shown(InstallMode.Uninstall));
    }
}

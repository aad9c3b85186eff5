/*
 * Checks how ScanSettingsStartup.Resolve layers command-line arguments over saved AppSettings.
 * Explicit switches override saved values. A missing password is generated and reported as one
 * warning. A transport switch given without --port takes that transport's default port instead of
 * the saved one.
 */
using ValvoVia.Services;
using Xunit;

namespace ValvoVia.Tests;

public sealed class ScanSettingsStartupTests
{
    private static readonly AppSettings Saved = new() { Folder = "/srv/scan", Port = 8443, User = "office", UseHttps = true };

    [Fact]
    public void Arguments_win_over_saved_settings_and_a_given_password_is_kept()
    {
        var warnings = new List<string>();
        var startup = ScanSettingsStartup.Resolve(
            ["--background", "--http", "--port", "8081", "--user", "scan", "--password", "pw"], Saved, warnings);

        Assert.Equal(new ScanSettings(8081, "/srv/scan", "scan", "pw", UseHttps: false), startup.Settings);
        Assert.False(startup.PasswordGenerated);
        Assert.Empty(warnings);
    }

    [Fact]
    public void Saved_settings_apply_without_arguments_and_a_missing_password_is_generated_with_a_warning()
    {
        var warnings = new List<string>();
        var startup = ScanSettingsStartup.Resolve(["--background"], Saved, warnings);

        Assert.Equal((8443, "/srv/scan", "office", true),
            (startup.Settings.Port, startup.Settings.Folder, startup.Settings.User, startup.Settings.UseHttps));
        Assert.True(startup.PasswordGenerated);
        Assert.Equal(16, startup.Settings.Password.Length);
        Assert.Single(warnings);
        // A second Resolve with no arguments must yield a different password, so generation is not
        // fixed.
        Assert.NotEqual(startup.Settings.Password, ScanSettingsStartup.Resolve([], Saved, []).Settings.Password);
    }

    [Fact]
    public void A_transport_switch_alone_takes_that_transport_default_port()
    {
        // Saved holds port 8443 with UseHttps true. --http alone must give ScanSettings.HttpPort,
        // not 8443.
        var startup = ScanSettingsStartup.Resolve(["--http", "--password", "pw"], Saved, []);
        Assert.Equal((ScanSettings.HttpPort, false), (startup.Settings.Port, startup.Settings.UseHttps));
    }
}

/*
 * Checks that ParseTaskXml reads a logon scheduled-task definition and that Matches accepts it for
 * the given executable only when the run level is HighestAvailable and the arguments are
 * --background.
 */
using ValvoVia.Services;
using Xunit;

namespace ValvoVia.Tests;

public sealed class AutoStartServiceTests
{
    private const string Exe = @"C:\Program Files\ValvoVia\ValvoVia.exe";

    /// <summary>
    /// A minimal task definition with the executable quoted in Command. Only the run level and the
    /// arguments vary between cases.
    /// </summary>
    private static string TaskXml(string runLevel, string arguments) => $"""
        <?xml version="1.0" encoding="UTF-16"?>
        <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
          <Triggers><LogonTrigger><Enabled>true</Enabled></LogonTrigger></Triggers>
          <Principals><Principal id="Author"><RunLevel>{runLevel}</RunLevel></Principal></Principals>
          <Settings><Enabled>true</Enabled></Settings>
          <Actions Context="Author"><Exec><Command>"{Exe}"</Command><Arguments>{arguments}</Arguments></Exec></Actions>
        </Task>
        """;

    /// <summary>
    /// A lower run level fails, and so does a missing --background argument.
    /// </summary>
    [Theory]
    [InlineData("HighestAvailable", "--background", true)]
    [InlineData("LeastPrivilege", "--background", false)]
    [InlineData("HighestAvailable", "", false)]
    public void The_logon_task_matches_only_in_the_app_form(string runLevel, string arguments, bool matches) =>
        Assert.Equal(matches, AutoStartService.ParseTaskXml(TaskXml(runLevel, arguments)).Matches(Exe));
}

/*
 * Tests driver package selection and printer-install helpers against a temporary package folder.
 * WriteInf writes a small INF under Driver plus chosen empty companion files. SelectPackage must
 * list the x64 models and the DriverVer, name the catalog and cabinet files that are absent, and
 * reject a package with no NTamd64 section or a non-Printer class. Other tests match existing
 * printers to a copier by port address and reject printer names containing characters that could
 * break a command.
 */
using ValvoVia.Models;
using ValvoVia.Services;
using Xunit;

namespace ValvoVia.Tests;

public sealed class PrinterInstallTests : IDisposable
{
    private readonly string _package = Directory.CreateTempSubdirectory("valvovia-driver-").FullName;

    public void Dispose() => Directory.Delete(_package, true);

    /// <summary>
    /// The defaults give a complete x64 printer INF. A test can swap the Manufacturer line or
    /// Class, and files lists which companion files to create empty.
    /// </summary>
    private void WriteInf(string manufacturer = "%Canon%=Canon,NTamd64", string @class = "Printer", params string[] files)
    {
        var driver = Directory.CreateDirectory(Path.Combine(_package, "Driver")).FullName;
        // The INF names CNLB0MA64.cat as CatalogFile and CNLB0MA64.cab in SourceDisksNames, and
        // these two files are the ones reported missing. The first model uses a %GenericName%
        // token resolved from [Strings], while the second is a quoted literal.
        File.WriteAllText(Path.Combine(driver, "CNLB0MA64.INF"), $"""
            ; Canon Generic Plus UFR II
            [Version]
            Signature="$Windows NT$"
            Class={@class}
            ClassGuid={"{4D36E979-E325-11CE-BFC1-08002BE10318}"}
            CatalogFile=CNLB0MA64.cat
            DriverVer=05/28/2026, 4.10.25.0

            [Manufacturer]
            {manufacturer}

            [Canon.NTamd64]
            %GenericName% = CNLB0M_Install, USBPRINT\CanonGeneric_Plus_UFR_II ; model
            "Canon Generic Plus PCL6" = CNP60M_Install

            [SourceDisksNames.amd64]
            1 = %Disk%, "CNLB0MA64.cab"

            [Strings]
            Canon="Canon"
            GenericName="Canon Generic Plus UFR II"
            Disk="Canon Driver Disk; 1"
            """);
        foreach (var file in files)
        {
            File.WriteAllText(Path.Combine(driver, file), "");
        }
    }

    [Fact]
    public void SelectPackage_reads_the_x64_models_and_the_driver_version_of_a_complete_package()
    {
        WriteInf(files: ["CNLB0MA64.cat", "CNLB0MA64.cab"]);

        var package = CanonDriverLocator.SelectPackage(_package, CanonPrinterInstallSettings.PreferredDriverName);

        // Both models are expected in INF order, and %GenericName% must be resolved to its
        // [Strings] value.
        Assert.Equal(["Canon Generic Plus UFR II", "Canon Generic Plus PCL6"], package.DriverNames);
        Assert.True(package.SupportsX64);
        Assert.Empty(package.MissingFiles);
        // The MM/DD/YYYY date on the DriverVer line comes back as YYYY-MM-DD, followed by the
        // unchanged version.
        Assert.Equal("DriverVer 2026-05-28, 4.10.25.0", package.DriverVerText);
    }

    /// <summary>
    /// Rows one and two drop the cabinet file, or both files, and get a missing-files message. Rows
    /// three and four offer only an NTx86 section or the Image class, which makes the package count
    /// as not found.
    /// </summary>
    [Theory]
    [InlineData("%Canon%=Canon,NTamd64", "Printer", "CNLB0MA64.cat", "누락: CNLB0MA64.cab")]
    [InlineData("%Canon%=Canon,NTamd64", "Printer", null, "누락: CNLB0MA64.cat, CNLB0MA64.cab")]
    [InlineData("%Canon%=Canon,NTx86", "Printer", "CNLB0MA64.cat", "찾을 수 없습니다")]
    [InlineData("%Canon%=Canon,NTamd64", "Image", "CNLB0MA64.cat", "찾을 수 없습니다")]
    public void SelectPackage_refuses_an_incomplete_or_foreign_package(string manufacturer, string @class, string? present, string message)
    {
        WriteInf(manufacturer, @class, present is null ? [] : [present]);

        var error = Assert.Throws<PrinterInstallException>(() =>
            CanonDriverLocator.SelectPackage(_package, CanonPrinterInstallSettings.PreferredDriverName));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void Existing_printers_are_found_through_ports_that_point_at_the_copier()
    {
        var snapshot = new WindowsPrintSnapshot(
            [new("Office", "Canon Generic Plus UFR II", "IP_10.77.0.35"), new("Other", "x", "IP_10.77.0.36"), new("Pdf", "x", "PORTPROMPT:")],
            [new("IP_10.77.0.35", "10.77.0.35", 515, 2), new("IP_10.77.0.36", "10.77.0.36", 9100, 1)],
            []);

        Assert.Equal(["Office"], CanonPrinterInstallService.FindExistingPrinters(snapshot, "10.77.0.35").Select(p => p.Name));
    }

    /// <summary>
    /// A Korean name with spaces and parentheses is accepted. A double quote, backslash, comma,
    /// exclamation mark or tab each makes a name invalid.
    /// </summary>
    [Theory]
    [InlineData("캐논 컬러복사기 (2)", true)]
    [InlineData("a\"b", false)]
    [InlineData("a\\b", false)]
    [InlineData("a,b", false)]
    [InlineData("a!b", false)]
    [InlineData("a\tb", false)]
    public void Printer_names_that_would_break_a_command_are_refused(string name, bool valid) =>
        Assert.Equal(valid, CanonPrinterInstallSettings.IsValidPrinterName(name, out _));
}

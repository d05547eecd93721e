/*
 * Runs the driver helper end to end against a throwaway Windows folder for each test and checks
 * the results. Each test seeds that folder with INF packages, loose files, a pnputil script or
 * uninstall registry entries, then runs the helper under mono with chosen arguments. It then
 * checks the exit code, the text on stdout or stderr, and which INF files survived. The `using`
 * declarations delete each folder when its test ends, so no test sees another's files.
 */
using Xunit;

namespace RenveVo.Setup.DriverHelper.Tests;

public class RemovalTests
{
    private const string HardwareId = @"Root\Parsec\VDA";
    private const string Provider = "Parsec Cloud, Inc.";
    /// <summary>
    /// The INF the helper should remove: it names both the provider and the hardware ID. The
    /// packages below each drop one of the two and must be kept.
    /// </summary>
    private const string MatchingInf = "[Version]\nProvider=\"" + Provider + "\"\n[Devices]\n%Vdd%=Vdd," + HardwareId + "\n";

    [Fact]
    public void RemovesExactlyThePackagesThatNameBothTheHardwareIdAndTheProvider()
    {
        using var windows = new WindowsFolder();
        windows.AddInf("oem3.inf", MatchingInf);
        // A lower-cased copy that is still expected to be removed, so matching must ignore case.
        windows.AddInf("oem12.inf", MatchingInf.ToLowerInvariant());
        windows.AddInf("oem4.inf", "[Devices]\n%Other%=Other," + HardwareId + "\n");
        windows.AddInf("oem5.inf", "[Version]\nProvider=\"" + Provider + "\"\n");

        // Upper case here and lower case in the other tests, so the argument must be matched
        // without regard to case.
        var (exitCode, output, error) = windows.Run("--REMOVE-PARSEC-VDD");

        Assert.True(exitCode == 0, error);
        Assert.Contains("Parsec VDD removal completed.", output);
        // InfNames returns the names sorted, so the expected array is listed in sorted order.
        Assert.Equal(new[] { "oem4.inf", "oem5.inf" }, windows.InfNames());
    }

    [Fact]
    public void WithoutTheArgumentRemovesNothing()
    {
        using var windows = new WindowsFolder();
        windows.AddInf("oem3.inf", MatchingInf);

        var (exitCode, _, error) = windows.Run();

        Assert.Equal(2, exitCode);
        Assert.Contains("Unsupported driver-helper request.", error);
        Assert.Equal(new[] { "oem3.inf" }, windows.InfNames());
    }

    [Fact]
    public void RefusesARegisteredUninstallerOutsideTheAllowedPaths()
    {
        using var windows = new WindowsFolder();
        windows.AddInf("oem3.inf", MatchingInf);
        // The uninstaller lies inside the temp root, outside the allowed paths. The helper must
        // stop with exit code 3 before running it or touching any INF file or the entry.
        windows.AddUninstallEntry(("DisplayName", "Parsec Virtual Display Driver"),
            ("UninstallString", "\"" + Path.Combine(windows.Root, "uninstall.exe") + "\" /S"));

        var (exitCode, output, error) = windows.Run("--remove-parsec-vdd");

        Assert.Equal(3, exitCode);
        Assert.Contains("Refusing unexpected Parsec VDD uninstaller path", error);
        Assert.DoesNotContain("Running", output);
        Assert.Equal(new[] { "oem3.inf" }, windows.InfNames());
        Assert.True(File.Exists(windows.UninstallEntry));
    }

    [Theory]
    [InlineData("exit 5", 4, "PnPUtil returned exit code 5 for oem3.inf.")]
    [InlineData("exit 0", 6, "Parsec VDD is still present in the Windows Driver Store.")]
    public void FailsWhenPnPUtilFailsOrLeavesThePackage(string pnpUtilScript, int expectedExitCode, string expectedError)
    {
        using var windows = new WindowsFolder(pnpUtilScript);
        windows.AddInf("oem3.inf", MatchingInf);

        var (exitCode, _, error) = windows.Run("--remove-parsec-vdd");

        Assert.Equal(expectedExitCode, exitCode);
        Assert.Contains(expectedError, error);
    }

    [Fact]
    public void ReportsAPendingRestartWhileTheDriverFileIsStillThere()
    {
        using var windows = new WindowsFolder();
        windows.AddInf("oem3.inf", MatchingInf);
        // A driver DLL left on disk after the package is gone is the condition the helper reports
        // as needing a restart.
        windows.AddFile(Path.Combine("System32", "drivers", "UMDF", "mm.dll"), "loaded");

        var (exitCode, output, _) = windows.Run("--remove-parsec-vdd");

        // Linux keeps only the low 8 bits of an exit status, so 3010 arrives as 194.
        Assert.Equal(3010 % 256, exitCode);
        Assert.Contains("Parsec VDD removal is pending a Windows restart.", output);
        Assert.Empty(windows.InfNames());
    }

    [Fact]
    public void KeepsAnUninstallEntryWhoseDisplayNameDoesNotMatch()
    {
        using var windows = new WindowsFolder();
        // A mismatched DisplayName only causes a warning on stderr, and the run still exits with
        // 0.
        windows.AddUninstallEntry(("DisplayName", "Another Display Driver"));

        var (exitCode, _, error) = windows.Run("--remove-parsec-vdd");

        Assert.True(exitCode == 0, error);
        Assert.Contains("Keeping an unexpected registry entry", error);
        Assert.True(File.Exists(windows.UninstallEntry));
    }

    [Fact]
    public void ReportsAnUnexpectedFailureWithoutAnInfFolder()
    {
        // With no INF folder the scan fails, which falls through to the catch-all failure, exit
        // code 4.
        using var windows = new WindowsFolder(withInf: false);

        var (exitCode, _, error) = windows.Run("--remove-parsec-vdd");

        Assert.Equal(4, exitCode);
        Assert.Contains("Unexpected Parsec VDD cleanup failure", error);
    }
}

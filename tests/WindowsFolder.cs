using System.Diagnostics;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace RenveVo.Setup.DriverHelper.Tests;

/// <summary>
/// A temp folder that stands in for the Windows folder (the helper's working directory under
/// Mono), with its own MONO_REGISTRY_PATH, and runs the built helper in it with mono.
/// </summary>
internal sealed class WindowsFolder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("driver-helper-").FullName;

    public string Registry => Path.Combine(Root, "registry");

    public string Inf => Path.Combine(Root, "INF");

    public string UninstallEntry => Path.Combine(Registry, "LocalMachine", "software", "microsoft", "windows",
        "currentversion", "uninstall", "parsecvdd", "values.xml");

    /// <param name="pnpUtilScript">The body of a test's own pnputil.exe; null copies the stand-in from stubs/.</param>
    public WindowsFolder(string? pnpUtilScript = null, bool withInf = true)
    {
        var system32 = Directory.CreateDirectory(Path.Combine(Root, "System32")).FullName;
        var pnpUtil = Path.Combine(system32, "pnputil.exe");
        // The copy keeps the stand-in's executable bit, which a test's own script then reuses.
        File.Copy(Path.Combine(Metadata("Stubs"), "System32", "pnputil.exe"), pnpUtil);
        if (pnpUtilScript != null)
        {
            File.WriteAllText(pnpUtil, "#!/bin/sh\n" + pnpUtilScript + "\n");
        }
        if (withInf)
        {
            Directory.CreateDirectory(Inf);
        }
    }

    public void AddInf(string name, string contents) => File.WriteAllText(Path.Combine(Inf, name), contents);

    public void AddFile(string relativePath, string contents)
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, contents);
    }

    /// <summary>Writes the uninstall entry the way Mono's file registry keeps a key's string values.</summary>
    public void AddUninstallEntry(params (string Name, string Value)[] values)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(UninstallEntry)!);
        new XElement("values", values.Select(value => new XElement("value",
            new XAttribute("name", value.Name), new XAttribute("type", "string"), value.Value))).Save(UninstallEntry);
    }

    public string[] InfNames() => Directory.GetFiles(Inf).Select(Path.GetFileName).Order().ToArray()!;

    public (int ExitCode, string Output, string Error) Run(params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("mono") { WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true };
        startInfo.ArgumentList.Add(Metadata("HelperExe"));
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }
        startInfo.Environment["MONO_REGISTRY_PATH"] = Registry;
        using var process = Process.Start(startInfo)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(60_000), "The helper did not finish within a minute.");
        return (process.ExitCode, output.Result, error.Result);
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);

    private static string Metadata(string key) => typeof(WindowsFolder).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(attribute => attribute.Key == key).Value!;
}

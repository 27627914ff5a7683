/*
 * Every test goes through Run, which launches CoreHost.exe via mono with a library preloaded and
 * returns the exit code, stdout and stderr. CopyApp builds throwaway folders of app files. The
 * tests vary the working folder, the executable's name and location, and the files present to
 * drive the launcher down each path.
 */
using System.Diagnostics;
using Xunit;

// Starts the built CoreHost.exe under Mono with the stand-ins from stubs/, as the README's start
// command does, on the test app in tests/App, which prints its arguments and exits with their count.
public class LauncherTests
{
    /// <summary>
    /// Five levels up from the test output folder, so these paths only hold for this build layout.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    static readonly string CoreHost = Path.Combine(Root, "src/bin/Debug/net48/CoreHost.exe");
    static readonly string AppDll = Path.Combine(Root, "tests/App/bin/Debug/net10.0/App.dll");
    static readonly string Stubs = Path.Combine(Root, "stubs/out");

    static (int Code, string Out, string Error) Run(string folder, string exe, params string[] args)
    {
        // The working folder matters because an empty folder yields ".NET Runtime not installed"
        // while one holding dotnet/host/fxr lets the launch succeed.
        var start = new ProcessStartInfo("mono") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(exe);
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        start.Environment["LD_PRELOAD"] = Path.Combine(Stubs, "libkernel32.so");
        using var process = Process.Start(start)!;
        // Stdout is drained asynchronously while stderr is read synchronously, so neither pipe can
        // fill and block the child.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result, error);
    }

    /// <summary>
    /// Each argument is an extension, so "runtimeconfig.json" copies App.runtimeconfig.json from
    /// beside AppDll into a new temp folder.
    /// </summary>
    static string CopyApp(params string[] files)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in files)
            File.Copy(Path.ChangeExtension(AppDll, file), Path.Combine(folder, "App." + file));
        return folder;
    }

    [Fact]
    public void LaunchByArgument()
    {
        // "b c" arriving as one line with count 2 shows an argument containing a space stays
        // whole.
        Assert.Equal((2, "a\nb c\n", ""), Run(Stubs, CoreHost, AppDll, "a", "b c"));
    }

    [Fact]
    public void LaunchByName()
    {
        var folder = CopyApp("dll", "runtimeconfig.json");
        // No DLL is passed, so only the copy's name App.exe can lead the launcher to App.dll
        // beside it.
        File.Copy(CoreHost, Path.Combine(folder, "App.exe"));
        Assert.Equal((2, "a\nb c\n", ""), Run(Stubs, Path.Combine(folder, "App.exe"), "a", "b c"));
    }

    [Fact]
    public void NewestLoadableVersionIsChosen()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var fxr = Path.Combine(folder, "dotnet", "host", "fxr");
        var real = Directory.GetDirectories(Path.Combine(Stubs, "dotnet", "host", "fxr")).Single();
        // 99.0.0 gets no hostfxr.dll and 2.0.0 and x.y.z get text files, so success requires
        // falling back to the real folder.
        foreach (var name in new[] { "2.0.0", "x.y.z", "99.0.0", Path.GetFileName(real) })
            Directory.CreateDirectory(Path.Combine(fxr, name));
        File.WriteAllText(Path.Combine(fxr, "2.0.0", "hostfxr.dll"), "not a library");
        File.WriteAllText(Path.Combine(fxr, "x.y.z", "hostfxr.dll"), "not a library");
        File.Copy(Path.Combine(real, "hostfxr.dll"), Path.Combine(fxr, Path.GetFileName(real), "hostfxr.dll"));
        Assert.Equal((1, "a\n", ""), Run(folder, CoreHost, AppDll, "a"));
    }

    [Fact]
    public void FailuresPrintTheirCauseAndExitWithTheInnermostHResult()
    {
        // With no arguments it exits 2, the low byte of 0x80070002; likewise 0x83 below comes from
        // 0x80008083.
        var missing = Run(Stubs, CoreHost);
        Assert.Equal(2, missing.Code);
        Assert.Contains("Missing application DLL (0x80070002)", missing.Error);

        var noRuntime = Run(Directory.CreateTempSubdirectory().FullName, CoreHost, AppDll);
        Assert.Equal(2, noRuntime.Code);
        Assert.Contains(".NET Runtime not installed", noRuntime.Error);

        // Only the DLL is copied, without its runtimeconfig.json, so runtime initialization fails.
        var app = Path.Combine(CopyApp("dll"), "App.dll");
        var noConfig = Run(Stubs, CoreHost, app);
        Assert.Equal(0x83, noConfig.Code);
        Assert.Contains("Error initializing runtime with application '" + app + "'", noConfig.Error);
        Assert.Contains("(0x80008083)", noConfig.Error);
    }
}

/*
 * Runs end-to-end tests that start the built launcher and setup executables under mono as child
 * processes, then check exit codes, standard output, standard error and the files left behind.
 * xUnit builds a new instance per test, so each test gets its own temporary folder from the
 * constructor, and Dispose deletes it. That folder holds a 1234-byte image and a copy of the Debug
 * net48 launcher build. A test that plays first runs --prepare in the same folder, because --play
 * fails without it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class LauncherTests : IDisposable
{
    /// <summary>
    /// This path is resolved from the test output directory, so moving either build output breaks
    /// every test.
    /// </summary>
    private static readonly string Built =
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/launcher/bin"));
    /// <summary>
    /// The space in this prefix, like those in the image and folder names, puts spaces into every
    /// path passed to the executables.
    /// </summary>
    private readonly string work = Directory.CreateTempSubdirectory("AMPEDUP test ").FullName;
    private readonly string image;
    private readonly string folder;

    public LauncherTests()
    {
        image = Path.Combine(work, "my game.iso");
        File.WriteAllBytes(image, new byte[1234]);
        folder = Path.Combine(work, "Windows ZIP");
        Directory.CreateDirectory(folder);
        // Only top-level files are copied, and the launcher then runs from this copy rather than
        // from the build tree.
        foreach (string file in Directory.GetFiles(Path.Combine(Built, "Debug/net48")))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
    }

    public void Dispose() => Directory.Delete(work, true);

    private static (int Code, string Output, string Errors) Run(string exe, params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono", [exe, .. args])
            { RedirectStandardOutput = true, RedirectStandardError = true };
        using Process process = Process.Start(start);
        // Standard error is read in the background while standard output is read here, so neither
        // pipe can fill and stall the child.
        var errors = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, errors.Result);
    }

    private (int Code, string Output, string Errors) Launcher(params string[] args) =>
        Run(Path.Combine(folder, "AMPEDUP.exe"), args);

    private (int Code, string Output, string Errors) Setup(string game, string destination) =>
        Run(Path.Combine(Built, "setup/AMPEDUP.Setup.exe"),
            "-SelfTestImage", game, "-SelfTestDestination", destination, "-SelfTestNoShortcut");

    [Fact]
    public void PreparesAndPlays()
    {
        var prepared = Launcher("--prepare", "--game", image);
        Assert.Equal(0, prepared.Code);
        Assert.Contains("ready", prepared.Output);
        var played = Launcher("--play");
        Assert.Equal(0, played.Code);
        // The launcher reports the size of the 1234-byte file written in the constructor.
        Assert.Contains(image + " (1234 bytes)", played.Output);
    }

    [Fact]
    public void PlayPassesBackTheGameFailure()
    {
        Assert.Equal(0, Launcher("--prepare", "--game", image).Code);
        File.Delete(image);
        var played = Launcher("--play");
        Assert.NotEqual(0, played.Code);
        Assert.Contains(image, played.Errors);
    }

    [Fact]
    public void PlayBeforePrepareSaysWhereToPrepare()
    {
        var played = Launcher("--play");
        Assert.Equal(1, played.Code);
        Assert.Contains("Prepare it in RecompLauncher", played.Errors);
    }

    [Fact]
    public void PrepareRefusesAMissingGame()
    {
        string missing = Path.Combine(work, "missing.iso");
        var prepared = Launcher("--prepare", "--game", missing);
        Assert.Equal(1, prepared.Code);
        Assert.Contains(missing, prepared.Errors);
        // A refused prepare must leave no game.txt behind.
        Assert.False(File.Exists(Path.Combine(folder, "game.txt")));
    }

    [Fact]
    public void SetupInstallsAndPreparesTheGame()
    {
        string destination = Path.Combine(work, "Installed AMPEDUP");
        Assert.Equal(0, Setup(image, destination).Code);
        foreach (string file in new[] { "AMPEDUP.exe", "AMPEDUP.Game.exe", "launch.ps1", "launcher-wizard.ps1" })
            Assert.True(File.Exists(Path.Combine(destination, file)), file);
        // Trim drops a trailing newline, if there is one.
        Assert.Equal(image, File.ReadAllText(Path.Combine(destination, "game.txt")).Trim());
        Assert.False(File.Exists(Path.Combine(destination, "setup-wizard.ps1")));
        Assert.False(File.Exists(Path.Combine(destination, "recomplauncher.json")));
    }

    [Fact]
    public void SetupFailsOnAMissingImage()
    {
        Assert.NotEqual(0, Setup(Path.Combine(work, "missing.iso"), Path.Combine(work, "Installed")).Code);
    }
}

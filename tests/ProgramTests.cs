/*
 * Each test runs the built program as a child process under mono and checks what happens on disk
 * or to other processes. Every test gets its own fresh temp folder, which Dispose deletes. Run
 * returns the exit code and the wall time. Sleeper supplies processes for the program to wait on,
 * and Appears polls for files that the launched program creates.
 */
using System.Diagnostics;

namespace xRun.Tests;

// Runs the built xRun.exe under mono, as a user does, in a temp folder of its own.
public class ProgramTests : IDisposable
{
    /// <summary>
    /// This derives the program's path from the test output folder, so .../tests/bin/Debug/net10.0/
    /// becomes .../src/bin/Debug/net48/xRun.exe.
    /// </summary>
    static readonly string Exe = Path.Combine(AppContext.BaseDirectory
        .Replace(Path.Combine("tests", "bin"), Path.Combine("src", "bin")).Replace("net10.0", "net48"), "xRun.exe");

    readonly string Dir = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "xRunTest" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(Dir, true);

    static (int Code, TimeSpan Took) Run(params string[] args)
    {
        var clock = Stopwatch.StartNew();
        // The executable's path is put in front of the arguments, so mono gets it as its first
        // argument.
        using var xRun = Process.Start("mono", args.Prepend(Exe));
        xRun.WaitForExit();
        return (xRun.ExitCode, clock.Elapsed);
    }

    // A copy of sleep under a unique name, so that no other process on the machine matches it.
    Process Sleeper(out string path, int seconds)
    {
        path = Path.Combine(Dir, "xr" + Guid.NewGuid().ToString("N")[..8]);
        File.Copy("/bin/sleep", path);
        return Process.Start(path, seconds.ToString());
    }

    /// <summary>
    /// SpinUntil gives up and returns false after 5000 ms.
    /// </summary>
    static bool Appears(params string[] files) => SpinWait.SpinUntil(() => files.All(File.Exists), 5000);

    [Fact]
    public void StartsProgramWithArgumentsAsTyped()
    {
        string a = Path.Combine(Dir, "A.txt"), b = Path.Combine(Dir, "B.txt"), c = Path.Combine(Dir, "With Space.txt");
        Run("touch", a, b, c);
        Assert.True(Appears(a, b, c));
    }

    [Fact]
    public void WaitsTheGivenSecondsBeforeStarting()
    {
        string file = Path.Combine(Dir, "Waited");
        var run = Run("-w", "2", "touch", file);
        // The measured time includes mono's startup, so only a lower bound is checked.
        Assert.True(run.Took >= TimeSpan.FromSeconds(2), run.Took.ToString());
        Assert.True(Appears(file));
    }

    [Fact]
    public void WaitsForEachListedProcessToEnd()
    {
        using var first = Sleeper(out string firstPath, 1);
        using var second = Sleeper(out string secondPath, 3);
        string file = Path.Combine(Dir, "Started");
        // The second name carries a directory and an .exe suffix, yet it must still match the
        // running sleeper.
        Run("-wp", Path.GetFileName(firstPath) + ",/elsewhere/" + Path.GetFileName(secondPath) + ".exe", "touch", file);
        Assert.True(first.HasExited && second.HasExited);
        Assert.True(Appears(file));
    }

    [Fact]
    public void WithoutWpWaitsForRunningInstanceOfTheProgram()
    {
        using var running = Sleeper(out string path, 2);
        // The program is the running sleeper itself with no -wp, so it must wait for that instance
        // to end.
        Run(path, "0");
        Assert.True(running.HasExited);
    }

    [Theory]
    [InlineData("")]
    [InlineData("-w soon touch FILE")]
    [InlineData("touch FILE -w")]
    [InlineData("touch FILE -wp")]
    [InlineData("-w 1 -wp sleep")]
    public void BadUsageStartsNothing(string line)
    {
        string file = Path.Combine(Dir, "Started");
        // The empty line splits into no arguments at all.
        var run = Run(line.Replace("FILE", file).Split(' ', StringSplitOptions.RemoveEmptyEntries));
        Assert.Equal(0, run.Code);
        // This gives a wrongly started program time to create the file.
        Thread.Sleep(1000);
        Assert.False(File.Exists(file));
    }
}

/*
 * Sets up the run before any test code: a fresh temporary config folder, a Serilog logger whose
 * messages are collected in a list, and a headless Avalonia app. It also provides two waits:
 * WaitFor polls a condition, and Await turns a callback-style start into a blocking result.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestApplication(typeof(LAIR.Tests.TestApp))]

namespace LAIR.Tests;

public class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// Keeps the program's files in a folder of the test run's own, and what it logs.
/// </summary>
public class TestSetup : ILogEventSink
{
    public static readonly List<string> Messages = [];

    [ModuleInitializer]
    internal static void Initialise()
    {
        // XDG_CONFIG_HOME points at a new temporary folder, so the config and the downloaded files
        // of each run start empty.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("lair-tests").FullName);
        // Every level from Debug up reaches Messages, which tests search for expected log lines.
        Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(new TestSetup()).CreateLogger();
    }

    public void Emit(LogEvent logEvent)
    {
        // Logging can come from background threads, so each add takes the lock.
        lock (Messages) Messages.Add(logEvent.RenderMessage());
    }

    /// <summary>
    /// Polls every 50 ms and throws TimeoutException after the given seconds, 20 by default.
    /// </summary>
    public static void WaitFor(Func<bool> condition, int seconds = 20)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > end) throw new TimeoutException("Condition not met in time");
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// Hands SetResult to start as the callback and waits up to 30 seconds; a timeout fails the
    /// test and shows the last ten log lines. A callback that runs twice makes SetResult throw.
    /// </summary>
    public static T Await<T>(Action<Action<T>> start)
    {
        var result = new TaskCompletionSource<T>();
        start(result.SetResult);
        Assert.True(result.Task.Wait(TimeSpan.FromSeconds(30)), "No result in time; the log:\n" + string.Join("\n", Messages.TakeLast(10)));
        return result.Task.Result;
    }
}

// The tests' host: boots the stand-in game once per run with the plug-ins loaded as BepInEx loads them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanbeNor.Tests;

public sealed class HostFixture : IDisposable, ILogListener
{
    private readonly List<string> log = new();
    public string SaveDataPath { get; } = Path.Combine(Path.GetTempPath(), "LanbeNor-tests-" + Guid.NewGuid().ToString("N"));

    public HostFixture()
    {
        BepInEx.Logging.Logger.Listeners.Add(this);
        Chainloader.Start(AppContext.BaseDirectory);
        HostBoot.Start(SaveDataPath);
        EngineLoop.Frames(3, 0.02f);
    }

    public void LogEvent(object sender, LogEventArgs eventArgs)
    {
        lock (log) log.Add(eventArgs.Level + ": " + eventArgs.Data);
    }

    /// <summary>The log lines written since the mark returned by <see cref="Mark"/>.</summary>
    public int Mark() { lock (log) return log.Count; }
    public IReadOnlyList<string> LogSince(int mark) { lock (log) return log.Skip(mark).ToList(); }

    public void Dispose()
    {
        Application.Quit();
        BepInEx.Logging.Logger.Listeners.Remove(this);
        if (Directory.Exists(SaveDataPath)) Directory.Delete(SaveDataPath, true);
    }
}

[CollectionDefinition("Host")]
public sealed class HostCollection : ICollectionFixture<HostFixture> { }

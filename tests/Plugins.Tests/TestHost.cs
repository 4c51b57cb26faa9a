using System.Reflection;
using Finkit.ManicTime.Client.Windows.Plugins;
using Finkit.ManicTime.Shared.AppSettings;

namespace Plugins.Tests;

/// <summary>A host in a fresh data folder that joins the given plug-in assemblies as the host does.</summary>
public sealed class TestHost : IDisposable
{
    public TestHost(params Assembly[] pluginAssemblies) : this(null, pluginAssemblies)
    {
    }

    /// <summary><paramref name="beforeStart"/> runs on the settings and data folder before any plug-in is joined.</summary>
    public TestHost(Action<GlobalAppSettings, string> beforeStart, params Assembly[] pluginAssemblies)
    {
        DataDir = Directory.CreateTempSubdirectory("plugins-tests-").FullName;
        Settings = new GlobalAppSettings(DataDir);
        beforeStart?.Invoke(Settings, DataDir);
        Plugins = new PluginHost(Settings, pluginAssemblies);
    }

    public string DataDir { get; }
    public GlobalAppSettings Settings { get; }
    public PluginHost Plugins { get; }

    public T Get<T>() where T : notnull => (T)Plugins.Services.GetService(typeof(T))!;

    public void Dispose()
    {
        Plugins.Dispose();
        Directory.Delete(DataDir, true);
    }
}

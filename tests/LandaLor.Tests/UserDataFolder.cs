using Xunit;

namespace LandaLor.Tests;

/// <summary>
/// Points the app's application-data folder (which follows XDG_CONFIG_HOME on Linux) at a fresh
/// temporary folder for one test, and restores it afterwards. Tests that use it share the
/// "UserData" collection, so they never run at the same time.
/// </summary>
public sealed class UserDataFolder : IDisposable
{
    readonly string? _previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public string Root { get; } = Directory.CreateTempSubdirectory("landalor-").FullName;

    public UserDataFolder() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previous);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

[CollectionDefinition("UserData", DisableParallelization = true)]
public class UserDataCollection { }

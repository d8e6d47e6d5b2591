/*
 * Points AppPaths at a fresh temporary data root for one test: on Linux the AppData folder that
 * AppPaths.Init starts from follows XDG_CONFIG_HOME, which must name an existing folder. Dispose
 * puts the variable back and deletes the folder. Tests that use it share the "AppPaths" collection
 * so they don't run at the same time.
 */
using GuluPet.Core;

namespace GuluPet.Tests;

public sealed class TempDataRoot : IDisposable
{
    private readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "gulupet-" + Guid.NewGuid().ToString("N"));

    public TempDataRoot()
    {
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
        AppPaths.Init();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
        try { Directory.Delete(Dir, true); } catch { }
    }
}

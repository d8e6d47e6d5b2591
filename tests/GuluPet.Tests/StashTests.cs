/*
 * Tests the file stash through StashService with the data root pointed at a temporary folder.
 * Only adding and relocating run here: the other members check paths with Windows separators.
 */
using GuluPet.Core;
using GuluPet.Files;
using Xunit;

namespace GuluPet.Tests;

[Collection("AppPaths")]
public class StashTests
{
    [Fact]
    public void AddFiles_ThenRelocate_EntryFollowsItsRenamedItem()
    {
        using var root = new TempDataRoot();
        var src = Path.Combine(root.Dir, "a.txt");
        File.WriteAllText(src, "stashed");
        var svc = new StashService();
        Assert.Equal(1, svc.AddFiles(new[] { src }, out var error));
        Assert.Null(error);
        Assert.False(File.Exists(src));
        var entry = Assert.Single(svc.Entries);

        // The new folder already holds an a.txt: it stays, and the entry names the moved item.
        var newDir = Path.Combine(root.Dir, "moved");
        Directory.CreateDirectory(newDir);
        File.WriteAllText(Path.Combine(newDir, "a.txt"), "already there");
        bool ok = svc.Relocate(AppPaths.StashDir, newDir, out _);
        AppPaths.StashDirOverride = null;
        Assert.True(ok);
        Assert.Equal("a-1.txt", entry.StoredName);
        Assert.Equal("stashed", File.ReadAllText(Path.Combine(newDir, entry.StoredName)));
        Assert.Equal("already there", File.ReadAllText(Path.Combine(newDir, "a.txt")));
        Assert.Contains("a-1.txt", File.ReadAllText(AppPaths.StashFile));
    }
}

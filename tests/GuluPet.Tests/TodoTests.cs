/*
 * Tests the to-do job through TodoService with the data root pointed at a temporary folder.
 * Start is never called, so no WPF type is loaded.
 */
using GuluPet.Core;
using GuluPet.Todos;
using Xunit;

namespace GuluPet.Tests;

// Tests that re-point the static AppPaths share this collection so they do not run in parallel.
[Collection("AppPaths")]
public class TodoTests
{
    [Fact]
    public void AddToggleRemoveRemindOnceAndPersist()
    {
        using var root = new TempDataRoot();
        Assert.StartsWith(root.Dir, AppPaths.TodoFile);

        var svc = new TodoService();
        svc.Load();
        int changed = 0;
        var fired = new List<TodoItem>();
        svc.Changed += () => changed++;
        svc.Due += fired.Add;

        var a = svc.Add("写周报");
        var b = svc.Add("到点的事", DateTime.Now.AddSeconds(-1));
        Assert.Equal(new[] { b.Id, a.Id }, svc.Items.Select(t => t.Id));

        svc.Toggle(a.Id);
        Assert.True(a.Done);
        Assert.Equal(1, svc.OpenCount);

        svc.CheckDue();
        svc.CheckDue();
        Assert.Same(b, Assert.Single(fired));

        svc.Remove(b.Id);
        Assert.Equal(4, changed);

        // A fresh service reads back what the changes saved.
        var reloaded = new TodoService();
        reloaded.Load();
        var only = Assert.Single(reloaded.Items);
        Assert.Equal(a.Id, only.Id);
        Assert.Equal("写周报", only.Text);
        Assert.True(only.Done);
        var saved = File.ReadAllText(AppPaths.TodoFile);
        Assert.Contains("\"items\"", saved);
        Assert.Contains("写周报", saved);
    }

    [Fact]
    public void BlankTextIsRefused()
    {
        var svc = new TodoService();
        int changed = 0;
        svc.Changed += () => changed++;

        Assert.Null(svc.Add("   "));
        Assert.Empty(svc.Items);
        Assert.Equal(0, changed);
    }
}

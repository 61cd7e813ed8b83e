using Xunit;

namespace Reno.Tests;

public class RenameTests : IDisposable
{
    private readonly TempFolder folder = new(), settings = new();

    private RenameEngine Engine() => new(settings.PathOf("RENO/last-batch.json"));

    private List<RenameItem> Shift(params string[] names)
    {
        foreach (var name in names) File.WriteAllText(folder.PathOf(name), "content of " + name);
        var plan = RenameEngine.Plan(RenameEngine.Scan(folder.Path).Where(f => names.Contains(f.Name)).OrderBy(f => f.Name),
            new RenameOptions(2, 1, 1, "", "", false));
        RenameEngine.Validate(folder.Path, plan);
        return plan;
    }

    private void AssertOriginalNames(params string[] names)
    {
        Assert.Equal(names, Directory.GetFileSystemEntries(folder.Path).Select(Path.GetFileName).Order());
        foreach (var name in names) Assert.Equal("content of " + name, File.ReadAllText(folder.PathOf(name)));
    }

    [Fact]
    public void ExecuteRenamesTheBatchAndUndoRestoresIt()
    {
        var engine = Engine();

        Assert.Equal(3, engine.Execute(folder.Path, Shift("1.png", "2.png", "3.png")));

        Assert.Equal("content of 3.png", File.ReadAllText(folder.PathOf("4.png")));
        Assert.Equal(["2.png", "3.png", "4.png"], RenameEngine.Scan(folder.Path).Select(f => f.Name).Order());
        var journal = Engine().ReadJournal();
        Assert.False(journal!.Pending);
        Assert.Equal(3, journal.Entries.Count);
        Assert.Equal(3, Engine().Undo());
        AssertOriginalNames("1.png", "2.png", "3.png");
        Assert.Null(engine.ReadJournal());
    }

    [Fact]
    public void AFailedBatchStaysPendingAndUndoRestoresEveryName()
    {
        // The second pass fails: a folder now stands where the last file should go.
        var plan = Shift("1.png", "2.png");
        Directory.CreateDirectory(folder.PathOf("3.png"));

        Assert.ThrowsAny<IOException>(() => Engine().Execute(folder.Path, plan));

        Assert.True(Engine().ReadJournal()!.Pending);
        Engine().Undo();
        Directory.Delete(folder.PathOf("3.png"));
        AssertOriginalNames("1.png", "2.png");
    }

    [Fact]
    public void UndoOfABatchStoppedInTheFirstPassLeavesUnmovedFilesInPlace()
    {
        // The first pass fails at the second file, which is gone: 3.png never moved, and 3.png is
        // also the new name of 2.png, which Undo must not take back.
        var plan = Shift("1.png", "2.png", "3.png");
        File.Delete(folder.PathOf("2.png"));

        Assert.ThrowsAny<IOException>(() => Engine().Execute(folder.Path, plan));

        Assert.Equal(1, Engine().Undo());
        Assert.Null(Engine().ReadJournal());
        AssertOriginalNames("1.png", "3.png");
    }

    [Fact]
    public void AnUndoThatFailsPartwayCanBeRunAgain()
    {
        var engine = Engine();
        engine.Execute(folder.Path, Shift("a.png", "b.png"));
        Directory.CreateDirectory(folder.PathOf("b.png"));

        // a.png is back before b.png finds its name taken; the second run must not look for a.png's new name.
        Assert.ThrowsAny<IOException>(() => engine.Undo());
        Directory.Delete(folder.PathOf("b.png"));
        engine.Undo();

        AssertOriginalNames("a.png", "b.png");
    }

    public void Dispose()
    {
        folder.Dispose();
        settings.Dispose();
    }
}

/*
 * Tests how Plan numbers, pads, prefixes and suffixes names, and its overflow check, on FileItem
 * lists that need no real files; the Validate tests write real files into a temporary folder.
 */
using Xunit;

namespace Reno.Tests;

public class SequenceTests
{
    private static readonly RenameOptions Options = new(1, 1, 4, "", "", false);

    private static List<FileItem> Files(params string[] names) => names.Select(n => new FileItem(n, 0, default)).ToList();

    [Fact]
    public void PlanNumbersEachFileAndKeepsItsExtension()
    {
        var plan = RenameEngine.Plan(Files("b.png", "a.JPG", "notes"), new RenameOptions(5, 10, 3, "shot_", "_v", false));

        // Start 5 and step 10 give 5, 15, 25, padded to three digits; "notes" has no extension, so
        // nothing follows the suffix.
        Assert.Equal(["shot_005_v.png", "shot_015_v.JPG", "shot_025_v"], plan.Select(i => i.NewName));
    }

    [Fact]
    public void PlanWithKeepNamePutsTheOriginalNameBeforeTheNumber()
    {
        var plan = RenameEngine.Plan(Files("render.png"), Options with { Prefix = "shot_", KeepName = true });

        Assert.Equal("shot_render_0001.png", Assert.Single(plan).NewName);
    }

    [Fact]
    public void PlanPastTheNumericRangeThrowsOverflow()
    {
        // The second file needs long.MaxValue + 1, which the checked sum refuses.
        Assert.Throws<OverflowException>(() => RenameEngine.Plan(Files("a", "b"), Options with { Start = long.MaxValue }));
    }

    [Fact]
    public void ValidatePassesAShiftWithinThePlan()
    {
        using var folder = new TempFolder();
        foreach (var name in new[] { "1.png", "2.png" }) File.WriteAllText(folder.PathOf(name), name);

        // 1.png takes 2.png, a name the plan itself frees, and 3.png is unused.
        RenameEngine.Validate(folder.Path, RenameEngine.Plan(Files("1.png", "2.png"), Options with { Start = 2, Digits = 1 }));
    }

    [Fact]
    public void ValidateRefusesPlansThatCannotRun()
    {
        using var folder = new TempFolder();
        foreach (var name in new[] { "a.png", "b.png", "0002.PNG" }) File.WriteAllText(folder.PathOf(name), name);
        // Under the default options b.png would become 0002.png, which matches 0002.PNG when case
        // is ignored.
        var files = Files("a.png", "b.png");

        // A name taken by a file outside the plan, a duplicate new name, an invalid name, a file that is gone.
        Assert.Throws<InvalidOperationException>(() => RenameEngine.Validate(folder.Path, RenameEngine.Plan(files, Options)));
        // With step 0 both files get 0001.png.
        Assert.Throws<InvalidOperationException>(() => RenameEngine.Validate(folder.Path, RenameEngine.Plan(files, Options with { Step = 0 })));
        // The slash is among the invalid file name characters.
        Assert.Throws<InvalidOperationException>(() => RenameEngine.Validate(folder.Path, RenameEngine.Plan(files, Options with { Prefix = "a/" })));
        // c.png was never written to the folder.
        Assert.Throws<InvalidOperationException>(() => RenameEngine.Validate(folder.Path, RenameEngine.Plan(Files("c.png"), Options)));
    }
}

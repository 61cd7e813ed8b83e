/*
 * Checks that Scan returns only a folder's own files with their sizes, and that
 * NaturalNameComparer sorts digit runs as numbers.
 */
using ObdeRex;
using Xunit;

namespace Reno.Tests;

public class ScanTests
{
    [Fact]
    public void ScanListsTheFolderOwnFilesOnly()
    {
        using var folder = new TempFolder();
        File.WriteAllText(folder.PathOf("a.png"), "abc");
        Directory.CreateDirectory(folder.PathOf("sub"));
        File.WriteAllText(folder.PathOf("sub/b.png"), "x");

        var files = RenameEngine.Scan(folder.Path);

        var file = Assert.Single(files);
        Assert.Equal(("a.png", 3L), (file.Name, file.Size));
    }

    [Fact]
    public void ComparerOrdersDigitsAsNumbersIgnoringCase()
    {
        var names = new List<string> { "img10", "IMG10", "img2" };
        names.Sort(new NaturalNameComparer());
        // img2 leads because 2 is less than 10; IMG10 and img10 tie ignoring case, and the ordinal
        // fallback puts uppercase first.
        Assert.Equal(["img2", "IMG10", "img10"], names);
    }
}

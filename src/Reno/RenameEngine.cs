using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Reno;

public record FileItem(string Name, long Size, DateTime Modified);

public record RenameOptions(long Start, long Step, int Digits, string Prefix, string Suffix, bool KeepName);

public record RenameItem(FileItem File, string NewName);

// One file of a batch: its name before, the temporary name it passes through, and its name after.
public record JournalEntry(string Original, string Temporary, string NewName);

// Pass tells where the files of a pending batch can be: in pass 1 each one is under its original
// or temporary name, in pass 2 under its temporary or new name.
public record RenameJournal(string Folder, List<JournalEntry> Entries, bool Pending, int Pass);

public class RenameEngine
{
    private readonly string journalPath;

    public RenameEngine(string journalPath)
    {
        this.journalPath = journalPath;
    }

    public static List<FileItem> Scan(string folder)
    {
        // Only the folder's own files: subfolders and their files are left out.
        return new DirectoryInfo(folder).EnumerateFiles()
            .Select(f => new FileItem(f.Name, f.Length, f.LastWriteTime)).ToList();
    }

    public static List<RenameItem> Plan(IEnumerable<FileItem> files, RenameOptions options)
    {
        return files.Select((file, index) =>
        {
            var number = checked(options.Start + options.Step * index)
                .ToString("D" + options.Digits, CultureInfo.InvariantCulture);
            var stem = options.KeepName ? Path.GetFileNameWithoutExtension(file.Name) + "_" : "";
            return new RenameItem(file, options.Prefix + stem + number + options.Suffix + Path.GetExtension(file.Name));
        }).ToList();
    }

    public static void Validate(string folder, IEnumerable<RenameItem> plan)
    {
        var items = plan.ToList();
        // Names the plan renames are freed by the batch itself, so they are no conflict. Windows
        // ignores case in names, and so do these checks.
        var renamed = items.Select(i => i.File.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var taken = Directory.EnumerateFileSystemEntries(folder).Select(Path.GetFileName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var invalid = Path.GetInvalidFileNameChars();
        foreach (var item in items)
        {
            if (item.NewName.Length == 0 || item.NewName.IndexOfAny(invalid) >= 0)
                throw new InvalidOperationException($"«{item.NewName}» no es un nombre de archivo válido.");
            if (!targets.Add(item.NewName))
                throw new InvalidOperationException($"Más de un archivo recibiría el nombre «{item.NewName}».");
            if (!File.Exists(Path.Combine(folder, item.File.Name)))
                throw new InvalidOperationException($"«{item.File.Name}» ya no está en la carpeta. Actualizala.");
            if (taken.Contains(item.NewName) && !renamed.Contains(item.NewName))
                throw new InvalidOperationException($"Ya hay un archivo o carpeta llamado «{item.NewName}».");
        }
    }

    public int Execute(string folder, IEnumerable<RenameItem> plan)
    {
        folder = Path.GetFullPath(folder);
        var entries = plan.Where(i => i.File.Name != i.NewName)
            .Select(i => new JournalEntry(i.File.Name, $".reno-{Guid.NewGuid():N}.tmp", i.NewName)).ToList();
        if (entries.Count == 0) return 0;
        var journal = new RenameJournal(folder, entries, true, 1);
        WriteJournal(journal);
        // Every file first leaves its name for a temporary one, so that names freed inside the
        // batch (shifts, swaps, changes of case) are free when the second pass takes them.
        foreach (var entry in entries)
            File.Move(Path.Combine(folder, entry.Original), Path.Combine(folder, entry.Temporary));
        WriteJournal(journal with { Pass = 2 });
        foreach (var entry in entries)
            File.Move(Path.Combine(folder, entry.Temporary), Path.Combine(folder, entry.NewName));
        WriteJournal(journal with { Pending = false, Pass = 2 });
        return entries.Count;
    }

    public RenameJournal? ReadJournal()
    {
        return File.Exists(journalPath) ? JsonSerializer.Deserialize<RenameJournal>(File.ReadAllText(journalPath)) : null;
    }

    public int Undo()
    {
        var journal = ReadJournal() ?? throw new InvalidOperationException("No hay un lote para deshacer.");
        var moved = new List<JournalEntry>();
        foreach (var entry in journal.Entries)
        {
            var temporary = Path.Combine(journal.Folder, entry.Temporary);
            if (!File.Exists(temporary))
            {
                // A file that never left its original name stays where it is.
                if (journal.Pass == 1) continue;
                File.Move(Path.Combine(journal.Folder, entry.NewName), temporary);
            }
            moved.Add(entry);
        }
        // Now every file is under its original or temporary name, as in pass 1, so an undo that
        // stops here can be run again.
        if (journal.Pass != 1) WriteJournal(journal with { Pending = true, Pass = 1 });
        foreach (var entry in moved)
            File.Move(Path.Combine(journal.Folder, entry.Temporary), Path.Combine(journal.Folder, entry.Original));
        File.Delete(journalPath);
        return moved.Count;
    }

    private void WriteJournal(RenameJournal journal)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(journalPath)!);
        File.WriteAllText(journalPath, JsonSerializer.Serialize(journal));
    }
}

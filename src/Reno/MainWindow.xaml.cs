/*
 * A WPF window that lets a user pick a folder, filter and sort its files, preview new sequential
 * names and run or undo a batch rename through RenameEngine. Data moves in one direction:
 * LoadFolder scans the folder into files, RebuildRows filters and sorts them into rows, and
 * Preview builds plan from the checked rows and the option inputs, then validates it and decides
 * whether renaming is allowed. RunOperation runs a rename or undo on the thread pool, then rescans
 * and refreshes the history. The shared flags gate every step: busy blocks overlapping work, ready
 * blocks handlers during startup, pending blocks renaming, and demo marks synthetic content.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using ObdeRex;

namespace Reno;

public partial class MainWindow : Window
{
    /// <summary>
    /// Native DWM call used once, when the window handle is created; its HRESULT is ignored.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint handle, int attribute, ref int value, int size);

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        var dark = 1;
        // The window handle exists only from OnSourceInitialized onward, so the attribute is set
        // here and not in the constructor; the value named dark is passed by reference as the API
        // requires.
        _ = DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, 20, ref dark, sizeof(int));
    }

    /// <summary>
    /// The journal of the last batch lives in a file under local application data, so
    /// RefreshHistory can find a batch left by an earlier session.
    /// </summary>
    private readonly RenameEngine engine = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENO", "last-batch.json"));
    private readonly NaturalNameComparer comparer = new();
    private string? folder;
    private List<FileItem> files = new();
    private List<PreviewRow> rows = new();
    private List<RenameItem> plan = new List<RenameItem>();
    /// <summary>
    /// ready blocks handlers until construction ends; busy marks a running scan or batch; pending
    /// mirrors an interrupted journal; demo marks synthetic files that must never be renamed.
    /// </summary>
    private bool ready, demo, busy, pending;

    public MainWindow()
    {
        InitializeComponent();
        // Set only after InitializeComponent, so change events raised while the XAML loads return
        // early instead of touching controls that are not yet built.
        ready = true;
        Closing += (_, e) =>
        {
            // Closing is refused while a batch or scan runs, so the window cannot close partway
            // through renaming.
            if (busy) e.Cancel = true;
        };
        RefreshHistory();
        Preview();
    }

    private void RefreshHistory()
    {
        try
        {
            var journal = engine.ReadJournal();
            // pending is true only when a journal exists and reports Pending; a missing journal
            // counts as not pending.
            pending = journal?.Pending == true;
            UndoButton.IsEnabled = journal is not null;
            UndoButton.Content = pending ? "↶  Recuperar lote" : "↶  Deshacer último lote";
            UndoButton.ToolTip = journal is null ? "No hay un lote para deshacer" : $"Restaurar {journal.Entries.Count} archivos en {journal.Folder}";
            if (pending) SetStatus("Hay un lote interrumpido para recuperar.", "Usá Recuperar lote antes de renombrar más archivos.", error: true);
        }
        catch (Exception ex)
        {
            // An unreadable history is treated as pending, so Preview returns before it can enable
            // renaming, and undo stays off.
            pending = true;
            UndoButton.IsEnabled = false;
            SetStatus("No se pudo leer el historial.", ex.Message, error: true);
        }
    }

    private async void Browse_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new Forms.FolderBrowserDialog
        {
            Description = "Elegí la carpeta con los archivos para renombrar",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false
        };
        if (folder is not null) dialog.InitialDirectory = folder;
        if (dialog.ShowDialog() == Forms.DialogResult.OK)
            await LoadFolder(dialog.SelectedPath);
    }

    private async Task LoadFolder(string path)
    {
        if (busy) return;
        busy = true; Workspace.IsEnabled = false;
        SetStatus("Leyendo carpeta…", "Preparando la vista previa.");
        try
        {
            // The scan runs off the UI thread, and fields are assigned only after it succeeds, so
            // a failed scan leaves the previous folder and list in place.
            var latestFiles = await Task.Run(() => RenameEngine.Scan(path));
            // Demo state is ephemeral and must never define the real rename target.
            demo = false;
            folder = Path.GetFullPath(path);
            files = latestFiles;
            FolderTitle.Text = new DirectoryInfo(folder).Name;
            FolderPath.Text = folder;
            RefreshButton.IsEnabled = true;
            RebuildRows();
        }
        catch (Exception ex)
        {
            SetStatus("No se pudo abrir la carpeta.", ex.Message, error: true);
        }
        finally { busy = false; Workspace.IsEnabled = true; }
    }
    private void RebuildRows()
    {
        if (!ready) return;
        // Index 4 is the custom-extension filter, the only case that shows the text box.
        CustomExtension.Visibility = FilterCombo.SelectedIndex == 4 ? Visibility.Visible : Visibility.Collapsed;
        // Custom text is split on commas, semicolons and spaces, and each part gets exactly one
        // leading dot: "png; .JPG" gives [".png", ".JPG"]. Empty custom text yields no extensions,
        // so no file passes.
        string[] extensions = FilterCombo.SelectedIndex switch
        {
            1 => [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".tif", ".tiff", ".heic", ".avif", ".exr"],
            2 => [".png"],
            3 => [".jpg", ".jpeg"],
            4 => CustomExtension.Text.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries)
                .Select(s => "." + s.Trim().TrimStart('.')).ToArray(),
            _ => []
        };
        // Index 0 shows every file; any other index matches extensions ignoring case.
        var filtered = files.Where(f => FilterCombo.SelectedIndex == 0
            || extensions.Contains(Path.GetExtension(f.Name), StringComparer.OrdinalIgnoreCase));
        // The date sorts break ties by natural name order, so files with equal timestamps stay in
        // a stable sequence.
        var sorted = SortCombo.SelectedIndex switch
        {
            1 => filtered.OrderByDescending(f => f.Name, comparer),
            2 => filtered.OrderBy(f => f.Modified).ThenBy(f => f.Name, comparer),
            3 => filtered.OrderByDescending(f => f.Modified).ThenBy(f => f.Name, comparer),
            _ => filtered.OrderBy(f => f.Name, comparer)
        };
        // Preserve the checkbox state when this list is rebuilt for filter/sort.
        var selection = rows.ToDictionary(r => r.Name, r => r.Selected, StringComparer.OrdinalIgnoreCase);
        // Files seen for the first time start checked; a file that was unchecked stays unchecked
        // after filtering or sorting.
        rows = sorted.Select(f => new PreviewRow(f) { Selected = !selection.TryGetValue(f.Name, out var selected) || selected }).ToList();
        FilesGrid.ItemsSource = rows;
        CountText.Text = $"{rows.Count} {(rows.Count == 1 ? "archivo" : "archivos")}";
        EmptyPanel.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        FilesGrid.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        SelectAllButton.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        EmptyTitle.Text = folder is null ? "Tus archivos, en orden" : "No hay archivos para mostrar";
        EmptyHint.Text = folder is null
            ? "Elegí una carpeta y revisá los nuevos nombres acá."
            : "Probá otro filtro o elegí una carpeta con archivos.\nLas subcarpetas no se incluyen.";
        EmptyBrowseButton.Visibility = folder is null ? Visibility.Visible : Visibility.Collapsed;
        Preview();
    }

    private RenameOptions Options()
    {
        // A non-numeric field throws here, and Preview catches it to show the message and blank
        // the previews.
        if (!long.TryParse(StartInput.Text, out var start) || !long.TryParse(StepInput.Text, out var step)
            || !int.TryParse(DigitsInput.Text, out var digits))
            throw new ArgumentException("Inicio, incremento y dígitos deben ser números enteros.");
        return new RenameOptions(start, step, digits, PrefixInput.Text, SuffixInput.Text, KeepNameCheck.IsChecked == true);
    }

    private void Preview()
    {
        if (!ready) return;
        RenameButton.IsEnabled = false;
        plan = new();
        var selected = rows.Where(r => r.Selected).ToList();
        SelectionText.Text = rows.Count == 0 ? "Seleccioná los archivos que querés renombrar." : $"{selected.Count} de {rows.Count} seleccionados";
        SelectAllButton.Content = selected.Count == rows.Count ? "Deseleccionar todos" : "Seleccionar todos";
        try
        {
            var options = Options();
            // Three blank placeholders with KeepName off show the first three names of the
            // sequence, whatever is selected.
            var placeholders = new[]
            {
                new FileItem("", 0, default), new FileItem("", 0, default), new FileItem("", 0, default)
            };
            var sample = RenameEngine.Plan(placeholders, options with { KeepName = false });
            SequenceExample.Text = string.Join(" → ", sample.Select(r => r.NewName));
            plan = RenameEngine.Plan(selected.Select(r => r.File), options);
            var previews = plan.ToDictionary(r => r.File.Name, r => r.NewName, StringComparer.OrdinalIgnoreCase);
            // Rows outside the plan (unchecked or filtered) show "—".
            foreach (var row in rows) row.NewName = previews.TryGetValue(row.Name, out var name) ? name : "—";
            // Returning here skips validation and leaves RenameButton disabled until the pending
            // batch is recovered.
            if (pending) { SetStatus("Hay un lote pendiente.", "Recuperá los nombres originales antes de continuar.", error: true); return; }
            // Validate checks the plan against the real folder and throws into the catch below;
            // the demo's placeholder folder is never validated.
            if (folder is not null && !demo) RenameEngine.Validate(folder, plan);
            // Only entries whose name actually changes count; a plan whose names all match leaves
            // renaming disabled.
            var changes = plan.Count(r => r.File.Name != r.NewName);
            RenameButton.Content = changes > 0 ? $"Renombrar {changes} {(changes == 1 ? "archivo" : "archivos")}  →" : "Renombrar archivos  →";
            RenameButton.IsEnabled = folder is not null && changes > 0 && !demo;
            if (demo) SetStatus("Ejemplo de una secuencia PNG.", "Elegí tu carpeta para empezar a renombrar.");
            else if (folder is null) SetStatus("Todo listo para empezar.", "Tus archivos permanecen en la misma carpeta.");
            else if (selected.Count == 0) SetStatus("Seleccioná al menos un archivo.", "Solo se numeran los archivos marcados.");
            else if (changes == 0) SetStatus("Los nombres ya coinciden.", "Cambiá la configuración para crear otra secuencia.");
            else SetStatus($"{changes} {(changes == 1 ? "archivo listo" : "archivos listos")} para renombrar.",
                "Revisá la vista previa. Podés deshacer el último lote.");
        }
        catch (Exception ex)
        {
            // OverflowException gets its own message because it signals a sequence too long for
            // the chosen numbers.
            SetStatus("Revisá la configuración.", ex is OverflowException
                ? "La secuencia excede el número máximo permitido." : ex.Message, error: true);
            foreach (var row in rows) row.NewName = "—";
        }
    }

    private async void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (folder is null || busy || demo) return;
        // Preview runs again so the plan and validation match the current inputs; if it disabled
        // the button, nothing is renamed.
        Preview();
        if (!RenameButton.IsEnabled) return;
        var currentFolder = folder;
        // The plan is copied because a later Preview replaces plan while the batch is still
        // running.
        var currentPlan = plan.ToArray();
        await RunOperation(() => engine.Execute(currentFolder, currentPlan),
            "Renombrando archivos…", "renombrados");
    }

    private async void Undo_Click(object sender, RoutedEventArgs e)
        => await RunOperation(engine.Undo, "Restaurando nombres…", "restaurados");

    private async Task RunOperation(Func<int> action, string message, string done)
    {
        if (busy) return;
        busy = true;
        Workspace.IsEnabled = false;
        SetStatus(message, "Esperá a que termine el lote.");
        string? failure = null;
        var count = 0;
        try
        {
            // The DesktopLicense check runs before the action; if it throws, the message is
            // recorded as the failure and the action never runs.
            await ObdeRex.DesktopLicense.RequireAsync();
            count = await Task.Run(action);
        }
        catch (Exception ex)
        {
            failure = ex.Message;
        }
        // The rescan and history refresh run even after a failure, so the list reflects whatever
        // the batch changed on disk.
        try
        {
            if (folder is not null && !demo)
                files = await Task.Run(() => RenameEngine.Scan(folder));
            RefreshHistory();
            RebuildRows();
            if (failure is null)
                SetStatus($"✓ {count} {(count == 1 ? "archivo" : "archivos")} {done}.",
                    done == "renombrados" ? "Podés deshacer este lote, incluso después de cerrar RENO." : "Los archivos recuperaron sus nombres originales.");
            else
                SetStatus("No se pudo completar el lote.", failure, error: true);
        }
        catch (Exception ex)
        {
            // If the rescan fails, the lists and plan are cleared so a stale plan cannot be
            // renamed; the user must reload the folder.
            files.Clear();
            rows.Clear();
            plan.Clear();
            FilesGrid.ItemsSource = null;
            RenameButton.IsEnabled = false;
            SetStatus("Actualizá la carpeta antes de continuar.", failure ?? ex.Message, error: true);
        }
        finally
        {
            busy = false;
            Workspace.IsEnabled = true;
        }
    }

    private void SetStatus(string title, string hint, bool error = false)
    {
        StatusText.Text = title;
        // A distinct colour marks errors; the hint text keeps its own style.
        StatusText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(error ? "#FFA38F" : "#EDF1FA"));
        StatusHint.Text = hint;
    }

    private void Options_Changed(object sender, RoutedEventArgs e) { if (ready) Preview(); }
    private void Filter_Changed(object sender, RoutedEventArgs e) { if (ready) RebuildRows(); }
    /// <summary>
    /// Not guarded by ready here because Preview checks it itself.
    /// </summary>
    private void RowSelection_Click(object sender, RoutedEventArgs e) => Preview();

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        // If every row is checked, all are unchecked; otherwise all are checked. An empty list
        // stays as it is.
        var select = !rows.All(r => r.Selected);
        foreach (var row in rows) row.Selected = select;
        // The grid is redrawn so its checkboxes show the values just written to the rows.
        FilesGrid.Items.Refresh();
        Preview();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) { if (folder is not null) await LoadFolder(folder); }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Drops are refused while busy; the Copy effect only shapes the cursor, because nothing is
        // copied.
        e.Effects = !busy && e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        // Only the first dropped path is used; a dropped file loads the folder that contains it.
        if (busy || e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } paths) return;
        var candidate = paths[0];
        if (Directory.Exists(candidate)) await LoadFolder(candidate);
        else if (File.Exists(candidate)) await LoadFolder(Path.GetDirectoryName(candidate)!);
    }

    /// <summary>
    /// Fills the window with twelve synthetic PNG names, waits 900 ms for layout and rendering,
    /// saves the window as a PNG at screenshotPath and closes. File i gets 1546240 + i * 80220
    /// bytes, so file 1 is 1626460. folder is set to "demo" so the folder-based layout shows, while
    /// the demo flag keeps validation and renaming off.
    /// </summary>
    public void ShowDemo(string screenshotPath)
    {
        demo = true; folder = "demo"; FolderTitle.Text = "Secuencia de renders"; FolderPath.Text = "Ejemplo · 12 imágenes PNG";
        files = Enumerable.Range(1, 12).Select(i => new FileItem($"render_final_{i:00}.png", 1546240 + i * 80220L, DateTime.UtcNow)).ToList();
        RebuildRows();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            var root = (FrameworkElement)Content;
            // ActualWidth and ActualHeight exclude the root's margins, so the margins are added to
            // fit the whole client area in the bitmap.
            var bitmap = new RenderTargetBitmap((int)(root.ActualWidth + root.Margin.Left + root.Margin.Right),
                (int)(root.ActualHeight + root.Margin.Top + root.Margin.Bottom), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(this);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = File.Create(screenshotPath);
            encoder.Save(stream);
            Close();
        };
        timer.Start();
    }
}

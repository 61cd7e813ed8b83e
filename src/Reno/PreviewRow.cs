/*
 * Display row for one file in a rename preview, exposing its name, formatted size, proposed new
 * name and a selection marker to data binding.
 */
using System.ComponentModel;

namespace Reno {
    public sealed class PreviewRow : INotifyPropertyChanged {
        public FileItem File { get; }
        public string Name { get { return File.Name; } }
        public string Arrow { get { return Selected ? "→" : ""; } }
        public string SizeText {
            // Binary units with at most one decimal. For example, 1023 becomes "1023 B", 1536
            // becomes "1.5 KB" and 1048576 becomes "1 MB".
            get { return File.Size >= 1024 ? File.Size >= 1048576 ? (File.Size / 1048576.0).ToString("0.#") + " MB" : (File.Size / 1024.0).ToString("0.#") + " KB" : File.Size + " B"; }
        }
        private string newName = "";
        public string NewName {
            get { return newName; }
            // Also raises Arrow so that bindings re-read the marker whenever a new name is set.
            set { newName = value; if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs("NewName")); PropertyChanged(this, new PropertyChangedEventArgs("Arrow")); } }
        }
        public bool Selected { get; set; } = true;
        public PreviewRow(FileItem file) { File = file; }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}

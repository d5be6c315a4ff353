// Stand-in for Xam.Plugin.FilePicker: the person at the host types the file's path.
using System.IO;
using System.Threading.Tasks;

namespace Plugin.FilePicker.Abstractions
{
    public class FileData
    {
        public string FilePath { get; set; }
        public string FileName => Path.GetFileName(FilePath);
        public byte[] DataArray => File.ReadAllBytes(FilePath);
    }
}

namespace Plugin.FilePicker
{
    using Plugin.FilePicker.Abstractions;

    public class FilePickerImplementation
    {
        public Task<FileData> PickFile()
        {
            // No picker appears; the typed path is returned without checking that the file exists.
            string path = Plugins.Host.Ask("file path");
            return Task.FromResult(string.IsNullOrEmpty(path) ? null : new FileData { FilePath = path });
        }
    }

    public static class CrossFilePicker
    {
        public static FilePickerImplementation Current { get; } = new FilePickerImplementation();
    }
}

// Stand-in for Xam.Plugin.Media (the phone's photo picker): the person at the host types the photo's path.
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize { Small, Medium, Large, Full }

    public class PickMediaOptions
    {
        public PhotoSize PhotoSize { get; set; }
    }

    public class MediaFile
    {
        public string Path { get; set; }
    }

    public interface IMedia
    {
        bool IsPickPhotoSupported { get; }
        Task<bool> Initialize();
        Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null);
    }
}

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static IMedia Current { get; } = new PhotoPicker();
    }

    class PhotoPicker : IMedia
    {
        public bool IsPickPhotoSupported => true;

        public Task<bool> Initialize() => Task.FromResult(true);

        /// <summary>
        /// PhotoSize is ignored, unlike the plug-in, which resizes; the typed path is returned
        /// unchecked.
        /// </summary>
        public Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null)
        {
            string path = Plugins.Host.Ask("photo path");
            return Task.FromResult(string.IsNullOrEmpty(path) ? null : new MediaFile { Path = path });
        }
    }
}

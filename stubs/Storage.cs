// Stand-in for the WinRT and phone storage APIs (Windows.Storage, SharedAccess, Microsoft.Phone.Storage) on this machine's folders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PhoneStandIn;
using IOPath = System.IO.Path;

namespace Windows.Storage
{
    public enum CreationCollisionOption
    {
        ReplaceExisting
    }

    public enum NameCollisionOption
    {
        ReplaceExisting
    }

    [Flags]
    public enum StorageItemTypes
    {
        None = 0,
        File = 1,
        Folder = 2
    }

    public interface IStorageItem
    {
        string Name { get; }
        string Path { get; }
        bool IsOfType(StorageItemTypes type);
        Task DeleteAsync();
    }

    public interface IStorageFile : IStorageItem
    {
    }

    public class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public StorageFolder LocalFolder
        {
            get { return new StorageFolder(LocalStore.Root); }
        }
    }

    public class StorageFolder : IStorageItem
    {
        internal StorageFolder(string path)
        {
            Path = path;
        }

        public string Name
        {
            get { return new DirectoryInfo(Path).Name; }
        }

        public string Path { get; }

        public bool IsOfType(StorageItemTypes type)
        {
            return (type & StorageItemTypes.Folder) != 0;
        }

        public Task DeleteAsync()
        {
            Directory.Delete(Path, true);
            return Task.CompletedTask;
        }

        public Task<IReadOnlyList<StorageFile>> GetFilesAsync()
        {
            IReadOnlyList<StorageFile> files = Directory.GetFiles(Path)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .Select(f => new StorageFile(f))
                .ToList();
            return Task.FromResult(files);
        }

        public Task<IReadOnlyList<IStorageItem>> GetItemsAsync()
        {
            IReadOnlyList<IStorageItem> items = Directory.GetDirectories(Path)
                .OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
                .Select(d => (IStorageItem)new StorageFolder(d))
                .Concat(GetFilesAsync().Result)
                .ToList();
            return Task.FromResult(items);
        }

        public Task<StorageFile> GetFileAsync(string name)
        {
            string path = IOPath.Combine(Path, name.Replace('\\', '/'));
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("File not found: " + name, path);
            }
            return Task.FromResult(new StorageFile(path));
        }

        public Task<StorageFile> CreateFileAsync(string name, CreationCollisionOption option)
        {
            string path = IOPath.Combine(Path, name.Replace('\\', '/'));
            File.WriteAllBytes(path, Array.Empty<byte>());
            return Task.FromResult(new StorageFile(path));
        }
    }

    public class StorageFile : IStorageFile
    {
        internal StorageFile(string fullPath)
        {
            FullPath = fullPath;
        }

        internal string FullPath { get; private set; }

        public string Name
        {
            get { return IOPath.GetFileName(FullPath); }
        }

        /// <summary>
        /// Gives the path relative to LocalStore.Root, such as saves/x.sav with the platform's
        /// separator. WinRT's StorageFile.Path is the full path on disk, as StorageFolder.Path
        /// still is in this stub.
        /// </summary>
        public string Path
        {
            get { return IOPath.GetRelativePath(LocalStore.Root, FullPath); }
        }

        public bool IsOfType(StorageItemTypes type)
        {
            return (type & StorageItemTypes.File) != 0;
        }

        public Task DeleteAsync()
        {
            File.Delete(FullPath);
            return Task.CompletedTask;
        }

        public Task RenameAsync(string desiredName)
        {
            string target = IOPath.Combine(IOPath.GetDirectoryName(FullPath), desiredName);
            if (File.Exists(target) || Directory.Exists(target))
            {
                throw new IOException("A file named " + desiredName + " already exists.");
            }
            File.Move(FullPath, target);
            FullPath = target;
            return Task.CompletedTask;
        }

        public Task<Windows.Storage.Streams.IRandomAccessStreamWithContentType> OpenReadAsync()
        {
            Windows.Storage.Streams.IRandomAccessStreamWithContentType stream = new Windows.Storage.Streams.FileRandomAccessStream(
                new FileStream(FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            return Task.FromResult(stream);
        }

        public Task<Windows.Storage.FileProperties.BasicProperties> GetBasicPropertiesAsync()
        {
            return Task.FromResult(new Windows.Storage.FileProperties.BasicProperties((ulong)new FileInfo(FullPath).Length));
        }
    }
}

namespace Windows.Storage.FileProperties
{
    public class BasicProperties
    {
        internal BasicProperties(ulong size)
        {
            Size = size;
        }

        public ulong Size { get; }
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStreamWithContentType : IDisposable
    {
        ulong Size { get; }
    }

    internal sealed class FileRandomAccessStream : IRandomAccessStreamWithContentType
    {
        private readonly FileStream stream;

        internal FileRandomAccessStream(FileStream stream)
        {
            this.stream = stream;
        }

        public ulong Size
        {
            get { return (ulong)stream.Length; }
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStorageExtensions
    {
        public static Task<Stream> OpenStreamForWriteAsync(this global::Windows.Storage.IStorageFile file)
        {
            string path = file is global::Windows.Storage.StorageFile storageFile ? storageFile.FullPath : IOPath.Combine(LocalStore.Root, file.Path);
            return Task.FromResult<Stream>(new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite));
        }
    }
}

namespace Windows.Phone.Storage.SharedAccess
{
    using Windows.Storage;

    public static class SharedStorageAccessManager
    {
        /// <summary>
        /// The token is taken as a path on this machine and its last part is returned. On the
        /// phone, a token is an opaque id that the system maps to the shared file's name.
        /// </summary>
        public static string GetSharedFileName(string fileToken)
        {
            return IOPath.GetFileName(fileToken);
        }

        /// <summary>
        /// Copies from the file that the token names as a path, replacing any file of the same name
        /// in the target folder.
        /// </summary>
        public static Task<StorageFile> CopySharedFileAsync(StorageFolder destinationFolder, string desiredNewName, NameCollisionOption option, string fileToken)
        {
            if (!File.Exists(fileToken))
            {
                throw new FileNotFoundException("Shared file not found: " + fileToken, fileToken);
            }
            string target = IOPath.Combine(destinationFolder.Path, desiredNewName);
            File.Copy(fileToken, target, true);
            return Task.FromResult(new StorageFile(target));
        }
    }
}

namespace Microsoft.Phone.Storage
{
    public static class ExternalStorage
    {
        public static Task<IEnumerable<ExternalStorageDevice>> GetExternalStorageDevicesAsync()
        {
            string root = Environment.GetEnvironmentVariable("SDCARD_DIR");
            IEnumerable<ExternalStorageDevice> devices = string.IsNullOrEmpty(root) || !Directory.Exists(root)
                ? new ExternalStorageDevice[0]
                : new[] { new ExternalStorageDevice(root) };
            return Task.FromResult(devices);
        }

        internal static string Join(string folder, string name)
        {
            name = name.Trim('\\');
            return folder.Length == 0 ? name : name.Length == 0 ? folder : folder + "\\" + name;
        }

        internal static string OnDisk(string root, string path)
        {
            return IOPath.Combine(root, path.Replace('\\', '/'));
        }
    }

    public class ExternalStorageDevice
    {
        private readonly string root;

        internal ExternalStorageDevice(string root)
        {
            this.root = root;
            RootFolder = new ExternalStorageFolder(root, "");
        }

        public ExternalStorageFolder RootFolder { get; }

        public Task<ExternalStorageFile> GetFileAsync(string filePath)
        {
            string path = ExternalStorage.Join("", filePath);
            if (!File.Exists(ExternalStorage.OnDisk(root, path)))
            {
                throw new FileNotFoundException("File not found on the SD card: " + filePath, filePath);
            }
            return Task.FromResult(new ExternalStorageFile(root, path));
        }
    }

    public class ExternalStorageFolder
    {
        private readonly string root;

        internal ExternalStorageFolder(string root, string path)
        {
            this.root = root;
            Path = path;
        }

        public string Name
        {
            get { return new DirectoryInfo(ExternalStorage.OnDisk(root, Path)).Name; }
        }

        public string Path { get; }

        public Task<IEnumerable<ExternalStorageFile>> GetFilesAsync()
        {
            IEnumerable<ExternalStorageFile> files = Directory.GetFiles(ExternalStorage.OnDisk(root, Path))
                .Select(f => IOPath.GetFileName(f))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Select(n => new ExternalStorageFile(root, ExternalStorage.Join(Path, n)))
                .ToList();
            return Task.FromResult(files);
        }

        public Task<IEnumerable<ExternalStorageFolder>> GetFoldersAsync()
        {
            IEnumerable<ExternalStorageFolder> folders = Directory.GetDirectories(ExternalStorage.OnDisk(root, Path))
                .Select(d => IOPath.GetFileName(d))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Select(n => new ExternalStorageFolder(root, ExternalStorage.Join(Path, n)))
                .ToList();
            return Task.FromResult(folders);
        }

        public Task<ExternalStorageFolder> GetFolderAsync(string name)
        {
            string path = ExternalStorage.Join(Path, name);
            if (!Directory.Exists(ExternalStorage.OnDisk(root, path)))
            {
                throw new FileNotFoundException("Folder not found on the SD card: " + name, name);
            }
            return Task.FromResult(new ExternalStorageFolder(root, path));
        }
    }

    public class ExternalStorageFile : IDisposable
    {
        private readonly string root;

        internal ExternalStorageFile(string root, string path)
        {
            this.root = root;
            Path = path;
        }

        public string Name
        {
            get { return Path.Substring(Path.LastIndexOf('\\') + 1); }
        }

        public string Path { get; }

        public Task<Stream> OpenForReadAsync()
        {
            return Task.FromResult<Stream>(new FileStream(ExternalStorage.OnDisk(root, Path), FileMode.Open, FileAccess.Read, FileShare.Read));
        }

        public void Dispose()
        {
        }
    }
}

namespace Windows.System
{
    public static class Launcher
    {
        public static List<Uri> Launched { get; } = new List<Uri>();

        /// <summary>
        /// Nothing is launched: the URI is only added to Launched and true is returned, whereas the
        /// phone passes it to the app or browser that handles it.
        /// </summary>
        public static Task<bool> LaunchUriAsync(Uri uri)
        {
            Launched.Add(uri);
            return Task.FromResult(true);
        }
    }
}

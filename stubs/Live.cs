// Stand-in for the Live SDK (Microsoft.Live): a small working replacement that works on the folder ONEDRIVE_DIR names, standing for the user's OneDrive.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Live
{
    public enum LiveConnectSessionStatus { Unknown, Connected, NotConnected }

    public class LiveConnectSession
    {
        internal LiveConnectSession(string rootFolder) { RootFolder = rootFolder; }
        internal string RootFolder { get; }
    }

    public class LiveConnectSessionChangedEventArgs : EventArgs
    {
        public LiveConnectSessionChangedEventArgs(LiveConnectSessionStatus status, LiveConnectSession session) { Status = status; Session = session; }
        public LiveConnectSessionStatus Status { get; }
        public LiveConnectSession Session { get; }
    }

    public class LiveConnectException : Exception { public LiveConnectException(string message) : base(message) { } }
    public class LiveAuthException : Exception { public LiveAuthException(string message) : base(message) { } }

    public enum OverwriteOption { DoNotOverwrite, Overwrite }

    public class LiveOperationProgress
    {
        internal LiveOperationProgress(long transferred, long total) { BytesTransferred = transferred; TotalBytes = total; }
        public long BytesTransferred { get; }
        public long TotalBytes { get; }
        public double ProgressPercentage => TotalBytes > 0 ? Math.Min(100.0, 100.0 * BytesTransferred / TotalBytes) : 0;
    }

    public class LiveOperationResult
    {
        internal LiveOperationResult(IDictionary<string, object> result) { Result = result; }
        public IDictionary<string, object> Result { get; }
    }

    public class LiveDownloadOperationResult
    {
        internal LiveDownloadOperationResult(Stream stream) { Stream = stream; }
        public Stream Stream { get; }
    }

    // A dictionary readable both by key and as dynamic members (result.id).
    internal class DynamicDictionary : DynamicObject, IDictionary<string, object>
    {
        private readonly Dictionary<string, object> d = new Dictionary<string, object>();
        private ICollection<KeyValuePair<string, object>> C => d;

        public override bool TryGetMember(GetMemberBinder binder, out object result) => d.TryGetValue(binder.Name, out result);
        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
        {
            result = null;
            return indexes.Length == 1 && indexes[0] is string key && d.TryGetValue(key, out result);
        }
        public override IEnumerable<string> GetDynamicMemberNames() => d.Keys;

        public object this[string key] { get => d[key]; set => d[key] = value; }
        public ICollection<string> Keys => d.Keys;
        public ICollection<object> Values => d.Values;
        public int Count => d.Count;
        public bool IsReadOnly => false;
        public void Add(string key, object value) => d.Add(key, value);
        public bool ContainsKey(string key) => d.ContainsKey(key);
        public bool Remove(string key) => d.Remove(key);
        public bool TryGetValue(string key, out object value) => d.TryGetValue(key, out value);
        public void Clear() => d.Clear();
        public void Add(KeyValuePair<string, object> item) => C.Add(item);
        public bool Contains(KeyValuePair<string, object> item) => C.Contains(item);
        public void CopyTo(KeyValuePair<string, object>[] array, int index) => C.CopyTo(array, index);
        public bool Remove(KeyValuePair<string, object> item) => C.Remove(item);
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => d.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => d.GetEnumerator();
    }

    public class LiveConnectClient
    {
        private const string RootId = "me/skydrive";
        private const int ChunkSize = 64 * 1024;
        private readonly string root;

        public LiveConnectClient(LiveConnectSession session)
        {
            root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(session.RootFolder));
        }

        public Task<LiveOperationResult> GetAsync(string path) => Task.Run(() =>
        {
            var (id, op) = Split(path);
            var (full, isFolder) = Resolve(id);
            if (op == "") return new LiveOperationResult(Item(full, isFolder));
            if (op != "files" || !isFolder) throw NotFound(path);
            var data = new DirectoryInfo(full).EnumerateFileSystemInfos()
                .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                .Select(i => (object)Item(i.FullName, i is DirectoryInfo)).ToList();
            return new LiveOperationResult(new DynamicDictionary { ["data"] = data });
        });

        public Task<LiveOperationResult> PostAsync(string path, IDictionary<string, object> body) => Task.Run(() =>
        {
            var (id, op) = Split(path);
            string dir = op == "" ? Folder(id) : throw NotFound(path);
            string name = body != null && body.TryGetValue("name", out object n) ? n as string : null;
            string full = Path.Combine(dir, name);
            if (File.Exists(full) || Directory.Exists(full))
                throw new LiveConnectException("The resource '" + name + "' already exists.");
            Directory.CreateDirectory(full);
            return new LiveOperationResult(Item(full, true));
        });

        public async Task<LiveDownloadOperationResult> DownloadAsync(string path, CancellationToken ct, IProgress<LiveOperationProgress> progress)
        {
            var (id, op) = Split(path);
            var (full, isFolder) = Resolve(id);
            if (op != "content" || isFolder) throw NotFound(path);
            var result = new MemoryStream();
            using (var input = File.OpenRead(full))
                await Copy(input, result, input.Length, ct, progress);
            result.Position = 0;
            return new LiveDownloadOperationResult(result);
        }

        public async Task<LiveOperationResult> UploadAsync(string folderId, string fileName, Stream inputStream, OverwriteOption option, CancellationToken ct, IProgress<LiveOperationProgress> progress)
        {
            string dir = Folder(folderId);
            string target = Path.Combine(dir, fileName);
            if (File.Exists(target) && option == OverwriteOption.DoNotOverwrite)
                throw new LiveConnectException("The file '" + fileName + "' already exists.");
            long total = inputStream.CanSeek ? inputStream.Length - inputStream.Position : 0;
            // Write to a temporary file first so a cancelled upload leaves nothing behind.
            string temp = Path.Combine(Path.GetTempPath(), "live-upload-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var output = File.Create(temp))
                    await Copy(inputStream, output, total, ct, progress);
                File.Move(temp, target, true);
            }
            finally { File.Delete(temp); }
            return new LiveOperationResult(Item(target, false));
        }

        private static async Task Copy(Stream input, Stream output, long total, CancellationToken ct, IProgress<LiveOperationProgress> progress)
        {
            var buffer = new byte[ChunkSize];
            long done = 0;
            while (true)
            {
                if (ct.IsCancellationRequested) throw new TaskCanceledException();
                int n = await input.ReadAsync(buffer, 0, buffer.Length);
                if (n == 0) break;
                await output.WriteAsync(buffer, 0, n);
                done += n;
                progress?.Report(new LiveOperationProgress(done, total));
                await Task.Yield();
            }
        }

        // Splits "<id>", "<id>/files" or "<id>/content"; ids never contain '/', except "me/skydrive".
        private static (string id, string op) Split(string path)
        {
            path = (path ?? throw new LiveConnectException("No path given.")).Trim('/');
            if (path == RootId || path.StartsWith(RootId + "/")) return (RootId, path.Substring(RootId.Length).TrimStart('/'));
            int i = path.IndexOf('/');
            return i < 0 ? (path, "") : (path.Substring(0, i), path.Substring(i + 1));
        }

        /// <summary>
        /// Ids in this stub are "folder." or "file." followed by the escaped path below the root
        /// folder. For example, sub/a.bin has the id file.sub%2Fa.bin, and Resolve reads that path
        /// straight back out. Ids from the OneDrive service are opaque and carry no path.
        /// </summary>
        private (string full, bool isFolder) Resolve(string id)
        {
            bool isFolder = id == RootId || id.StartsWith("folder.");
            if (!isFolder && !id.StartsWith("file.")) throw NotFound(id);
            string rel = id == RootId ? "" : Uri.UnescapeDataString(id.Substring(isFolder ? 7 : 5));
            string full = Path.TrimEndingDirectorySeparator(Path.Combine(root, rel));
            if (!(isFolder ? Directory.Exists(full) : File.Exists(full)))
                throw NotFound(id);
            return (full, isFolder);
        }

        private string Folder(string id)
        {
            var (full, isFolder) = Resolve(id ?? "");
            return isFolder ? full : throw NotFound(id);
        }

        private DynamicDictionary Item(string full, bool isFolder)
        {
            string rel = Path.GetRelativePath(root, full).Replace('\\', '/');
            if (rel == ".") rel = "";
            var item = new DynamicDictionary
            {
                ["id"] = (isFolder ? "folder." : "file.") + Uri.EscapeDataString(rel),
                ["name"] = rel == "" ? "SkyDrive" : Path.GetFileName(full),
                ["type"] = isFolder ? "folder" : "file",
                ["size"] = isFolder ? 0 : (int)Math.Min(new FileInfo(full).Length, int.MaxValue),
            };
            // Here the source is a file URI of the local copy, whereas the service gives a web
            // address to download from.
            if (!isFolder) item["source"] = new Uri(full).AbsoluteUri;
            return item;
        }

        private static LiveConnectException NotFound(string what) => new LiveConnectException("The resource '" + what + "' could not be found.");
    }
}

// Stand-in for Cloud Storage for Firebase (Firebase.Storage), a server that can't be had here: a
// small working replacement keeping the files under storage/ in the data folder; a download
// address is the file:// address of the stored file.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Firebase.Storage
{
    public class FirebaseStorage
    {
        public static FirebaseStorage DefaultInstance { get; } = new FirebaseStorage();

        public StorageReference RootReference => new StorageReference("");

        /// <summary>
        /// Takes a gs://bucket/path address.
        /// </summary>
        public StorageReference GetReferenceFromUrl(string _url)
        {
            string path = _url.Substring(_url.IndexOf("://", StringComparison.Ordinal) + 3);
            return new StorageReference(path.Substring(path.IndexOf('/') + 1));
        }
    }

    public class StorageReference
    {
        readonly string path;

        internal StorageReference(string _path)
        {
            path = _path;
        }

        string local => Path.Combine(LocalData.folder, "storage", path);

        public StorageReference Child(string _path) => new StorageReference(path == "" ? _path : path + "/" + _path);

        public Task<StorageMetadata> PutBytesAsync(byte[] _bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(local));
            File.WriteAllBytes(local, _bytes);
            return Task.FromResult(new StorageMetadata());
        }

        /// <summary>
        /// Fails with ErrorObjectNotFound where nothing is stored.
        /// </summary>
        public Task<StorageMetadata> GetMetadataAsync()
        {
            return File.Exists(local) || Directory.Exists(local) ? Task.FromResult(new StorageMetadata()) : Task.FromException<StorageMetadata>(NotFound());
        }

        /// <summary>
        /// Deletes a file, or a folder with all under it.
        /// </summary>
        public Task DeleteAsync()
        {
            if (File.Exists(local))
            {
                File.Delete(local);
            }
            else if (Directory.Exists(local))
            {
                Directory.Delete(local, true);
            }
            else
            {
                return Task.FromException(NotFound());
            }
            return Task.CompletedTask;
        }

        public Task<Uri> GetDownloadUrlAsync()
        {
            return File.Exists(local) ? Task.FromResult(new Uri(local)) : Task.FromException<Uri>(NotFound());
        }

        StorageException NotFound() => new StorageException(StorageException.ErrorObjectNotFound, "Object does not exist at location " + path);
    }

    public class StorageMetadata
    {
    }

    public class StorageException : Exception
    {
        public const int ErrorObjectNotFound = -13010;

        public StorageException(int _errorCode, string _message) : base(_message)
        {
            ErrorCode = _errorCode;
        }

        public int ErrorCode { get; }
    }
}

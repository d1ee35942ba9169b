// Stand-in for Unity's web requests (UnityEngine.Networking): a plain replacement that reads
// file:// addresses, where the storage stand-in keeps its files. Any other scheme fails.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        readonly string url;

        internal UnityWebRequest(string _url, DownloadHandler _downloadHandler)
        {
            url = _url;
            downloadHandler = _downloadHandler;
        }

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                Uri address = new Uri(url);
                if (!address.IsFile)
                {
                    throw new NotSupportedException($"Cannot fetch {url}: only file:// addresses can be read here");
                }
                ((DownloadHandlerTexture)downloadHandler).texture = Texture2D.Decode(File.ReadAllBytes(address.LocalPath));
                result = Result.Success;
            }
            catch (Exception ex)
            {
                result = Result.ConnectionError;
                error = ex.Message;
            }
            // The request finishes within this call and the operation comes back done. Unity's
            // request runs over later frames and is still in progress when it is returned.
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose()
        {
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class DownloadHandler
    {
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        public Texture2D texture { get; internal set; }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string _uri) => new UnityWebRequest(_uri, new DownloadHandlerTexture());
    }
}

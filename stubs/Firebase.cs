// Stand-in for the Firebase SDK's app, sign-in and task helpers (Firebase, Firebase.Auth,
// Firebase.Extensions), and the folder where the database, Firestore and storage stand-ins keep
// their data. Sign-in is a service that isn't rebuilt: it signs anyone in with a new user id.
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Firebase
{
    public enum DependencyStatus
    {
        Available,
        UnavailableOther,
    }

    public class FirebaseApp
    {
        public static FirebaseApp DefaultInstance { get; } = new FirebaseApp();

        /// <summary>
        /// Gives Available on the next frame, as the real check takes frames.
        /// </summary>
        public static Task<DependencyStatus> CheckAndFixDependenciesAsync()
        {
            TaskCompletionSource<DependencyStatus> check = new TaskCompletionSource<DependencyStatus>();
            FrameLoop.Post(() => check.SetResult(DependencyStatus.Available));
            return check.Task;
        }
    }

    /// <summary>
    /// The folder of the stand-ins' data: database.json, firestore.json and storage/.
    /// </summary>
    public static class LocalData
    {
        internal static readonly object gate = new object();
        internal static JObject database;
        internal static JObject firestore;

        public static string folder { get; private set; }

        /// <summary>
        /// Uses the folder given, else FIREBASE_STUB_DIR, else a new temporary folder; reads what
        /// it holds and forgets the listeners of an earlier run.
        /// </summary>
        public static void Open(string _folder)
        {
            lock (gate)
            {
                folder = _folder ?? Environment.GetEnvironmentVariable("FIREBASE_STUB_DIR") ?? Path.Combine(Path.GetTempPath(), "firebase-stub-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                database = Read("database.json");
                firestore = Read("firestore.json");
                Database.DatabaseReference.listeners.Clear();
            }
        }

        static JObject Read(string _file)
        {
            string path = Path.Combine(folder, _file);
            return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
        }

        internal static void Save(string _file, JObject _data)
        {
            File.WriteAllText(Path.Combine(folder, _file), _data.ToString());
        }
    }
}

namespace Firebase.Auth
{
    public class FirebaseAuth
    {
        public static FirebaseAuth DefaultInstance { get; } = new FirebaseAuth();

        public Task<AuthResult> SignInAnonymouslyAsync()
        {
            return Task.FromResult(new AuthResult { User = new FirebaseUser { UserId = Guid.NewGuid().ToString("N") } });
        }
    }

    public class AuthResult
    {
        public FirebaseUser User { get; internal set; }
    }

    public class FirebaseUser
    {
        public string UserId { get; internal set; }
    }
}

namespace Firebase.Extensions
{
    public static class TaskExtension
    {
        /// <summary>
        /// The continuation runs on the frame loop.
        /// </summary>
        public static void ContinueWithOnMainThread(this Task _task, Action<Task> _continuation)
        {
            _task.ContinueWith(x => FrameLoop.Post(() => _continuation(x)));
        }

        public static void ContinueWithOnMainThread<T>(this Task<T> _task, Action<Task<T>> _continuation)
        {
            _task.ContinueWith(x => FrameLoop.Post(() => _continuation(x)));
        }
    }
}

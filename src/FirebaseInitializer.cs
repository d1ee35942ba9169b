/*
 * Requests camera access, then checks Firebase's dependencies and signs in anonymously, raising
 * onFirebaseReady only once sign-in succeeds; the static Instance set in Awake lets other
 * components subscribe.
 */
using Firebase;
using Firebase.Auth;
using Firebase.Database;
using Firebase.Firestore;
using UnityEngine;
using UnityEngine.Android;

public class FirebaseInitializer : MonoBehaviour
{
    /// <summary>
    /// Subscribers are called at most once, after sign-in; nothing is kept for components that
    /// subscribe later.
    /// </summary>
    public System.Action onFirebaseReady;
    public static FirebaseInitializer Instance;

    private void Awake()
    {
        Instance = this;
    }

    void Start()
    {
        AskForCameraAuthorizationForAndroid();
        FirebaseApp.CheckAndFixDependenciesAsync().ContinueWith(task =>
        {
            var dependencyStatus = task.Result;
            if (dependencyStatus == Firebase.DependencyStatus.Available)
            {
                // Reading DefaultInstance creates the default app before authentication uses it.
                _ = FirebaseApp.DefaultInstance;
                Authenticate();
            }
            else
            {
                // In this case sign-in is never attempted and onFirebaseReady is never raised.
                Debug.LogError($"Could not resolve all Firebase dependencies: {dependencyStatus}");
            }
        });
    }

    private void Authenticate()
    {
        FirebaseAuth.DefaultInstance.SignInAnonymouslyAsync().ContinueWith(task =>
        {
            if (task.IsCanceled)
            {
                Debug.LogError("SignInAnonymouslyAsync was canceled.");
                return;
            }
            if (task.IsFaulted)
            {
                Debug.LogError("SignInAnonymouslyAsync encountered an error: " + task.Exception);
                return;
            }

            AuthResult result = task.Result;
            Debug.Log("User signed in successfully: " + result.User.UserId);
            // Raised on neither cancel nor error; GameManager enables its join button only from
            // this event.
            onFirebaseReady?.Invoke();
        });
    }

    void AskForCameraAuthorizationForAndroid()
    {
        // Requests the camera permission, which the photos need.
        if (!Permission.HasUserAuthorizedPermission(Permission.Camera))
        {
            Permission.RequestUserPermission(Permission.Camera);
        }
    }
}

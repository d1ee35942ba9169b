// Stand-in for Unity's Android permissions (UnityEngine.Android): a plain replacement in which a
// permission is granted once it is asked for.
using System.Collections.Generic;

namespace UnityEngine.Android
{
    public struct Permission
    {
        public const string Camera = "android.permission.CAMERA";

        static readonly HashSet<string> granted = new HashSet<string>();

        public static bool HasUserAuthorizedPermission(string _permission) => granted.Contains(_permission);

        public static void RequestUserPermission(string _permission)
        {
            granted.Add(_permission);
        }
    }
}

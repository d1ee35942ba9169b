// Stand-in for Unity's UI package (UnityEngine.UI): a plain replacement with the members that the
// game's scripts call; onClick is for the start to tap.
using System;

namespace UnityEngine.UI
{
    public class Button : Component
    {
        public bool interactable = true;
        public Action onClick;
    }

    public class Image : Component
    {
        public Color color;
        public Sprite sprite;
    }

    public class RawImage : Component
    {
        public Texture texture;
    }
}

// Stand-in for TextMeshPro (TMPro): a plain replacement with the members that the game's scripts
// call.
using UnityEngine;

namespace TMPro
{
    public class TextMeshProUGUI : Component
    {
        public string text = "";
        public Color color;

        public void SetText(string _text)
        {
            text = _text;
        }
    }

    public class TMP_InputField : Component
    {
        public string text = "";
    }
}

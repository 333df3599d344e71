// Stand-in for TextMeshPro's UI text (TMPro.TextMeshProUGUI): a text and a colour, nothing drawn.
using UnityEngine;

namespace TMPro
{
    public class TextMeshProUGUI : Behaviour
    {
        public string text = string.Empty;
        public Color color = new Color(1f, 1f, 1f, 1f);
    }
}

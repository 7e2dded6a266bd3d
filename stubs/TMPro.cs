// Stand-in for TextMeshPro (not served by any registry): the text component's fields the code sets.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text = "";
        public bool isRightToLeftText;
        public float fontSize = 12f;
        public Color color = Color.white;
        public float alpha { get => color.a; set => color.a = value; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}

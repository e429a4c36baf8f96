// Stand-in for TextMeshPro (TMPro), written for this project: a UI text that only holds its string.
namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Component
    {
        public string text = "";
    }
}

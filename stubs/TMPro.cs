// Stand-in for TextMeshPro, Unity's text component: the label text and its wrapping flag.
namespace TMPro
{
    public class TextMeshProUGUI
    {
        public string text { get; set; }
        public bool enableWordWrapping { get; set; } = true;
    }
}

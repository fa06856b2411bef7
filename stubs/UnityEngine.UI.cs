// Stand-in for Unity's uGUI: the Text component holds its text and font; nothing is drawn.
using System.Runtime.CompilerServices;

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public Font font;
        public string text { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
    }
}

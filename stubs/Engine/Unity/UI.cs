// Stand-in for Unity's UI, TextMeshPro and Input System pieces the plugin touches: Image (fill and colour), RawImage,
// TextMeshProUGUI and TMP_InputField (text), and Keyboard.current's arrow keys, pressed by the stand-in game.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public float fillAmount { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public class RawImage : MonoBehaviour
    {
        public Texture texture { get; set; }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
    }

    public class TMP_InputField : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class KeyControl
    {
        private bool pressNextFrame;

        public bool wasPressedThisFrame { get; private set; }

        /// <summary>Stand-in: the key goes down during the next frame.</summary>
        public void Press() => pressNextFrame = true;

        internal void NextFrame()
        {
            wasPressedThisFrame = pressNextFrame;
            pressNextFrame = false;
        }
    }

    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new();

        public KeyControl upArrowKey { get; } = new();
        public KeyControl downArrowKey { get; } = new();
        public KeyControl leftArrowKey { get; } = new();
        public KeyControl rightArrowKey { get; } = new();

        internal static void NextFrame()
        {
            foreach (var key in new List<KeyControl> { current.upArrowKey, current.downArrowKey, current.leftArrowKey, current.rightArrowKey })
                key.NextFrame();
        }
    }
}

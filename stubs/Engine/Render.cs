// Stand-in for the game engine's rendering and UI bits: renderers, lights, cameras (a pinhole projection), canvases and TMPro texts hold their values.
namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class Light : Behaviour { }

    public class Canvas : Behaviour { }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60;
        public int pixelWidth => 860;
        public int pixelHeight => 520;

        // Pixels from the bottom left; z is the depth in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            var f = pixelHeight / 2f / System.MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2);
            return new Vector3(pixelWidth / 2f + v.x * f / v.z, pixelHeight / 2f + v.y * f / v.z, v.z);
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text = "";
    }

    public class TextMeshPro : TMP_Text { }
    public class TextMeshProUGUI : TMP_Text { }
}

// Stand-in for Unity's renderers, cameras, lights, animators and the render pipeline's camera events. Nothing is drawn:
// an enabled camera raises beginCameraRendering and endCameraRendering once a frame.
using System;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] shared = new Material[0];
        private bool instanced;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool isVisible => enabled && !destroyed && gameObject.activeInHierarchy;

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set => shared = (Material[])value.Clone();
        }

        /// <summary>The first use makes this renderer's own copies, named with " (Instance)", as Unity does.</summary>
        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    shared = shared.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                    instanced = true;
                }
                return (Material[])shared.Clone();
            }
        }

        internal override void OnCloned()
        {
            shared = (Material[])shared.Clone();
            instanced = false;
        }
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class LineRenderer : Renderer { }

    public sealed class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
    }

    public sealed class Light : Behaviour { }

    public sealed class Animator : Behaviour
    {
        /// <summary>Nothing is drawn, so a transition has nothing to play.</summary>
        public void SetTrigger(string name) { }
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        internal static void RaiseBegin(Camera camera) => EngineLoop.Guard(() => beginCameraRendering?.Invoke(default, camera), "beginCameraRendering");
        internal static void RaiseEnd(Camera camera) => EngineLoop.Guard(() => endCameraRendering?.Invoke(default, camera), "endCameraRendering");
    }
}

// Stand-in for UnityEngine (UI core): Canvas, CanvasGroup and CanvasRenderer as plain data.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class CanvasRenderer : Component
    {
        /// <summary>
        /// Empty here; Unity applies the alpha to what this renderer draws.
        /// </summary>
        public void SetAlpha(float alpha)
        {
        }
    }
}

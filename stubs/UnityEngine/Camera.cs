// Stand-in for UnityEngine (engine core): Camera with a plain orthographic projection onto the 1920x1080 screen.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float orthographicSize = 5f;

        private float PixelsPerUnit => Screen.height / (2f * orthographicSize);

        /// <summary>
        /// The camera's rotation, its orthographic flag and its viewport rect are ignored here;
        /// Unity uses all three.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 eye = transform.position;
            float ppu = PixelsPerUnit;
            return new Vector3(Screen.width / 2f + (position.x - eye.x) * ppu, Screen.height / 2f + (position.y - eye.y) * ppu, position.z - eye.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Vector3 eye = transform.position;
            float ppu = PixelsPerUnit;
            return new Vector3(eye.x + (position.x - Screen.width / 2f) / ppu, eye.y + (position.y - Screen.height / 2f) / ppu, eye.z + position.z);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 screen = WorldToScreenPoint(position);
            return new Vector3(screen.x / Screen.width, screen.y / Screen.height, screen.z);
        }
    }
}

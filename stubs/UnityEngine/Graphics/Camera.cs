// Stand-in for the Unity engine: Camera, with orthographic arithmetic against the screen size.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    /// <summary>
    /// An orthographic camera: it sees 2 * orthographicSize world units across its pixel height,
    /// centred on its position, in the part of the screen (or target texture) given by rect. Draws nothing.
    /// </summary>
    public class Camera : Behaviour
    {
        static readonly List<Camera> cameras = new List<Camera>();

        public float orthographicSize = 5f;
        public Rect rect = new Rect(0f, 0f, 1f, 1f);
        public Color backgroundColor = Color.black;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public int cullingMask = -1;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public float depth;
        public RenderTexture targetTexture;
        /// <summary>
        /// Starts as identity and is only stored, never read by this stub; Unity's camera derives
        /// this matrix from its own settings unless it is set by hand.
        /// </summary>
        public Matrix4x4 projectionMatrix = Matrix4x4.identity;
        float? aspectSet;

        public Camera() { cameras.Add(this); }

        /// <summary>The first enabled camera tagged "MainCamera" on an active object.</summary>
        public static Camera main
        {
            get
            {
                cameras.RemoveAll(c => c.destroyed);
                foreach (Camera c in cameras)
                    if (c.gameObject != null && c.enabled && c.CompareTag("MainCamera") && c.gameObject.activeInHierarchy) return c;
                return null;
            }
        }

        public int pixelWidth { get { return Mathf.RoundToInt(rect.width * TargetSize().x); } }

        public int pixelHeight { get { return Mathf.RoundToInt(rect.height * TargetSize().y); } }

        Rect pixelRect
        {
            get
            {
                Vector2 size = TargetSize();
                return new Rect(rect.x * size.x, rect.y * size.y, pixelWidth, pixelHeight);
            }
        }

        /// <summary>Width over height of the pixel area, unless set.</summary>
        public float aspect
        {
            get { return aspectSet ?? (pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight); }
            set { aspectSet = value; }
        }

        /// <summary>Takes the other camera's settings and placement.</summary>
        public void CopyFrom(Camera other)
        {
            orthographicSize = other.orthographicSize;
            rect = other.rect;
            backgroundColor = other.backgroundColor;
            clearFlags = other.clearFlags;
            cullingMask = other.cullingMask;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            depth = other.depth;
            targetTexture = other.targetTexture;
            projectionMatrix = other.projectionMatrix;
            aspectSet = other.aspectSet;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
        }

        /// <summary>Does nothing: the stand-in draws nothing.</summary>
        public void Render() { }

        /// <summary>
        /// Private here, while Unity's WorldToScreenPoint is public. Every camera is mapped
        /// orthographically and projectionMatrix is ignored, while Unity also projects perspective
        /// cameras.
        /// </summary>
        Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            Rect area = pixelRect;
            float perUnit = PixelsPerUnit();
            return new Vector3(area.center.x + local.x * perUnit, area.center.y + local.y * perUnit, local.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Rect area = pixelRect;
            float perUnit = PixelsPerUnit();
            var local = new Vector3((position.x - area.center.x) / perUnit, (position.y - area.center.y) / perUnit, position.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 screen = WorldToScreenPoint(position);
            Rect area = pixelRect;
            return new Vector3((screen.x - area.x) / area.width, (screen.y - area.y) / area.height, screen.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Rect area = pixelRect;
            return ScreenToWorldPoint(new Vector3(area.x + position.x * area.width, area.y + position.y * area.height, position.z));
        }

        float PixelsPerUnit() { return pixelHeight / (2f * orthographicSize); }

        Vector2 TargetSize()
        {
            return targetTexture != null ? new Vector2(targetTexture.width, targetTexture.height) : new Vector2(Screen.width, Screen.height);
        }
    }
}

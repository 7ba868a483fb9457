// Stand-in for the Unity engine: renderers, meshes and mesh filters, which keep their values and draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Draws its object with a material; its bounds are its shape's bounds placed in the world.</summary>
    public class Renderer : Component
    {
        Material shared;
        [NonSerialized] bool instanced;

        public bool enabled = true;
        public int sortingOrder;

        public Material sharedMaterial
        {
            get { return shared ?? (shared = new Material()); }
            set
            {
                shared = value;
                instanced = false;
            }
        }

        /// <summary>This renderer's own copy of the shared material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (!instanced)
                {
                    shared = new Material(sharedMaterial);
                    instanced = true;
                }
                return shared;
            }
            set { sharedMaterial = value; }
        }

        /// <summary>The world box around the eight corners of the local bounds.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds();
                var world = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z);
                    world.Encapsulate(transform.TransformPoint(corner));
                }
                return world;
            }
        }

        internal virtual Bounds LocalBounds() { return new Bounds(Vector3.zero, Vector3.zero); }
    }

    /// <summary>Draws a sprite, tinted and possibly mirrored left to right.</summary>
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool flipX;

        internal override Bounds LocalBounds()
        {
            if (sprite == null) return base.LocalBounds();
            Bounds b = sprite.bounds;
            b.center = new Vector3(flipX ? -b.center.x : b.center.x, b.center.y, b.center.z);
            return b;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : base.LocalBounds();
        }
    }

    /// <summary>Holds the mesh of its object; <see cref="mesh"/> gives this filter its own copy.</summary>
    public class MeshFilter : Component
    {
        [NonSerialized] bool instanced;

        public Mesh sharedMesh;

        public Mesh mesh
        {
            get
            {
                if (!instanced)
                {
                    sharedMesh = sharedMesh == null ? new Mesh() : sharedMesh.Copy();
                    instanced = true;
                }
                return sharedMesh;
            }
        }
    }

    public enum MeshTopology { Triangles = 0, Lines = 3 }

    /// <summary>Vertices (kept, for the bounds and count); indices, UVs and colours only matter to drawing.</summary>
    public class Mesh : Object
    {
        List<Vector3> vertices = new List<Vector3>();

        public int vertexCount { get { return vertices.Count; } }

        internal Bounds bounds
        {
            get
            {
                if (vertices.Count == 0) return new Bounds(Vector3.zero, Vector3.zero);
                var b = new Bounds(vertices[0], Vector3.zero);
                foreach (Vector3 v in vertices) b.Encapsulate(v);
                return b;
            }
        }

        public void SetVertices(List<Vector3> inVertices) { vertices = new List<Vector3>(inVertices); }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh) { }

        public void SetUVs(int channel, List<Vector2> uvs) { }

        public void SetColors(List<Color> inColors) { }

        internal Mesh Copy() { return new Mesh { vertices = new List<Vector3>(vertices), name = name }; }
    }
}

// Stand-in for Unity (UnityEngine): renderers, MeshFilter, Camera, Light, StaticBatchingUtility - data holders (nothing is drawn).
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true;
        public ShadowCastingMode shadowCastingMode;
        Material[] mats = new Material[0];
        MaterialPropertyBlock block;

        // One shared material per submesh; the arrays are copied in and out, as in Unity.
        public Material[] sharedMaterials { get { return (Material[])mats.Clone(); } set { mats = value == null ? new Material[0] : (Material[])value.Clone(); } }
        public Material sharedMaterial
        {
            get { return mats.Length > 0 ? mats[0] : null; }
            set { if (mats.Length == 0) mats = new Material[1]; else mats = (Material[])mats.Clone(); mats[0] = value; }
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = properties == null ? null : properties.Copy(); }
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(block);

        // World AABB of the mesh's bounds through localToWorldMatrix (8 corners); a point at the pivot without a mesh.
        public virtual Bounds bounds
        {
            get { var m = BoundsMesh; if (m == null) return new Bounds(transform.position, Vector3.zero); var b = m.bounds; return transform.WorldBox(b.center, b.extents); }
        }
        internal virtual Mesh BoundsMesh { get { var f = GetComponent<MeshFilter>(); return f != null ? f.sharedMesh : null; } }
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneArr = new Transform[0];
        public Transform rootBone;
        public Mesh sharedMesh;
        public SkinQuality quality;
        public bool updateWhenOffscreen;
        public Transform[] bones { get { return (Transform[])boneArr.Clone(); } set { boneArr = value == null ? new Transform[0] : (Transform[])value.Clone(); } }
        internal override Mesh BoundsMesh => sharedMesh;

        // No skinning: the rest pose (sharedMesh) in renderer-local space, with the renderer's lossyScale applied.
        public void BakeMesh(Mesh mesh)
        {
            var s = sharedMesh;
            if (s == null || mesh == null) return;
            var sc = transform.lossyScale;
            var v = s.vertices;
            for (int i = 0; i < v.Length; i++) v[i] = Vector3.Scale(v[i], sc);
            mesh.CopyFrom(s, v);
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] pts = new Vector3[2];
        public float startWidth = 1f, endWidth = 1f;
        public bool loop, useWorldSpace = true;
        public int numCapVertices;
        public int positionCount { get { return pts.Length; } set { Array.Resize(ref pts, Math.Max(0, value)); } }
        public void SetPosition(int index, Vector3 position) { if (index >= 0 && index < pts.Length) pts[index] = position; }
        public Vector3 GetPosition(int index) => pts[index];
        public override Bounds bounds
        {
            get
            {
                var b = new Bounds(pts.Length > 0 ? P(0) : transform.position, Vector3.zero);
                for (int i = 1; i < pts.Length; i++) b.Encapsulate(P(i));
                return b;
            }
        }
        Vector3 P(int i) => useWorldSpace ? pts[i] : transform.TransformPoint(pts[i]);
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float lengthScale = 2f, velocityScale;
    }

    // Camera.main is whatever the host assigns (null by default; cleared by Engine.Reset). Render() draws nothing.
    public sealed class Camera : Behaviour
    {
        static Camera mainCam;
        public static Camera main { get { return mainCam ? mainCam : null; } set { mainCam = value; } }
        public Color backgroundColor;
        public CameraClearFlags clearFlags;
        public int cullingMask = -1;
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public Rect rect = new Rect(0f, 0f, 1f, 1f);
        public RenderTexture targetTexture;
        public void Render() { }
    }

    public sealed class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
        public LightType type;
        public int cullingMask = -1;
    }

    public static class StaticBatchingUtility
    {
        /// <summary>
        /// Does nothing in this stub; Unity combines the given objects' meshes into static batches
        /// under the root.
        /// </summary>
        public static void Combine(GameObject[] gos, GameObject staticBatchRoot) { }
    }
}

// Stand-in for Unity (UnityEngine): Transform - the hierarchy and its maths. Stores the local pose; world values follow the parent chain.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform par;
        internal readonly List<Transform> kids = new List<Transform>();
        Vector3 lp;
        Quaternion lr = Quaternion.identity;
        Vector3 ls = Vector3.one;

        internal Transform() { }

        public Transform parent { get { return par; } set { SetParent(value, true); } }
        public int childCount => kids.Count;
        public Transform GetChild(int index) => kids[index];

        public Vector3 localPosition { get { return lp; } set { lp = value; } }
        public Quaternion localRotation { get { return lr; } set { lr = value; } }
        public Vector3 localScale { get { return ls; } set { ls = value; } }

        public Vector3 position
        {
            get { return par == null ? lp : par.TransformPoint(lp); }
            set { lp = par == null ? value : par.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return par == null ? lr : par.rotation * lr; }
            set { lr = par == null ? value : Quaternion.Inverse(par.rotation) * value; }
        }
        /// <summary>
        /// Multiplies scales axis by axis and ignores rotations in between; Unity derives
        /// lossyScale from the world matrix, so the two can differ under a rotated parent with
        /// non-uniform scale.
        /// </summary>
        public Vector3 lossyScale => par == null ? ls : Vector3.Scale(par.lossyScale, ls);

        public Matrix4x4 localToWorldMatrix
        {
            get { var m = Matrix4x4.TRS(lp, lr, ls); return par == null ? m : par.localToWorldMatrix * m; }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p)
        {
            p = lr * Vector3.Scale(ls, p) + lp;
            return par == null ? p : par.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (par != null) p = par.InverseTransformPoint(p);
            return Div(Quaternion.Inverse(lr) * (p - lp), ls);
        }
        public Vector3 TransformVector(Vector3 v)
        {
            v = lr * Vector3.Scale(ls, v);
            return par == null ? v : par.TransformVector(v);
        }
        public Vector3 InverseTransformVector(Vector3 v)
        {
            if (par != null) v = par.InverseTransformVector(v);
            return Div(Quaternion.Inverse(lr) * v, ls);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(Div(a.x, b.x), Div(a.y, b.y), Div(a.z, b.z));

        public void LookAt(Vector3 worldPosition)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, Vector3.up);
        }

        // Direct children only; "a/b/c" follows a path. Finds inactive children too.
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform f = null;
                foreach (var k in t.kids) if (!k.dead && k.name == part) { f = k; break; }
                if (f == null) return null;
                t = f;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.par) if (ReferenceEquals(t, p)) return true;
            return false;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (!p) p = null;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("SetParent: a transform cannot be parented under itself or its children"); return; }
            var wp = position; var wr = rotation; var ws = lossyScale;
            bool was = go.activeInHierarchy;
            par?.kids.Remove(this);
            par = p;
            p?.kids.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                ls = p == null ? ws : Div(ws, p.lossyScale);
            }
            if (!was && go.activeInHierarchy) Engine.Wake(go);
        }

        // World AABB of a local box (8 corners through the full transform).
        internal Bounds WorldBox(Vector3 c, Vector3 ext)
        {
            var b = new Bounds(TransformPoint(c - ext), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(TransformPoint(c + new Vector3((i & 1) != 0 ? ext.x : -ext.x, (i & 2) != 0 ? ext.y : -ext.y, (i & 4) != 0 ? ext.z : -ext.z)));
            return b;
        }
    }
}

// Stand-in for Unity's Transform: a real parent/child hierarchy with local position, rotation
// and scale, and the world matrices computed from them. Written from what the plug-in calls.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine {
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable {
        [System.NonSerialized] internal Transform parent_;
        [System.NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        private Vector3 localPos = Vector3.zero, localScl = Vector3.one;
        private Quaternion localRot = Quaternion.identity;

        public Transform parent { get { return parent_; } set { SetParent(value, true); } }
        public Transform root { get { var t = this; while (t.parent_ != null) t = t.parent_; return t; } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }
        public void SetParent(Transform value) { SetParent(value, true); }
        public void SetParent(Transform value, bool worldPositionStays) {
            if (value == this) return;
            Attach(value, worldPositionStays);
            foreach (var t in GetComponentsInChildren<Transform>(true)) t.gameObject.Refresh();
        }
        /// <summary>Moves this transform under the parent without waking anything.</summary>
        internal void Attach(Transform value, bool worldPositionStays) {
            if (!worldPositionStays) { Reparent(value); return; }
            Vector3 p = position, s = lossyScale; Quaternion r = rotation;
            Reparent(value);
            position = p; rotation = r;
            var ps = value == null ? Vector3.one : value.lossyScale;
            localScale = new Vector3(Div(s.x, ps.x), Div(s.y, ps.y), Div(s.z, ps.z));
        }
        private void Reparent(Transform value) {
            parent_?.children.Remove(this);
            parent_ = value;
            value?.children.Add(this);
        }
        private static float Div(float a, float b) { return b == 0f ? 0f : a / b; }
        public bool IsChildOf(Transform other) { for (var t = this; t != null; t = t.parent_) if (t == other) return true; return false; }
        public Transform Find(string path) {
            var t = this;
            foreach (var part in path.Split('/')) {
                Transform next = null;
                foreach (var c in t.children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public Vector3 localPosition { get { return localPos; } set { localPos = value; } }
        public Quaternion localRotation { get { return localRot; } set { localRot = value; } }
        public Vector3 localScale { get { return localScl; } set { localScl = value; } }
        public Vector3 localEulerAngles { get { return localRot.eulerAngles; } set { localRot = Quaternion.Euler(value); } }
        public Vector3 position {
            get { return parent_ == null ? localPos : parent_.localToWorldMatrix.MultiplyPoint3x4(localPos); }
            set { localPos = parent_ == null ? value : parent_.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }
        public Quaternion rotation {
            get { return parent_ == null ? localRot : parent_.rotation * localRot; }
            set { localRot = parent_ == null ? value : Quaternion.Inverse(parent_.rotation) * value; }
        }
        public Vector3 lossyScale {
            get { var s = localScl; for (var t = parent_; t != null; t = t.parent_) s = Vector3.Scale(s, t.localScl); return s; }
        }
        public Matrix4x4 localToWorldMatrix {
            get { var m = Matrix4x4.TRS(localPos, localRot, localScl); return parent_ == null ? m : parent_.localToWorldMatrix * m; }
        }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }
        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 up { get { return rotation * Vector3.up; } set { rotation = Quaternion.FromToRotation(Vector3.up, value); } }
        /// <summary>
        /// Unlike Unity's Transform.right, which can also be assigned to turn the transform, this
        /// stub only reads it as the rotation applied to Vector3.right, so no code can set it.
        /// </summary>
        public Vector3 right { get { return rotation * Vector3.right; } }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
        public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }
        public Vector3 TransformVector(Vector3 v) { return localToWorldMatrix.MultiplyVector(v); }
        public Vector3 TransformDirection(Vector3 v) { return rotation * v; }
    }
}

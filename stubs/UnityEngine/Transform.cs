// Stand-in for the Unity engine's Transform: a hierarchy of local position, rotation and scale,
// with world values composed through the parents.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [SerializeField] internal Vector3 m_LocalPosition;
        [SerializeField] internal Quaternion m_LocalRotation = Quaternion.identity;
        [SerializeField] internal Vector3 m_LocalScale = Vector3.one;
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public Transform root => m_Parent ? m_Parent.root : this;
        public int childCount => m_Children.Count;
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 position = this.position, scale = lossyScale;
            Quaternion rotation = this.rotation;
            AttachTo(parent);
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
                Vector3 parentScale = parent ? parent.lossyScale : Vector3.one;
                m_LocalScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
            }
            Engine.Refresh(gameObject);
        }

        /// <summary>Moves this transform under parent without touching its local values.</summary>
        internal void AttachTo(Transform parent)
        {
            if (m_Parent) m_Parent.m_Children.Remove(this);
            m_Parent = parent;
            if (parent) parent.m_Children.Add(this);
        }

        public Vector3 position
        {
            get => m_Parent ? m_Parent.TransformPoint(m_LocalPosition) : m_LocalPosition;
            set => m_LocalPosition = m_Parent ? m_Parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => m_Parent ? m_Parent.rotation * m_LocalRotation : m_LocalRotation;
            set => m_LocalRotation = m_Parent ? Quaternion.Inverse(m_Parent.rotation) * value : value;
        }
        /// <summary>
        /// This stub multiplies the parents' local scales axis by axis and ignores rotation,
        /// whereas Unity derives lossyScale from the world matrix, so the two differ for a rotated
        /// child under a non-uniformly scaled parent.
        /// </summary>
        public Vector3 lossyScale => m_Parent ? Vector3.Scale(m_Parent.lossyScale, m_LocalScale) : m_LocalScale;

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, point);
            return m_Parent ? m_Parent.TransformPoint(local) : local;
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = (m_Parent ? m_Parent.InverseTransformPoint(point) : point) - m_LocalPosition;
            local = Quaternion.Inverse(m_LocalRotation) * local;
            return new Vector3(local.x / m_LocalScale.x, local.y / m_LocalScale.y, local.z / m_LocalScale.z);
        }
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        /// <summary>Finds a descendant by a path of child names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.m_Children)
                    if (child.name == part) { next = child; break; }
                if (!next) return null;
                current = next;
            }
            return current;
        }
    }
}

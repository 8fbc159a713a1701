using UnityEngine;

namespace EjectionSeats
{
    /// <summary>
    /// Pins an ejection prop to the part it belongs to, copying the target's
    /// position and rotation every rendered frame (LateUpdate), and removes the
    /// prop once the target is gone.
    /// </summary>
    public class FollowPart : MonoBehaviour
    {
        public Transform target;
        private void LateUpdate()
        {
            // A destroyed target compares equal to null in Unity, so the prop is removed along
            // with its part.
            if (target == null)
            {
                Destroy(gameObject);
                return;
            }
            transform.position = target.position;
            transform.rotation = target.rotation;
        }
    }
}

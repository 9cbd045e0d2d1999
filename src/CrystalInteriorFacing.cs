using UnityEngine;

namespace GtaLaunchOracle
{
    /// <summary>Turns the interior scene so that its front, where the disc and logo face, looks at the camera.</summary>
    public sealed class CrystalInteriorFacing : MonoBehaviour
    {
        public Transform Pivot;
        public Transform Scenery;
        public Transform Logo;
        public Transform LogoShadow;

        private void LateUpdate()
        {
            Camera camera = Camera.main;
            if (Pivot == null || camera == null) return;
            // Only the horizontal direction counts, so the scene turns about the vertical axis and
            // stays upright. The layers keep their offsets inside the pivot.
            Vector3 toCamera = camera.transform.position - Pivot.position;
            // Straight above or below the pivot there is no horizontal direction to face.
            if (toCamera.x * toCamera.x + toCamera.z * toCamera.z < 0.0001f) return;
            Pivot.rotation = Quaternion.AngleAxis(Mathf.Atan2(toCamera.x, toCamera.z) * Mathf.Rad2Deg, Vector3.up);
        }
    }
}

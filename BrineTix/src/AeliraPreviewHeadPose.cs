/*
 * Changes Aelira's sampled animation pose after the animation has run: it tilts the neck and head
 * toward a target pitch, and can put the left hand back onto the staff by a stored grip.
 * LateUpdate applies it each frame while the HeroAnimationVisual on the same object is enabled,
 * and execution order 11000 places it late. Before correcting, it saves the sampled local pose,
 * and afterwards the corrected one. A repeat call on a pose it already corrected therefore does
 * nothing, and RestoreSampledPose, also run on disable, can put the sampled pose back.
 */
using UnityEngine;

namespace BrineTix
{
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(11000)]
    public sealed class AeliraPreviewHeadPose : MonoBehaviour
    {
        /// <summary>
        /// Pitches are in degrees of the head-to-face direction above horizontal.
        /// </summary>
        public float targetPitch;
        public float referencePitch = -18f;
        /// <summary>
        /// Share of the sampled pitch's offset from referencePitch that remains after correction.
        /// </summary>
        [Range(0f, 1f)] public float retainedPitch = 0.2f;
        /// <summary>
        /// Fraction of the correction given to the neck; the head takes the rest.
        /// </summary>
        [Range(0f, 1f)] public float neckShare = 0.35f;

        [Header("Grip (staff pose in LeftHand space, set by the importer)")]
        public bool grip;
        public Quaternion gripRotation = Quaternion.identity;
        public Vector3 gripPosition;
        /// <summary>
        /// 0 only lines the grip's forward up with the staff's forward; 1 applies the full grip
        /// rotation, roll included.
        /// </summary>
        [Range(0f, 1f)] public float gripRollShare;

        private Transform neck, head, face, hand, staff;
        private HeroAnimationVisual visual;
        private Quaternion sourceNeck, sourceHead, sourceHand, sourceStaff;
        private Quaternion correctedNeck, correctedHead, correctedHand, correctedStaff;
        private Vector3 sourceStaffPosition, correctedStaffPosition;
        private bool applied;

        /// <summary>
        /// Exact match with no tolerance, used to tell whether animation has rewritten a bone since
        /// the last correction.
        /// </summary>
        private static bool Same(Quaternion a, Quaternion b)
        {
            return a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w;
        }

        private void Resolve()
        {
            if (!visual) visual = GetComponent<HeroAnimationVisual>();
            // Bones are matched by exact name, inactive children included; while any one is
            // missing, the search runs again on every call.
            if (neck && head && face && hand && staff) return;
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "Neck") neck = t;
                else if (t.name == "Head") head = t;
                else if (t.name == "headfront") face = t;
                else if (t.name == "LeftHand") hand = t;
                else if (t.name == "Aelira_Staff") staff = t;
            }
        }

        /// <summary>
        /// True while the bones still hold the values this component wrote, meaning no new sample
        /// has arrived; a missing hand or staff is not checked.
        /// </summary>
        private bool Corrected()
        {
            return applied && Same(neck.localRotation, correctedNeck)
                && Same(head.localRotation, correctedHead)
                && (!hand || Same(hand.localRotation, correctedHand))
                && (!staff || (Same(staff.localRotation, correctedStaff)
                    && staff.localPosition == correctedStaffPosition));
        }

        public void ApplySampledPose()
        {
            Resolve();
            if (!neck || !head || !face) return;
            // Stops the correction from stacking twice on the same sampled pose.
            if (Corrected()) return;
            sourceNeck = neck.localRotation;
            sourceHead = head.localRotation;
            if (hand) sourceHand = hand.localRotation;
            if (staff) { sourceStaff = staff.localRotation; sourceStaffPosition = staff.localPosition; }
            if (grip && hand && staff)
            {
                Quaternion staffRotation = staff.rotation;
                // This hand rotation would make hand × gripRotation equal the staff's current
                // world rotation.
                Quaternion wantedHand = staffRotation * Quaternion.Inverse(gripRotation);
                // Aim first, then correct only the requested share of the local
                // roll around that aim axis.
                Quaternion aimAlone = Quaternion.FromToRotation(
                    hand.rotation * (gripRotation * Vector3.forward),
                    staffRotation * Vector3.forward) * hand.rotation;
                // Blends from aim-only to the full grip by gripRollShare, then puts the staff back
                // at its grip pose under the hand.
                hand.rotation = Quaternion.Slerp(aimAlone, wantedHand, gripRollShare);
                staff.localRotation = gripRotation;
                staff.localPosition = gripPosition;
            }
            Vector3 look = face.position - head.position;
            Vector3 horizontal = Vector3.ProjectOnPlane(look, Vector3.up);
            // Skipped when the face is straight above or below the head, since there is then no
            // horizontal facing to pitch around.
            if (horizontal.sqrMagnitude > 0.000001f)
            {
                float pitch = Mathf.Atan2(look.y, horizontal.magnitude) * Mathf.Rad2Deg;
                // Example: target 0, retained 0.2, reference −18, sampled −10 gives 1.6. The
                // correction of 11.6 splits into 4.06 for the neck and 7.54 for the head at
                // neckShare 0.35.
                float target = targetPitch + retainedPitch * (pitch - referencePitch);
                // A horizontal axis perpendicular to the facing, so both rotations change pitch
                // only.
                Vector3 axis = Vector3.Cross(horizontal.normalized, Vector3.up);
                float correction = target - pitch;
                neck.rotation = Quaternion.AngleAxis(correction * neckShare, axis) * neck.rotation;
                head.rotation = Quaternion.AngleAxis(correction * (1f - neckShare), axis) * head.rotation;
            }
            correctedNeck = neck.localRotation;
            correctedHead = head.localRotation;
            if (hand) correctedHand = hand.localRotation;
            if (staff) { correctedStaff = staff.localRotation; correctedStaffPosition = staff.localPosition; }
            applied = true;
        }

        private void LateUpdate()
        {
            Resolve();
            if (!visual || !visual.enabled) return;
            ApplySampledPose();
        }

        public void RestoreSampledPose()
        {
            // Writes the saved pose back only if the bones still hold the corrected values. The
            // flag is cleared either way, so the next apply captures a fresh source.
            if (neck && head && Corrected())
            {
                neck.localRotation = sourceNeck;
                head.localRotation = sourceHead;
                if (hand) hand.localRotation = sourceHand;
                if (staff) { staff.localRotation = sourceStaff; staff.localPosition = sourceStaffPosition; }
            }
            applied = false;
        }

        private void OnDisable()
        {
            RestoreSampledPose();
        }
    }
}

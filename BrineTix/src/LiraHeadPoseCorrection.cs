using UnityEngine;

namespace BrineTix {
/// <summary>
/// Corrects Lira's sampled head pose during her shot. The head's world pitch
/// is pulled onto a level gaze (targetPitch), retaining retainedPitch of the
/// sampled deviation from referencePitch. The neck takes neckShare of the
/// correction and the head the rest. With anatomicalGaze the neck and head
/// are solved together instead, turned towards the shot's gaze target.
/// </summary>
[DisallowMultipleComponent]
[DefaultExecutionOrder(1000)] // after the Animator has sampled
public sealed class LiraHeadPoseCorrection : MonoBehaviour {
    public float targetPitch = -2f;     // degrees; +Y is up on this rig
    public float referencePitch = -18f;
    [Range(0f, 1f)] public float retainedPitch = 0.40f;
    [Range(0f, 1f)] public float neckShare = 0.35f;
    /// <summary>When false (default) only the head's world pitch is corrected;
    /// when true the level gaze is solved as one rotation split between neck
    /// and head, turned towards the gaze target and bounded by the cervical
    /// twist, flexion and extension limits and the roll correction limit.</summary>
    public bool anatomicalGaze;
    public float maxCervicalTwist = 88f, maxCervicalFlexion = 40f,
            maxCervicalExtension = 25f, maxRollCorrection = 30f;
    [Range(0f, 1f)] public float neckTwistShare = 0.55f, neckPitchShare = 0.60f,
            neckRollShare = 0.50f;
    /// <summary>When raised, a backward tilt of the neck in the anatomical
    /// solve is pulled upright by this share, up to uprightLimit degrees.
    /// 0: off.</summary>
    [Range(0f, 1f)] public float neckUpright;
    public float uprightLimit = 25f;
    // Shift of the head relative to the neck during the shot, in chest space.
    // Zero: off.
    public Vector3 attackHeadOffset;
    /// <summary>When raised, the neck is aimed during the shot so the skull base
    /// follows the idle skull centre, and the head is moved along with it.</summary>
    public bool stabilizeAttackSkull;
    public Vector3 skullCentreHeadLocal, skullBaseHeadLocal, skullBaseNeckLocal,
            idleSkullCentreUpperChest;

    /// <summary>True while the anatomical gaze solve is in use.</summary>
    public bool SolvesAttackGaze {
        get { return anatomicalGaze && isActiveAndEnabled; }
    }

    TaireShotVisual visual;
    Transform neck, head, face, chest;
    // Cervical frame, read once from the bind pose.
    Vector3 faceInHead, crownInHead, neckAxisInNeck;
    Vector3 cervicalUp, cervicalForward;
    float neutralElevation;
    bool cervicalResolved;
    Quaternion sourceNeck, sourceHead, correctedNeck, correctedHead;
    Vector3 sourceHeadPosition, correctedHeadPosition;
    float appliedAttackWeight;
    bool applied;

    void Resolve() {
        if (!visual) visual = GetComponent<TaireShotVisual>();
        // chest is optional, but while it is missing the bone search runs again on every call.
        if (neck && head && face && chest) return;
        foreach (var transform in GetComponentsInChildren<Transform>(true)) {
            if (transform.name == "Neck") neck = transform;
            else if (transform.name == "Head") head = transform;
            else if (transform.name == "headfront") face = transform;
            else if (transform.name == "UpperChest") chest = transform;
        }
    }

    public void ApplySampledPose() {
        Resolve();
        // chest is optional here; without it the anatomical, skull and offset steps are skipped.
        // The weight below ramps 0→1 over clip time 0.667–1.75 s, then back to 0 from 3.583 s to
        // Duration. It is 0 when not shooting.
        if (!neck || !head || !face) return;
        // The correction fades in over the start of the shot and out again
        // towards the end of the clip.
        float attackWeight = visual && visual.IsShooting
                ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(2f / 3f,
                        1.75f, visual.ClipTime))
                        * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(
                                3.5833333f, visual.Duration, visual.ClipTime)))
                : 0f;
        // The applied state holds the corrected pose: if the bones still hold
        // it, nothing has resampled them since and the correction is kept.
        bool retained = applied
                && Mathf.Abs(attackWeight - appliedAttackWeight) < 1e-6f
                && Quaternion.Angle(neck.localRotation, correctedNeck) < 1e-4f
                && Quaternion.Angle(head.localRotation, correctedHead) < 1e-4f
                && (head.localPosition - correctedHeadPosition).sqrMagnitude < 1e-12f;
        // Skipping keeps the correction from compounding on a pose that already carries it, such
        // as a second call in one frame.
        if (retained) return;
        // Restored first so the correction is measured from the sampled pose.
        RestoreSampledPose();
        if (anatomicalGaze && chest) {
            ApplyAnatomical(attackWeight);
            return;
        }
        // World vector from the head to the face bone.
        Vector3 gazeInHead = face.position - head.position;
        Vector3 gazeInPlane = Vector3.ProjectOnPlane(gazeInHead, Vector3.up);
        // A gaze straight up or down has no heading. The pose is left as sampled and applied stays
        // false.
        if (gazeInPlane.sqrMagnitude < 1e-6f) return;
        float sampledPitch = Mathf.Atan2(gazeInHead.y, gazeInPlane.magnitude) * Mathf.Rad2Deg;
        // With the defaults, a sampled −30° gives −2 + 0.4·(−12) = −6.8°, a correction of 23.2°. A
        // sampled −18° is pulled fully to −2°.
        float reference = targetPitch + retainedPitch * (sampledPitch - referencePitch);
        // The axis is horizontal and across the heading, so the rotation only pitches.
        Vector3 axis = Vector3.Cross(gazeInPlane.normalized, Vector3.up);
        float correction = reference - sampledPitch;
        sourceNeck = neck.localRotation;
        sourceHead = head.localRotation;
        sourceHeadPosition = head.localPosition;
        // With the head under the neck, the neck's turn carries the head along. The head adds only
        // the remaining share, and the two sum to the full correction about one axis.
        neck.rotation = Quaternion.AngleAxis(correction * neckShare, axis) * neck.rotation;
        head.rotation = Quaternion.AngleAxis(correction * (1f - neckShare), axis) * head.rotation;
        // Skull stabilisation takes precedence; attackHeadOffset applies only when it is off or
        // the weight is 0.
        if (chest && visual && visual.IsShooting && stabilizeAttackSkull && attackWeight > 0f) {
            var sampledHead = head.rotation;
            var sampledHeadPosition = head.position;
            var sampledNeck = neck.rotation;
            var resting = neck.TransformVector(skullBaseNeckLocal);
            // Direction from the neck to where the skull base would sit with the skull centre at
            // its idle place in the chest.
            var covered = chest.TransformPoint(idleSkullCentreUpperChest)
                    + head.TransformVector(skullBaseHeadLocal - skullCentreHeadLocal)
                    - neck.position;
            if (resting.sqrMagnitude > 1e-8f && covered.sqrMagnitude > 1e-8f) {
                // Keeps the sampled neck length and only turns it onto that direction.
                var target = neck.position + covered.normalized * resting.magnitude;
                var cervicalTarget = Quaternion.FromToRotation(resting, covered) * sampledNeck;
                var aimedHead = target - head.TransformVector(skullBaseHeadLocal);
                neck.rotation = Quaternion.Slerp(sampledNeck, cervicalTarget, attackWeight);
                // Putting back the head's world rotation keeps the skullBaseHeadLocal vector used
                // for aimedHead valid.
                head.rotation = sampledHead;
                // This moves the head locally, which is why its local position is tracked and
                // restored too.
                head.position = Vector3.Lerp(sampledHeadPosition, aimedHead, attackWeight);
            }
        } else if (chest && visual && visual.IsShooting && attackHeadOffset.sqrMagnitude > 0f) {
            // The neck turns so the head's direction from it takes the offset;
            // the head keeps its world rotation.
            var sampledDirection = head.position - neck.position;
            var aimedDirection = sampledDirection + chest.TransformVector(attackHeadOffset * attackWeight);
            if (sampledDirection.sqrMagnitude > 1e-8f && aimedDirection.sqrMagnitude > 1e-8f) {
                var sampledHead = head.rotation;
                neck.rotation = Quaternion.FromToRotation(sampledDirection, aimedDirection) * neck.rotation;
                head.rotation = sampledHead;
            }
        }
        // Recorded so the retained check and RestoreSampledPose can tell whether the bones still
        // hold this correction.
        correctedHeadPosition = head.localPosition;
        appliedAttackWeight = attackWeight;
        correctedNeck = neck.localRotation;
        correctedHead = head.localRotation;
        applied = true;
    }

    // Reads the cervical frame once, from the skinned bind poses where the
    // chest, neck and head are all bones of one renderer, else from the
    // current local pose.
    void ResolveCervical() {
        if (cervicalResolved) return;
        // Set before reading, so the frame is read only once even when no renderer matches; later
        // rig changes are not seen.
        cervicalResolved = true;
        faceInHead = face.localPosition.normalized;
        var crownEnd = head.Find("head_end");
        // The crown is made perpendicular to the face; local up stands in when head has no
        // head_end child.
        crownInHead = Vector3.ProjectOnPlane(
                crownEnd ? crownEnd.localPosition : Vector3.up, faceInHead).normalized;
        // Fallback used when no renderer holds all three bones: the current local pose.
        var neckBind = neck.localRotation;
        var headBind = head.localRotation;
        var headEnd = head.localPosition;
        foreach (var deformer in GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
            if (!deformer.sharedMesh) continue;
            var bones = deformer.bones;
            var poses = deformer.sharedMesh.bindposes;
            Quaternion Bind(int i) {
                // Bind poses map world to bone, so the inverse's columns are the bone's axes at
                // bind time. LookRotation keeps only their rotation.
                var local = poses[i].inverse; // bone to world at bind time
                return Quaternion.LookRotation(local.GetColumn(2), local.GetColumn(1));
            }
            int chestI = System.Array.IndexOf(bones, chest), neckI = System.Array.IndexOf(bones, neck),
                    headI = System.Array.IndexOf(bones, head);
            // All three bones must deform the same renderer, with one bind pose per bone;
            // otherwise the next renderer is tried.
            if (chestI < 0 || neckI < 0 || headI < 0 || poses.Length != bones.Length) continue;
            neckBind = Quaternion.Inverse(Bind(chestI)) * Bind(neckI);   // neck frame in chest frame
            headBind = Quaternion.Inverse(Bind(neckI)) * Bind(headI);    // head frame in neck frame
            // Head origin at bind time, in the neck's bind space.
            headEnd = poses[neckI].MultiplyPoint3x4(poses[headI].inverse.GetColumn(3));
            break;
        }
        neckAxisInNeck = headEnd.normalized;
        // Cervical up and forward are in the neck's parent frame, which is the chest's frame when
        // read from bind poses.
        cervicalUp = (neckBind * headEnd).normalized;
        var neutralUpright = (neckBind * headBind * faceInHead).normalized;
        cervicalForward = Vector3.ProjectOnPlane(neutralUpright, cervicalUp).normalized;
        // Bind-pose face angle above the cervical plane; the flexion and extension limits are
        // measured from it.
        neutralElevation = Mathf.Asin(Mathf.Clamp(Vector3.Dot(neutralUpright, cervicalUp), -1f, 1f))
                * Mathf.Rad2Deg;
    }

    // Azimuth about up, measured from forward towards the lateral, and
    // elevation towards up, both in degrees.
    static void Spherical(Vector3 direction, Vector3 up, Vector3 forward,
            out float azimuth, out float elevation) {
        // Azimuth is +90° along up × forward and ignores the direction's length; elevation
        // normalises it.
        var lateral = Vector3.Cross(up, forward);
        azimuth = Mathf.Atan2(Vector3.Dot(direction, lateral),
                Vector3.Dot(direction, forward)) * Mathf.Rad2Deg;
        elevation = Mathf.Asin(Mathf.Clamp(Vector3.Dot(direction.normalized, up),
                -1f, 1f)) * Mathf.Rad2Deg;
    }

    // The level-gaze correction posed as one rotation of neck and head
    // together, split between them by the share settings.
    void ApplyAnatomical(float attackWeight) {
        ResolveCervical();
        sourceNeck = neck.localRotation;
        sourceHead = head.localRotation;
        sourceHeadPosition = head.localPosition;
        var sampled = (face.position - head.position).normalized;
        var flat = Vector3.ProjectOnPlane(sampled, Vector3.up);
        // A vertical gaze is left as sampled but still recorded, with corrected equal to source.
        if (flat.sqrMagnitude > 1e-6f) {
            var deflectedPitch = Mathf.Atan2(sampled.y, flat.magnitude) * Mathf.Rad2Deg;
            // Unlike the simple path, this is the absolute target pitch, not a delta: a sampled
            // −30° gives −6.8°.
            var correction = targetPitch + retainedPitch * (deflectedPitch - referencePitch);
            var gaze = flat.normalized;
            if (attackWeight > 0f && visual) {
                // The face turns towards the gaze target's bearing, scaled by
                // the attack weight; the gaze stays level.
                var bearing = Vector3.ProjectOnPlane(
                        visual.GazeTarget - head.position, Vector3.up);
                if (bearing.sqrMagnitude > 1e-6f) {
                    // At weight 0.5 the face turns half way to the target's bearing.
                    gaze = Quaternion.AngleAxis(Vector3.SignedAngle(gaze, bearing, Vector3.up)
                            * attackWeight, Vector3.up) * gaze;
                }
            }
            var sourceAxis = Vector3.Cross(gaze, Vector3.up);
            var target = Quaternion.AngleAxis(correction, sourceAxis) * gaze;
            // Head rotation relative to the neck's parent; the target face is brought into the
            // chest frame to compare with it.
            var sourceFull = sourceNeck * sourceHead;
            var sourceFace = (sourceFull * faceInHead).normalized;
            var targetFace = (Quaternion.Inverse(chest.rotation) * target).normalized;
            // Turn and nod of the current and the target face, both in the
            // cervical frame.
            Spherical(sourceFace, cervicalUp, cervicalForward, out var fromTwist,
                    out var fromNod);
            Spherical(targetFace, cervicalUp, cervicalForward, out var toTwist,
                    out var toNod);
            // The limits widen to the current pose, so a sampled twist or nod already beyond them
            // is kept rather than pulled back.
            var twistLimit = Mathf.Max(maxCervicalTwist, Mathf.Abs(fromTwist));
            toTwist = Mathf.Clamp(toTwist, -twistLimit, twistLimit);
            toNod = Mathf.Clamp(toNod,
                    Mathf.Min(neutralElevation - maxCervicalFlexion, fromNod),
                    Mathf.Max(neutralElevation + maxCervicalExtension, fromNod));
            var chestUp = Quaternion.Inverse(chest.rotation) * Vector3.up;
            var yaw = Mathf.DeltaAngle(fromTwist, toTwist);
            var nod = toNod - fromNod;
            // The nod's axis is the current face's lateral.
            var nodAxis = Vector3.Cross(sourceFace, cervicalUp);
            // A face along cervical up has no lateral, so the neutral lateral is used instead.
            if (nodAxis.sqrMagnitude < 1e-6f) nodAxis = Vector3.Cross(cervicalForward, cervicalUp);
            nodAxis.Normalize();
            // The nod is applied first, then the yaw about cervical up.
            Quaternion Turn(float twist, float bend) {
                return Quaternion.AngleAxis(yaw * twist, cervicalUp)
                        * Quaternion.AngleAxis(nod * bend, nodAxis);
            }
            // Roll of the head's crown about a face direction, measured
            // against the chest's up.
            float Roll(Quaternion cervical, Vector3 along) {
                var crown = Vector3.ProjectOnPlane(cervical * crownInHead, along);
                var up = Vector3.ProjectOnPlane(chestUp, along);
                if (crown.sqrMagnitude < 1e-8f || up.sqrMagnitude < 1e-8f) return 0f;
                return Vector3.SignedAngle(up, crown, along);
            }
            var posed = Turn(1f, 1f) * sourceFull;
            var posedFace = (posed * faceInHead).normalized;
            // This roll undoes what the turn added to the crown, clamped to ±maxRollCorrection.
            var roll = Mathf.Clamp(Mathf.DeltaAngle(Roll(posed, posedFace), Roll(sourceFull, sourceFace)),
                    -maxRollCorrection, maxRollCorrection);
            var neckRotation = Quaternion.AngleAxis(roll * neckRollShare, posedFace)
                    * Turn(neckTwistShare, neckPitchShare);
            if (neckUpright > 0f) {
                var lateral = Vector3.Cross(cervicalUp, cervicalForward);
                var current = neckRotation * sourceNeck * neckAxisInNeck;
                // Positive when the neck axis leans towards cervicalForward. With 40°, neckUpright
                // 0.5 and limit 25, the neck turns 12.5° about the lateral.
                var backward = Mathf.Atan2(Vector3.Dot(current, cervicalForward),
                        Vector3.Dot(current, cervicalUp)) * Mathf.Rad2Deg;
                if (backward > 0f) neckRotation = Quaternion.AngleAxis(-neckUpright
                        * Mathf.Min(backward, uprightLimit), lateral) * neckRotation;
            }
            neck.localRotation = neckRotation * sourceNeck;
            // The head takes the rest of the posed rotation.
            head.localRotation = Quaternion.Inverse(neck.localRotation)
                    * Quaternion.AngleAxis(roll, posedFace) * posed;
        }
        correctedHeadPosition = head.localPosition;
        appliedAttackWeight = attackWeight;
        correctedNeck = neck.localRotation;
        correctedHead = head.localRotation;
        applied = true;
    }

    void LateUpdate() {
        Resolve();
        // While paused, or without an enabled shot visual, the bones are left as they are.
        if (Time.timeScale == 0f || !visual || !visual.enabled) return;
        ApplySampledPose();
    }

    public void RestoreSampledPose() {
        if (applied && neck && head) {
            // Each field is restored only while it still holds the correction,
            // so a pose set by someone else since is left alone.
            if ((head.localPosition - correctedHeadPosition).sqrMagnitude < 1e-12f) {
                head.localPosition = sourceHeadPosition;
            }
            if (Quaternion.Angle(neck.localRotation, correctedNeck) < 1e-4f
                    && Quaternion.Angle(head.localRotation, correctedHead) < 1e-4f) {
                neck.localRotation = sourceNeck;
                head.localRotation = sourceHead;
            }
        }
        // Cleared even when a field was not restored, so the next apply starts from whatever the
        // bones hold.
        applied = false;
    }

    /// <summary>
    /// Hands the bones back to the sampled pose when the component is switched off.
    /// </summary>
    void OnDisable() { RestoreSampledPose(); }
}
}

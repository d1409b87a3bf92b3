/*
 * A deer rig's neck and head turn toward a world point, with bones found by fixed hierarchy paths.
 * If either bone is missing, Apply does nothing. Apply records the current local rotations before
 * rotating, so Restore returns the bones to the pose from before the last Apply. Smoothed yaw and
 * pitch are split 65% to the neck and 35% to the head.
 */
using UnityEngine;
namespace VikingMushrooms.Systems;
internal sealed class EitrDeerGaze
{
    private readonly Transform Body, Neck, Head;
    private Quaternion NeckPose, HeadPose;
    private float Yaw, Pitch;
    internal EitrDeerGaze(Transform body)
    {
        Body = body;
        Neck = body.Find("Visual/CG/Pelvis/Spine/Spine1/Spine2/Neck");
        Head = body.Find("Visual/CG/Pelvis/Spine/Spine1/Spine2/Neck/Neck1/Head");
        if (Neck) NeckPose = Neck.localRotation;
        if (Head) HeadPose = Head.localRotation;
    }
    internal void Restore()
    { if (Neck) Neck.localRotation = NeckPose; if (Head) Head.localRotation = HeadPose; }
    internal void Apply(Vector3 target)
    {
        if (!Head || !Neck) return;
        NeckPose = Neck.localRotation; HeadPose = Head.localRotation;
        // The target direction is taken in body space. Yaw is measured from body forward; pitch is
        // the elevation above the horizontal plane.
        Vector3 local = Body.InverseTransformDirection(target - Head.position);
        float rawYaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
        float targetYaw = EitrGazeLimits.Yaw(rawYaw);
        float targetPitch = EitrGazeLimits.Pitch(Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg, rawYaw);
        // Yaw and Pitch persist between calls and change by at most 25° per second, so sudden
        // target jumps ease in.
        Yaw = Mathf.MoveTowards(Yaw, targetYaw, Time.deltaTime * 25f);
        Pitch = Mathf.MoveTowards(Pitch, targetPitch, Time.deltaTime * 25f);
        Neck.rotation = Quaternion.AngleAxis(Yaw * .65f, Body.up) * Quaternion.AngleAxis(-Pitch * .65f, Body.right) * Neck.rotation;
        Head.rotation = Quaternion.AngleAxis(Yaw * .35f, Body.up) * Quaternion.AngleAxis(-Pitch * .35f, Body.right) * Head.rotation;
    }
}

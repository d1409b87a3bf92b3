/*
 * Holds the supported third-party staff names and their staff-to-projectile pairs, answered by
 * ordinal set lookups, together with a head-turn helper for deer. EitrDeerGaze finds the neck and
 * head bones by fixed paths. Each Apply first records the current pose so Restore can put it back,
 * then eases a clamped yaw and pitch toward a target and adds them on top of that pose.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VikingMushrooms.Systems
{
    // One source of truth for the supported third-party staves and their projectile prefabs.
    internal static class EitrCompatibility
    {
        private static readonly HashSet<string> Staffs = new HashSet<string>(StringComparer.Ordinal)
        {
            "RDM_staff_ashlands", "RDM_staff_begin", "RDM_staff_bforest", "RDM_staff_meadows",
            "RDM_staff_mistlands", "RDM_staff_mountain", "RDM_staff_plains", "RDM_staff_swamp",
            "RD_inv_staff_ashlands", "RD_inv_staff_bforest", "RD_inv_staff_meadows",
            "RD_inv_staff_mistlands", "RD_inv_staff_mountain", "RD_inv_staff_plains", "RD_inv_staff_swamp"
        };
        /// <summary>
        /// Keys are "staff|projectile", so a projectile counts only when fired from its own staff.
        /// </summary>
        private static readonly HashSet<string> Projectiles = new HashSet<string>(StringComparer.Ordinal)
        {
            "RDM_staff_ashlands|projectile_ashlands", "RDM_staff_begin|projectile_begin",
            "RDM_staff_bforest|projectile_bforest", "RDM_staff_meadows|projectile_meadows",
            "RDM_staff_mistlands|projectile_mistlands", "RDM_staff_mountain|projectile_mountain",
            "RDM_staff_plains|projectile_plains", "RDM_staff_swamp|projectile_swamp",
            "RD_inv_staff_ashlands|RD_inv_projectile_ashlands", "RD_inv_staff_bforest|RD_inv_projectile_bflorest",
            "RD_inv_staff_meadows|RD_inv_projectile_meadows", "RD_inv_staff_mistlands|RD_inv_projectile_mistlands",
            "RD_inv_staff_mountain|RD_inv_projectile_mountain", "RD_inv_staff_plains|RD_inv_projectile_plains",
            "RD_inv_staff_swamp|RD_inv_projectile_swamp"
        };
        internal static bool FullStaffDamage(string weapon) { return weapon != null && Staffs.Contains(weapon); }
        /// <summary>
        /// The three listed projectiles echo from any weapon, even a null one; all other
        /// projectiles need a matching pair.
        /// </summary>
        internal static bool CanEcho(string weapon, string projectile)
        {
            return projectile == "staff_fireball_projectile" || projectile == "staff_iceshard_projectile" ||
                projectile == "staff_lightning_projectile" || (weapon != null && projectile != null && Projectiles.Contains(weapon + "|" + projectile));
        }
    }
    internal sealed class EitrDeerGaze
    {
        private readonly Transform Body, Neck, Head; private Quaternion NeckPose, HeadPose; private float Yaw, Pitch;
        internal EitrDeerGaze(Transform body) {
            // If either bone is missing, Apply does nothing.
            Body = body; Neck = body.Find("Visual/CG/Pelvis/Spine/Spine1/Spine2/Neck");
            Head = body.Find("Visual/CG/Pelvis/Spine/Spine1/Spine2/Neck/Neck1/Head");
            if (Neck) NeckPose = Neck.localRotation; if (Head) HeadPose = Head.localRotation;
        }
        internal void Restore() { if (Neck) Neck.localRotation = NeckPose; if (Head) Head.localRotation = HeadPose; }
        internal void Apply(Vector3 target) {
            if (!Head || !Neck) return; NeckPose = Neck.localRotation; HeadPose = Head.localRotation;
            // The direction is taken in body space, so yaw and pitch are relative to the deer's
            // facing.
            Vector3 local = Body.InverseTransformDirection(target - Head.position);
            float yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, pitch = Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg;
            // Angles ease toward the limited targets at 25 degrees per second. Example: a target
            // at body-local (1, 0, 1) gives a yaw of 45, clamped to 30 at full attention.
            Yaw = Mathf.MoveTowards(Yaw, EitrGazeLimits.Yaw(yaw), Time.deltaTime * 25f); Pitch = Mathf.MoveTowards(Pitch, EitrGazeLimits.Pitch(pitch, yaw), Time.deltaTime * 25f);
            // The neck takes 65% and the head 35%, which sum to the full angle; pitch is negated
            // so that a target above lifts the head.
            Neck.rotation = Quaternion.AngleAxis(Yaw * .65f, Body.up) * Quaternion.AngleAxis(-Pitch * .65f, Body.right) * Neck.rotation;
            Head.rotation = Quaternion.AngleAxis(Yaw * .35f, Body.up) * Quaternion.AngleAxis(-Pitch * .35f, Body.right) * Head.rotation;
        }
    }
}

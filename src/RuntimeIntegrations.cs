/*
 * Harmony patches that take effect only while DeliriumNativeAttack is running an action for its
 * owner. They report the player as attacking, hand back the spirit's visual, and aim at the
 * auto-aim target or along the camera. They also skip animation triggers on the player's own
 * ZSyncAnimation so the real body does not play the swing.
 */
using HarmonyLib;
using UnityEngine;

namespace VikingMushrooms.Systems {
  [HarmonyPatch(typeof(Humanoid),"InAttack")]
  internal static class DeliriumNativeInAttack {
    private static void Postfix(Humanoid __instance,ref bool __result) {
      // Forces InAttack to true during projected steps so the attack code treats the player as
      // mid-attack.
      if(DeliriumNativeAttack.IsOwner(__instance)) __result=true;
    }
  }

  [HarmonyPatch(typeof(Character),"GetVisual")]
  internal static class DeliriumNativeVisual {
    private static void Postfix(Character __instance,ref GameObject __result) {
      if(DeliriumNativeAttack.IsOwner(__instance) && DeliriumNativeAttack.Visual)
        __result=DeliriumNativeAttack.Visual;
    }
  }

  [HarmonyPatch(typeof(Humanoid),"GetAimDir")]
  internal static class DeliriumNativeAim {
    private static void Postfix(Humanoid __instance,Vector3 fromPoint,ref Vector3 __result) {
      if(!DeliriumNativeAttack.IsOwner(__instance)) return;
      // Aims from fromPoint at the target's centre point; otherwise it uses camera forward, and
      // with no main camera the game's own result is kept.
      if(DeliriumAstral.AutoAimTarget) {
        __result=(DeliriumAstral.AutoAimTarget.GetCenterPoint()-fromPoint).normalized;
        return;
      }
      if(Camera.main) __result=Camera.main.transform.forward;
    }
  }

  [HarmonyPatch(typeof(ZSyncAnimation),"SetTrigger",new[]{typeof(string)})]
  internal static class DeliriumNativeTrigger {
    // Returning false skips the original SetTrigger, but only for the owner's synced animator
    // during a projected step.
    private static bool Prefix(ZSyncAnimation __instance) {
      return !DeliriumNativeAttack.Suppress(__instance);
    }
  }
}

/*
 * Runs one of the player's own weapon attacks as if the player stood where a spirit projection
 * stands. Start, Update, Hit and Clear share the static state set in Start. Each of them goes
 * through AtProjection, which moves the player onto the spirit's pose and puts the attack into
 * Humanoid.m_currentAttack. It then runs the attack step and restores everything afterwards. While
 * Executing is set, IsOwner and Suppress let the Harmony patches redirect visuals, aim, InAttack
 * and animation triggers. Call Start once, then Update every frame and Hit on impact events, and
 * Clear to end the attack.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VikingMushrooms.Systems {
  internal static class DeliriumNativeAttack {
    /// <summary>
    /// Reflection handle for Humanoid.m_currentAttack, so the projected attack can be installed on
    /// the player only for the duration of each call.
    /// </summary>
    private static readonly FieldInfo CurrentField=AccessTools.Field(typeof(Humanoid),
      "m_currentAttack");
    internal static Player Owner;
    internal static GameObject Visual,SourceVisual;
    internal static bool Executing;
    internal static Attack Current;
    private static Rigidbody Body;
    private static ZSyncAnimation Sync;

    /// <summary>
    /// Returns false when the attack refuses to start or the owner or spirit is gone, and in that
    /// case all state is already cleared. Any attack still running from an earlier Start is stopped
    /// first.
    /// </summary>
    internal static bool Start(Player player,HelNativeVisual spirit,ItemDrop.ItemData weapon,
      Attack definition,float draw) {
      Clear();
      Owner=player; SourceVisual=player.GetVisual(); Visual=spirit.Root;
      Body=player.GetComponent<Rigidbody>(); Sync=player.GetComponent<ZSyncAnimation>();
      // All later steps work on the result of Clone() and never on the definition object itself.
      Current=definition.Clone();
      bool started=false;
      // The false argument hides Visual during Start, so the GetVisual patch falls through to the
      // player's real visual. If AtProjection exits early because the owner or spirit is missing,
      // started stays false.
      AtProjection(() => started=Current.Start(player,Body,Sync,
        player.GetVisual().GetComponentInChildren<CharacterAnimEvent>(true),
        player.GetComponent<VisEquipment>(),weapon,null,999f,draw),false);
      if(!started) { Clear(); return false; }
      // A zero-time update right after starting lets the attack take its first step at the
      // projection.
      AtProjection(() => Current.Update(0f));
      return true;
    }

    internal static void Update(float dt) {
      if(Current!=null) AtProjection(() => Current.Update(dt));
    }

    internal static void Hit() {
      if(Current!=null) AtProjection(() => Current.OnAttackTrigger());
    }

    /// <summary>
    /// Saves the transform, the rigidbody pose and velocities, m_currentAttack, Executing and
    /// Visual. It then moves the player and body onto the spirit and runs the action. The finally
    /// block puts every saved value back even if the action throws, so the real player never stays
    /// teleported. Because the previous Executing is saved and restored, a nested call keeps the
    /// outer state.
    /// </summary>
    private static void AtProjection(Action action,bool exposeVisual=true) {
      Player player=Owner;
      if(!player || !Visual) return;
      Vector3 playerPosition=player.transform.position;
      Vector3 playerVelocity=Body.linearVelocity;
      Quaternion playerRotation=player.transform.rotation;
      Vector3 playerAngularVelocity=Body.angularVelocity;
      Vector3 bodyPosition=Body.position;
      Quaternion bodyRotation=Body.rotation;
      object previous=CurrentField.GetValue(player);
      bool previousExecuting=Executing;
      GameObject previousVisual=Visual;
      try {
        player.transform.SetPositionAndRotation(previousVisual.transform.position,
          previousVisual.transform.rotation);
        Body.position=previousVisual.transform.position;
        Body.rotation=previousVisual.transform.rotation;
        Executing=true;
        CurrentField.SetValue(player,Current);
        if(!exposeVisual) Visual=null;
        action();
      } finally {
        Visual=previousVisual; Executing=previousExecuting;
        CurrentField.SetValue(player,previous);
        player.transform.SetPositionAndRotation(playerPosition,playerRotation);
        Body.position=bodyPosition; Body.rotation=bodyRotation;
        Body.linearVelocity=playerVelocity; Body.angularVelocity=playerAngularVelocity;
      }
    }

    /// <summary>
    /// Stop runs at the projection like every other step. A failure there is only logged, and the
    /// finally still resets every field so the next Start begins clean.
    /// </summary>
    internal static void Clear() {
      try {
        if(Current!=null && Owner && Visual)
          AtProjection(() => Current.Stop());
      } catch(Exception exception) {
        Plugin.Log.LogWarning("Astral attack cleanup: "+exception.Message);
      } finally {
        Current=null; Owner=null; Visual=null; SourceVisual=null;
        Body=null; Sync=null; Executing=false;
      }
    }

    /// <summary>
    /// Both checks are true only inside AtProjection, because Executing is reset in its finally
    /// block.
    /// </summary>
    internal static bool IsOwner(Character c) => Executing && c==Owner;
    internal static bool Suppress(ZSyncAnimation sync) => Executing && sync==Sync;
  }
}

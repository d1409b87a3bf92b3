/*
 * Runs the Delirium trance projection for one player. Tick is called with the trance state and,
 * once at least 900 seconds have passed since the trance started, attaches the body to a hidden
 * anchor and builds a glowing spirit from the player's visual. UpdateProjection moves that spirit
 * through falling asleep, rising, flying and attacking, while Controls feeds it movement and
 * attack input and FrameSequence steers the camera. A damaging hit from the spirit's own attack
 * reaches Echo, which commits a seven-strike ring of phantom weapons around the target, then a
 * final attack and a staged retirement back to the body. Outside projection, Echo queues one or
 * two delayed phantom hits instead. All state is static and shared, so Return, Clear and Fail are
 * the only ways it is torn down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VikingMushrooms.Systems
{
    internal static class DeliriumAstral
    {
        /// <summary>
        /// Pending and running phantom strikes. Ring strikes of a committed sequence (Group) stay
        /// in the list until a clear or Return. Loose echo strikes are removed once they finish, or
        /// as soon as their target is invalid before a visual exists.
        /// </summary>
        private static readonly List<Strike> Strikes = new List<Strike>();
        private sealed class Strike
        {
            internal Character Target;
            internal HitData Hit;
            /// <summary>
            /// Time at which Tick creates the strike's visual. Ring strikes after the first hold
            /// float.PositiveInfinity until the strike with the previous Order finishes and moves
            /// this to 0.18 seconds ahead.
            /// </summary>
            internal float At;
            internal ItemDrop.ItemData Weapon;
            internal Attack Attack;
            internal GameObject Projectile;
            internal float Speed;
            internal Vector3 Position;
            internal Color Color;
            internal DeliriumAttackVisual Visual;
            /// <summary>
            /// Set when the hit has been applied or skipped, so each strike deals damage at most
            /// once even while its visual keeps ticking.
            /// </summary>
            internal bool Delivered;
            internal bool Group;
            /// <summary>
            /// A finished strike is no longer processed except for TickGuard on its visual;
            /// finished ring strikes keep their visual for the retirement pass.
            /// </summary>
            internal bool Finished;
            /// <summary>
            /// Slot 0 to 6 within the ring, used both to chain each strike to the next and to
            /// retire the visuals in turn.
            /// </summary>
            internal int Order;
            internal Vector3 TargetPoint;
        }
        private enum ProjectionStage
        {
            FallingAsleep = 0,
            Rising = 1,
            Flying = 2,
            Attacking = 3
        }
        /// <summary>
        /// Disposes every visual before dropping the entries, so no phantom object outlives its
        /// strike.
        /// </summary>
        private static void ClearStrikes()
        {
            foreach (Strike strike in Strikes) strike.Visual?.Dispose();
            Strikes.Clear();
        }
        /// <summary>
        /// StartedAt of the trance this state belongs to; -1 matches no trance, so the first Tick
        /// of any Delirium trance resets everything.
        /// </summary>
        private static double Activation = -1;
        private static Player Body;
        private static GameObject Anchor;
        private static HelNativeVisual Spirit;
        private static Material SpiritMaterial;
        private static readonly List<HelPoseEcho> Residuals = new List<HelPoseEcho>();
        private static readonly MaterialPropertyBlock ResidualBlock = new MaterialPropertyBlock();
        private static readonly MaterialPropertyBlock SpiritBlock = new MaterialPropertyBlock();
        private static Material ResidualMaterial;
        /// <summary>
        /// Used blocks a second projection within one trance activation. Delivering is true only
        /// while a strike's Damage call runs, so Echo ignores the hit it produces. Failed stops all
        /// work after an exception until the trance's StartedAt changes.
        /// </summary>
        private static bool Used, Delivering, Failed;
        private static float NextEcho;
        private static float StageTime;
        private static float NextResidual;
        private static ProjectionStage Stage;
        /// <summary>
        /// Reflective handle to the Humanoid field holding the attack in progress, read by
        /// CurrentAttack when an echo has no projectile launch context.
        /// </summary>
        private static readonly FieldInfo CurrentAttackField =
            AccessTools.Field(typeof(Humanoid), "m_currentAttack");
        private static Vector3 FlightInput, FlightVelocity;
        private static float InputAt, ColorSeed;
        private static bool FlightRun, CommittedAttack;
        private static int ResidualColor, ResidualSlot;
        private static int OwnImpactIndex;
        private static float DrawTime, OwnFinishTime;
        private static ItemDrop.ItemData DrawWeapon, VisualWeapon;
        private static bool FinalStarted, Retiring, MoveToFinal;
        private static int RetireOrder;
        private static float NextRetire, NextHold;
        private static Vector3 FinalSpot;
        private static Character SequenceTarget;
        private static ItemDrop.ItemData SequenceWeapon;
        private static Attack SequenceAttack;
        private static float SequenceDraw;
        private static bool OwnGuard;
        private static float RingRadius;
        private static float TargetHeight;
        private static Vector3 SceneCenter, CameraDirection, SceneCamera;
        private static bool SceneCameraReady;
        private static float SceneYaw, SceneYawVelocity;
        private static Vector3 SceneFocus, CameraActor;
        private static Quaternion SceneRotation;
        private static bool OwnLaunched;
        private static ItemDrop.ItemData PendingWeapon;
        private static float RefreshAt;
        /// <summary>
        /// Exposes the ring's target only during the final attack of a committed sequence; at all
        /// other times it is null.
        /// </summary>
        internal static Character AutoAimTarget => FinalStarted && CommittedAttack ? SequenceTarget : null;
        internal static float BowCharge => Active && DrawWeapon != null
            ? DrawFraction(Body, DrawWeapon)
            : 0f;
        /// <summary>
        /// Weapon changes are only accepted while flying with no bow draw held, because a change
        /// makes RefreshWeapon rebuild the whole spirit.
        /// </summary>
        internal static bool CanEquip => Active && Stage == ProjectionStage.Flying &&
            DrawTime <= 0f;
        /// <summary>
        /// Refuses items that cannot be equipped or that have neither a primary attack nor the Ammo
        /// type; the swap itself is left to EquipItem, and RefreshWeapon notices the new weapon
        /// later.
        /// </summary>
        internal static bool Equip(Player p, ItemDrop.ItemData item)
        {
            if (!CanEquip || !item.IsEquipable() ||
                (!item.HavePrimaryAttack() && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo))
                return false;
            return p.EquipItem(item);
        }
        private static void RefreshWeapon(Player p)
        {
            ItemDrop.ItemData current = p.GetCurrentWeapon();
            // Nothing happens unless the equipped weapon differs from the one the spirit was built
            // with and the spirit is flying.
            if (ReferenceEquals(current, VisualWeapon) || Stage != ProjectionStage.Flying) return;
            // A newly seen weapon starts a 0.15 second wait. Switching again before it ends
            // restarts the wait on the newer weapon, so scrolling through several hotbar slots
            // rebuilds the spirit only once.
            if (!ReferenceEquals(PendingWeapon, current))
            {
                PendingWeapon = current;
                RefreshAt = Time.time + 0.15f;
                return;
            }
            if (Time.time < RefreshAt) return;
            Vector3 position = Spirit.Root.transform.position;
            Quaternion rotation = Spirit.Root.transform.rotation;
            // The replacement is built before anything is torn down, and the old spirit stays if
            // creation fails. The native attack, which was started with the old spirit, is cleared
            // before that spirit is disposed, and the old position and rotation carry over.
            HelNativeVisual replacement = HelNativeVisual.Create(p.GetVisual(), null, null,
                SpiritMaterial, _ => new Material(SpiritMaterial));
            if (replacement == null) return;
            DeliriumNativeAttack.Clear();
            Spirit.Dispose();
            Spirit = replacement;
            Spirit.Root.transform.SetPositionAndRotation(position, rotation);
            VisualWeapon = current;
            // Any bow draw in progress is dropped, and flight restarts with the new weapon.
            DrawTime = 0f;
            DrawWeapon = null;
            StartFlight();
        }
        /// <summary>
        /// Draw time shrinks with skill from m_drawDurationMin down to a fifth of it. For example,
        /// a 2 s minimum at skill factor 0.5 gives 1.2 s, so 0.6 s of DrawTime returns 0.5. A zero
        /// draw duration always counts as fully drawn.
        /// </summary>
        private static float DrawFraction(Player p, ItemDrop.ItemData w)
        {
            float draw = Mathf.Lerp(w.m_shared.m_attack.m_drawDurationMin,
                w.m_shared.m_attack.m_drawDurationMin * 0.2f, p.GetSkillFactor(w.m_shared.m_skillType));
            return draw > 0f ? Mathf.Clamp01(DrawTime / draw) : 1f;
        }
        /// <summary>
        /// Throws rather than returning quietly, so the failure reaches the catch in Tick and Fail
        /// restores the body.
        /// </summary>
        private static void StartFlight()
        {
            if (!Spirit.PlaySwimming(Body.GetCurrentWeapon()))
                throw new InvalidOperationException("Native swim controller unavailable");
            Stage = ProjectionStage.Flying;
        }
        private static void UpdateProjection(Player player)
        {
            // A committed ring whose target vanished or died is cancelled before any stage logic
            // runs.
            if (CommittedAttack && !Retiring && (!SequenceTarget || SequenceTarget.IsDead()))
                CancelSequenceAttacks();
            if (Stage == ProjectionStage.FallingAsleep)
            {
                // The spirit stays hidden until the body's animator shows the sleeping clip fully
                // played and not in a transition.
                Animator sleepAnimator = player.GetVisual().GetComponentInChildren<Animator>();
                bool sleeping = false;
                if (sleepAnimator)
                    foreach (AnimatorClipInfo info in sleepAnimator.GetCurrentAnimatorClipInfo(0))
                        if (info.clip && info.clip.name == "Laying Sleeping" &&
                            !sleepAnimator.IsInTransition(0) &&
                            sleepAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime >= 1f) sleeping = true;
                // Proceeds once the body is asleep or 8 seconds have passed in this stage,
                // whichever comes first, so a missing clip cannot stall the projection.
                if (!sleeping && Time.time - StageTime < 8f) return;
                Spirit.Root.SetActive(true);
                Spirit.PlayClip("Standing Up", true);
                Stage = ProjectionStage.Rising;
            }
            // Steering continues during an uncommitted attack. Once a ring is committed the spirit
            // only moves by the single jump to FinalSpot.
            if (Stage == ProjectionStage.Flying || Stage == ProjectionStage.Attacking && !CommittedAttack) MoveProjection();
            // One-shot placement at the final strike position chosen in CommitEchoes; velocity is
            // zeroed so flight does not carry over.
            if (MoveToFinal) { Spirit.Root.transform.position = FinalSpot; FlightVelocity = Vector3.zero; MoveToFinal = false; }
            if (CommittedAttack && SequenceTarget)
            {
                // Faces the ring's target on the horizontal plane, and keeps the previous rotation
                // when the target is almost directly above or below.
                Vector3 look = Vector3.ProjectOnPlane(SequenceTarget.GetCenterPoint() - Position, Vector3.up);
                if (look.sqrMagnitude > 0.001f) Spirit.Root.transform.rotation = Quaternion.LookRotation(look);
            }
            else FaceCamera();
            // Renews the hold request on the ring's target every 0.5 seconds while the sequence
            // runs.
            if (CommittedAttack && SequenceTarget && Time.time >= NextHold)
            {
                NextHold = Time.time + 0.5f;
                DeliriumTargetHold.Request(SequenceTarget, true);
            }
            // During retirement the spirit and the residual echoes keep animating, but every 0.22
            // seconds one ring visual is removed with smoke.
            if (Retiring)
            {
                Spirit.AdvanceAnimation(Time.deltaTime);
                ResidualBlock.Clear();
                foreach (HelPoseEcho pose in Residuals) pose.Update(ResidualBlock);
                if (Time.time < NextRetire) return;
                NextRetire = Time.time + 0.22f;
                Strike strike = null;
                // Scans orders upward and skips slots without a visual. With visuals only at
                // orders 0 and 2: the first pass removes 0; the next scans 1, finds nothing, then
                // removes 2; the third reaches order 7, and the spirit itself smokes and Return
                // ends the projection.
                while (RetireOrder < 7 && strike == null)
                {
                    int order = RetireOrder++;
                    strike = Strikes.Find(s => s.Group && s.Order == order && s.Visual != null);
                }
                if (strike != null)
                {
                    if (strike.Visual != null)
                    {
                        DeliriumWorldDirector.Smoke(strike.Visual.Position, strike.Color);
                        strike.Visual.Dispose();
                        strike.Visual = null;
                    }
                    return;
                }
                DeliriumWorldDirector.Smoke(Position, DeliriumWorldDirector.ColorAt(ColorSeed + Time.time * 0.09f));
                ClearStrikes();
                Return();
                return;
            }
            if (Stage == ProjectionStage.Flying)
            {
                // Velocity is scaled by 7 for the swim animation, so flying straight ahead at the
                // running speed of 24 gives a forward value of about 3.4.
                float forward = Vector3.Dot(FlightVelocity, Spirit.Root.transform.forward) / 7f;
                float side = Vector3.Dot(FlightVelocity, Spirit.Root.transform.right) / 7f;
                Spirit.SwimVelocity(forward, side);
            }
            Spirit.AdvanceAnimation(Time.deltaTime);
            if (Stage == ProjectionStage.Attacking && DeliriumNativeAttack.Current != null)
            {
                DeliriumNativeAttack.Update(Time.deltaTime);
                // A while loop rather than an if, so one long frame that passes several impact
                // times still fires each of them once.
                while (OwnImpactIndex < Spirit.AttackImpacts.Length &&
                    Spirit.PlaybackTime >= Spirit.AttackImpacts[OwnImpactIndex])
                {
                    OwnImpactIndex++;
                    // OwnLaunched is what lets Echo commit a ring; hits before the spirit's first
                    // impact are ignored.
                    OwnLaunched = true;
                    DeliriumNativeAttack.Hit();
                }
            }
            // While the ring plays, the spirit switches to a guard pose once its own attack clip
            // and finish time are over.
            if (CommittedAttack && !FinalStarted && !OwnGuard && Time.time >= OwnFinishTime &&
                Spirit.PlaybackTime >= Spirit.ClipLength)
            {
                DeliriumNativeAttack.Clear();
                OwnGuard = Spirit.PlayGuard(SequenceWeapon);
            }
            if (Stage == ProjectionStage.Rising && Spirit.PlaybackTime >= Spirit.ClipLength) StartFlight();
            // An uncommitted attack that produced no ring returns to flight when its clip and
            // finish time are over.
            if (Stage == ProjectionStage.Attacking && !CommittedAttack && Time.time >= OwnFinishTime && Spirit.PlaybackTime >= Spirit.ClipLength)
            {
                DeliriumNativeAttack.Clear();
                StartFlight();
            }
            // The spirit's colour cycles over time at 0.09 per second, offset by this projection's
            // random seed.
            Color color = DeliriumWorldDirector.ColorAt(ColorSeed + Time.time * 0.09f);
            SpiritBlock.SetColor("_VMHColor", color);
            foreach (Renderer renderer in Spirit.Renderers) if (renderer) renderer.SetPropertyBlock(SpiritBlock);
            // Residual captures run every 0.12 seconds round robin over the 32 echo slots. With 4
            // enabled renderers each capture fills 4 slots, so the slots hold the last 8 captures.
            if (Time.time >= NextResidual && Stage != ProjectionStage.Rising)
            {
                NextResidual = Time.time + 0.12f;
                ResidualMaterial.SetColor("_VMHColor", DeliriumWorldDirector.ColorAt(ColorSeed + ++ResidualColor * 0.19f));
                foreach (Renderer renderer in Spirit.Renderers)
                    if (renderer && renderer.enabled)
                        Residuals[ResidualSlot++ % Residuals.Count].Capture(renderer, 0.65f, ResidualMaterial, true);
            }
            ResidualBlock.Clear();
            foreach (HelPoseEcho pose in Residuals) pose.Update(ResidualBlock);
            // The ring's end goes through two passes. The first pass starts the spirit's final
            // attack. The next pass, after that attack's clip and finish time, starts retirement.
            if (Stage == ProjectionStage.Attacking && CommittedAttack &&
                Strikes.Where(s => s.Group).All(s => s.Finished) && Time.time >= OwnFinishTime &&
                Spirit.PlaybackTime >= Spirit.ClipLength)
            {
                if (!FinalStarted)
                {
                    FinalStarted = true;
                    OwnGuard = false;
                    if (SequenceWeapon != null && Spirit.PlayAttack(SequenceWeapon, SequenceAttack, true) &&
                        DeliriumNativeAttack.Start(player, Spirit, SequenceWeapon, SequenceAttack, SequenceDraw))
                    {
                        OwnImpactIndex = 0;
                        // Finish time covers the clip and every projectile burst. With impact at
                        // 0.5 s, 3 bursts 0.3 s apart and a 1.0 s clip: 0.5 + 0.6 + 0.1 = 1.2 s,
                        // which beats the clip length.
                        OwnFinishTime = Time.time + Mathf.Max(Spirit.ClipLength,
                            Spirit.ClipImpactTime + Mathf.Max(0, SequenceAttack.m_projectileBursts - 1) *
                            SequenceAttack.m_burstInterval + 0.1f);
                    }
                    else OwnFinishTime = Time.time;
                }
                else
                {
                    // After the final attack the spirit guards, and retirement begins at order 0
                    // on this very frame.
                    DeliriumNativeAttack.Clear();
                    Spirit.PlayGuard(SequenceWeapon);
                    Retiring = true;
                    RetireOrder = 0;
                    NextRetire = Time.time;
                }
            }
        }
        /// <summary>
        /// Marks every ring strike finished and delivered so none can still deal damage, puts their
        /// visuals on guard and starts retirement at once.
        /// </summary>
        private static void CancelSequenceAttacks()
        {
            DeliriumNativeAttack.Clear();
            foreach (Strike strike in Strikes)
                if (strike.Group)
                {
                    strike.Finished = true;
                    strike.Delivered = true;
                    strike.Visual?.Guard(strike.Weapon);
                }
            if (Spirit != null) Spirit.PlayGuard(SequenceWeapon);
            Retiring = true;
            RetireOrder = 0;
            NextRetire = Time.time;
        }
        /// <summary>
        /// Camera hook that rewrites the position and rotation passed by reference.
        /// </summary>
        internal static void FrameSequence(ref Vector3 pos, ref Quaternion rot, float dt)
        {
            if (!Active) return;
            if (!CommittedAttack)
            {
                // Outside a committed ring the camera keeps its normal framing, shifted by the
                // offset between the spirit and the sleeping body.
                pos += Position - Body.transform.position;
                return;
            }
            Camera cam = Camera.main;
            if (!cam) return;
            if (!Retiring)
            {
                // The camera follows the spirit during the final attack, otherwise the first
                // unfinished ring strike that has a visual. During retirement the last actor is
                // kept.
                Strike active = Strikes.Find(s => s.Group && !s.Finished && s.Visual != null);
                if (FinalStarted) CameraActor = Position;
                else if (active != null) CameraActor = active.Visual.Position;
            }
            // The first committed frame seeds every smoothed value from the live camera, and its
            // yaw from the camera's current bearing around the target, so the cut starts without a
            // snap.
            if (!SceneCameraReady)
            {
                SceneCamera = cam.transform.position; SceneRotation = cam.transform.rotation;
                SceneFocus = SceneCenter;
                Vector3 old = Vector3.ProjectOnPlane(SceneCamera - SceneCenter, Vector3.up);
                SceneYaw = Mathf.Atan2(old.x, old.z) * Mathf.Rad2Deg; SceneYawVelocity = 0f;
                SceneCameraReady = true;
            }
            Vector3 centerToActor = Vector3.ProjectOnPlane(CameraActor - SceneCenter, Vector3.up);
            if (centerToActor.sqrMagnitude > 0.01f)
            {
                // Aims 30 degrees off the actor's bearing from the centre. An actor due north of
                // the centre, with x 0 and z 1, gives 0 degrees, so the desired yaw is -30.
                float desiredYaw = Mathf.Atan2(centerToActor.x, centerToActor.z) * Mathf.Rad2Deg - 30f;
                if (dt > 0f)
                    SceneYaw = Mathf.SmoothDampAngle(SceneYaw, desiredYaw,
                        ref SceneYawVelocity, 0.45f, 110f, Mathf.Max(0f, dt));
            }
            CameraDirection = Quaternion.Euler(0f, SceneYaw, 0f) * Vector3.forward;
            // The focus point sits 22 percent of the way from the ring centre toward a point one
            // unit above the actor.
            SceneFocus = Vector3.Lerp(SceneFocus, Vector3.Lerp(SceneCenter,
                CameraActor + Vector3.up, 0.22f), 1f - Mathf.Exp(-Mathf.Max(0f, dt) * 4f));
            float distance = DeliriumRules.SequenceCameraDistance(RingRadius,
                TargetHeight, cam.fieldOfView, cam.aspect);
            // The view is raised by 0.6 units of up for each unit of horizontal direction, then
            // normalised, and placed at the distance DeliriumRules gives for the ring size, target
            // height and lens.
            Vector3 direction = (CameraDirection + Vector3.up * 0.6f).normalized;
            Vector3 target = SceneCenter + direction * distance;
            // A sphere cast against terrain, static solids and pieces pulls the camera 0.2 short
            // of any blocker, but never closer than 0.5 to the centre.
            if (Physics.SphereCast(SceneCenter, 0.30f, direction, out RaycastHit hit, distance,
                LayerMask.GetMask("terrain", "static_solid", "piece"), QueryTriggerInteraction.Ignore))
                target = SceneCenter + direction * Mathf.Max(0.5f, hit.distance - 0.2f);
            // Frame-rate independent smoothing: the blend is 1 - e^(-dt·5), about 0.08 per frame
            // at 60 fps.
            SceneCamera = Vector3.Lerp(SceneCamera, target, 1f - Mathf.Exp(-Mathf.Max(0f, dt) * 5f));
            pos = SceneCamera;
            Vector3 look = SceneFocus - pos;
            if (look.sqrMagnitude > 0.01f)
                SceneRotation = Quaternion.Slerp(SceneRotation, Quaternion.LookRotation(look, Vector3.up),
                    1f - Mathf.Exp(-Mathf.Max(0f, dt) * 6f));
            rot = SceneRotation;
        }
        /// <summary>
        /// Body and Anchor use Unity's destroyed-object check, so destroying either ends the
        /// projection as far as every caller is concerned.
        /// </summary>
        internal static bool Active => Body && Anchor && Spirit?.Root;
        /// <summary>
        /// Falls back to the local player's position, then to the origin, when no projection is
        /// running.
        /// </summary>
        internal static Vector3 Position => Active ? Spirit.Root.transform.position :
            (Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero);
        internal static bool Blocks(Character p) => Active && p == Body;
        internal static bool Enabled(Player p) => MushroomEffectManager.TryGet(p, out PlayerTranceState state) &&
            state.ActiveTrance == VikingMushrooms.Model.TranceType.Delirium;
        /// <summary>
        /// Ends the projection but leaves Used, Failed and Activation alone, so a projection
        /// cancelled mid-trance does not start again. Body is nulled first, so Active is already
        /// false during teardown. AttachStop is only called while the body is still attached to
        /// this anchor.
        /// </summary>
        internal static void Return()
        {
            DeliriumNarration.Clear(); DeliriumTargetHold.Request(SequenceTarget, false); ClearStrikes(); SceneCameraReady = CommittedAttack = OwnGuard = MoveToFinal = Retiring = false;
            DeliriumNativeAttack.Clear();
            DrawTime = 0f; DrawWeapon = VisualWeapon = null; OwnLaunched = false;
            FinalStarted = false; SequenceTarget = null; SequenceWeapon = null; SequenceAttack = null;
            Player body = Body; Body = null;
            if (body && Anchor && body.GetAttachPoint() == Anchor.transform) body.AttachStop();
            foreach (HelPoseEcho pose in Residuals) pose.Dispose();
            Residuals.Clear(); FlightVelocity = FlightInput = Vector3.zero;
            if (ResidualMaterial) UnityEngine.Object.Destroy(ResidualMaterial);
            ResidualMaterial = null; Spirit?.Dispose(); Spirit = null;
            if (SpiritMaterial) UnityEngine.Object.Destroy(SpiritMaterial); SpiritMaterial = null;
            if (Anchor) UnityEngine.Object.Destroy(Anchor); Anchor = null;
        }
        /// <summary>
        /// Full reset for a new or ended trance: the projection ends and the once-per-trance flags
        /// are cleared.
        /// </summary>
        internal static void Clear()
        {
            Return();
            DeliriumBodyScope.Clear();
            ClearStrikes(); Used = Failed = false; Activation = -1; NextEcho = 0f;
        }
        /// <summary>
        /// Restores the body after an error and sets Failed and Used, so Tick does nothing more
        /// until a trance with a different StartedAt begins.
        /// </summary>
        internal static void Fail(Exception ex)
        {
            Return();
            DeliriumBodyScope.Clear();
            ClearStrikes(); Used = Failed = true;
            Plugin.Log.LogWarning("Delirio restored after error: " + ex.Message);
        }
        internal static void Tick(Player player, PlayerTranceState s)
        {
            // Any other trance or none wipes all state on every call.
            if (s.ActiveTrance != VikingMushrooms.Model.TranceType.Delirium) { Clear(); return; }
            try
            {
                // A changed StartedAt means a new trance, so the state from the old one is cleared
                // first.
                if (Activation != s.StartedAt) { Clear(); Activation = s.StartedAt; }
                if (Failed) return;
                if (CommittedAttack && !Retiring && (!SequenceTarget || SequenceTarget.IsDead()))
                    CancelSequenceAttacks();
                // Walks backwards so RemoveAt does not shift entries still to be visited.
                for (int i = Strikes.Count - 1; i >= 0; i--)
                {
                    Strike strike = Strikes[i];
                    if (strike.Finished) { strike.Visual?.TickGuard(); continue; }
                    if (Time.time < strike.At) continue;
                    // A strike is valid only while its target lives and is still an enemy of the
                    // player. Invalid strikes still animate but deal no damage.
                    bool valid = strike.Target && !strike.Target.IsDead() && BaseAI.IsEnemy(player, strike.Target);
                    // Echo strikes that became invalid before showing anything are dropped
                    // silently; ring strikes are always kept for the chain and the retirement
                    // pass.
                    if (!valid && !strike.Group && strike.Visual == null) { Strikes.RemoveAt(i); continue; }
                    if (strike.Visual == null)
                    {
                        strike.Visual = DeliriumAttackVisual.Create(player, strike.Weapon, strike.Attack,
                            strike.Position, strike.Color, strike.Projectile, strike.Speed, strike.Group);
                        if (strike.Visual != null)
                        {
                            strike.Visual.HoldAfterAttack = strike.Group;
                            strike.Visual.SetAim(strike.TargetPoint);
                        }
                    }
                    strike.Visual?.Tick(strike.Target);
                    // Damage is applied when the visual reports its hit moment, or at once if no
                    // visual could be created.
                    if (!strike.Delivered && (strike.Visual == null || strike.Visual.HitReady))
                    {
                        strike.Delivered = true;
                        if (valid)
                        {
                            strike.Hit.m_point = strike.Target.GetCenterPoint();
                            strike.Hit.m_dir = (strike.Hit.m_point - strike.Position).normalized;
                            DeliriumEchoPresentation.Weapon(strike.Hit.m_point,
                                new[] { strike.Weapon.m_shared.m_hitEffect, strike.Attack.m_hitEffect });
                            // The try/finally clears Delivering even if Damage throws, so a failed
                            // hit cannot block Echo for good.
                            Delivering = true;
                            try { strike.Target.Damage(strike.Hit); } finally { Delivering = false; }
                        }
                    }
                    // A strike with no visual finishes on the same tick it delivers.
                    if (strike.Visual == null || strike.Visual.Done)
                    {
                        strike.Finished = true;
                        if (strike.Group)
                        {
                            strike.Visual?.Guard(strike.Weapon);
                            // A finished ring strike hands off to the next Order 0.18 seconds
                            // later. The last one finds no successor, and UpdateProjection notices
                            // that all ring strikes are finished.
                            Strike next = Strikes.Find(d => d.Group && d.Order == strike.Order + 1);
                            if (next != null) next.At = Time.time + 0.18f;
                        }
                        else { strike.Visual?.Dispose(); Strikes.RemoveAt(i); }
                    }
                }
                // Fraction of the trance elapsed. A trance from 0 to 1000 seconds gives 0.925 at
                // 925 seconds. A zero-length trance counts as over.
                double total = s.EndsAt - s.StartedAt;
                float elapsed = total > 0 ? (float)((Time.time - s.StartedAt) / total) : 1f;
                // Teleports, cutscenes, death or anything that detaches the body from the anchor
                // end the projection, and Used keeps it from starting again.
                if (Active &&
                    (player.IsTeleporting() || player.InCutscene() || player.IsDead() ||
                     player.GetAttachPoint() != Anchor.transform))
                {
                    Return();
                    Used = true;
                }
                // Near the end of the trance a projection that is not attacking is ended, and the
                // Puke status effect is added if ObjectDB has one.
                if (Active && Stage != ProjectionStage.Attacking && elapsed >= DeliriumRules.AscensionDeadline)
                {
                    Return();
                    StatusEffect puke = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect("Puke".GetStableHashCode()) : null;
                    if (puke is SE_Puke) player.GetSEMan().AddStatusEffect(puke, true);
                    else Plugin.Log.LogWarning("Delirio: vanilla Puke unavailable; projection returned safely.");
                }
                // Starts the projection once per trance after 900 seconds, only before the 0.925
                // cutoff and only while the player is free.
                if (!Used && Time.time - s.StartedAt >= DeliriumRules.AscensionSeconds && elapsed < DeliriumRules.AscensionDeadline &&
                    !player.IsAttached() && !player.InAttack() && !player.InDodge() && !player.IsTeleporting() && !player.InCutscene())
                {
                    Used = true; Begin(player);
                }
                if (Active)
                {
                    // Hotbar keys 1 to 8 and their Alt bindings are read here, and only while
                    // weapons may be changed and no inventory, chat or menu has focus.
                    if (CanEquip && !InventoryGui.IsVisible() && !Chat.instance.HasFocus() && !Menu.IsVisible())
                        for (int slot = 1; slot <= 8; slot++)
                            if (ZInput.GetButtonDown("Hotbar" + slot) ||
                                ZInput.GetButtonDown("Hotbar" + slot + "Alt"))
                                player.UseHotbarItem(slot);
                    // The weapon check runs before the projection update, so a rebuilt spirit is
                    // animated the same frame.
                    RefreshWeapon(player);
                    UpdateProjection(player);
                }
            }
            catch (Exception ex) { Fail(ex); }
        }
        /// <summary>
        /// Starts a projection at once for testing, skipping the 900 second wait, provided Delirium
        /// is active and the player is free.
        /// </summary>
        internal static void TestAscension()
        {
            Player player = Player.m_localPlayer;
            if (!player || !Enabled(player))
            {
                if (player)
                    player.Message(MessageHud.MessageType.Center, "Necesitas Delirio activo para probar la ascensión.");
                return;
            }
            if (player.IsDead() || player.IsAttached() ||
                player.InAttack() || player.InDodge() || player.IsTeleporting() || player.InCutscene()) return;
            // Adopting the current trance's StartedAt keeps the next Tick from treating this as a
            // new trance and clearing it.
            Return(); Activation = MushroomEffectManager.State.StartedAt;
            Failed = false; Used = true; Begin(player);
        }
        /// <summary>
        /// A missing material leaves nothing set up, so Active stays false. A spirit without
        /// renderers is torn down again through Return.
        /// </summary>
        private static void Begin(Player player)
        {
            SpiritMaterial = DeliriumWorldDirector.Material(DeliriumWorldDirector.ColorAt(UnityEngine.Random.value), 2, false);
            if (!SpiritMaterial) return;
            Spirit = HelNativeVisual.Create(player.GetVisual(), null, null, SpiritMaterial,
                _ => new Material(SpiritMaterial));
            if (Spirit == null || Spirit.Renderers.Count == 0) { Return(); return; }
            Spirit.Root.transform.SetPositionAndRotation(player.transform.position, player.transform.rotation);
            Anchor = new GameObject("VM.Delirio.PhysicalAnchor");
            Anchor.transform.SetPositionAndRotation(player.transform.position, player.transform.rotation);
            Body = player; Stage = ProjectionStage.FallingAsleep; StageTime = Time.time;
            FlightVelocity = FlightInput = Vector3.zero; CommittedAttack = false; OwnLaunched = false;
            VisualWeapon = player.GetCurrentWeapon(); ColorSeed = UnityEngine.Random.value;
            // The spirit stays hidden through falling asleep and is shown when the Rising stage
            // begins.
            Spirit.Root.SetActive(false);
            ResidualSlot = 0; NextResidual = 0; ResidualColor = 0;
            ResidualMaterial = new Material(SpiritMaterial);
            // A fixed pool of 32 residual echoes sharing one material, which UpdateProjection
            // reuses round robin.
            for (int i = 0; i < 32; i++) Residuals.Add(new HelPoseEcho(null, ResidualMaterial));
            // Zeroes the body's controls and attaches it to the anchor with the bed pose. Tick
            // treats any later change of attach point as an interruption.
            player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            player.AttachStart(Anchor.transform, null, false, false, false, "attach_bed", Vector3.zero, null);
            DeliriumNarration.Show();
        }
        /// <summary>
        /// Turns the spirit to the camera's forward direction; it does nothing before flight or
        /// while a ring is committed.
        /// </summary>
        internal static void FaceCamera()
        {
            if (!Active || CommittedAttack || !Camera.main || Stage == ProjectionStage.FallingAsleep ||
                Stage == ProjectionStage.Rising) return;
            Spirit.Root.transform.rotation = Quaternion.LookRotation(Camera.main.transform.forward, Vector3.up);
        }
        /// <summary>
        /// Stores movement input for MoveProjection and handles attacks. Only the projected body's
        /// input is taken, and only flying accepts new attacks.
        /// </summary>
        internal static void Controls(Player player, Vector3 move, bool attack, bool secondary, bool run)
        {
            if (!Blocks(player) || !Camera.main) return;
            FlightInput = Vector3.ClampMagnitude(move, 1f); FlightRun = run; InputAt = Time.time;
            if (Stage != ProjectionStage.Flying) return;
            ItemDrop.ItemData w = player.GetCurrentWeapon();
            if (w == null) return;
            // Bow weapons charge while the primary attack is held and fire on release. A secondary
            // press falls through to the immediate path.
            if (w.m_shared.m_attack.m_bowDraw && !secondary)
            {
                if (attack)
                {
                    if (!ReferenceEquals(DrawWeapon, w)) { DrawTime = 0; DrawWeapon = w; }
                    // StartDraw is called only on the first step of a draw; if it refuses, nothing
                    // accumulates.
                    if (DrawTime == 0 && !w.m_shared.m_attack.StartDraw(player, w)) return;
                    // Stamina drain is halved once fully drawn and scaled by the equipment
                    // modifier. A base drain of 10 with a +0.2 modifier costs 12 per second while
                    // charging and 6 per second once full.
                    float drain = w.GetDrawStaminaDrain() *
                        (DrawFraction(player, w) >= 1 ? 0.5f : 1);
                    drain *= 1 + player.GetEquipmentAttackStaminaModifier();
                    player.GetSEMan().ModifyAttackStaminaUsage(drain, ref drain);
                    float eitrDrain = w.GetDrawEitrDrain();
                    // Running out of stamina or eitr cancels the draw and returns the spirit to
                    // the swim pose.
                    if (drain > 0 && !player.HaveStamina(drain * Time.fixedDeltaTime) ||
                        eitrDrain > 0 && !player.HaveEitr(eitrDrain * Time.fixedDeltaTime))
                    { DrawTime = 0; DrawWeapon = null; StartFlight(); return; }
                    DrawTime += Time.fixedDeltaTime;
                    player.UseStamina(drain * Time.fixedDeltaTime);
                    player.UseEitr(eitrDrain * Time.fixedDeltaTime);
                    Spirit.BowAim(w.m_shared.m_attack.m_drawAnimationState, DrawFraction(player, w));
                    return;
                }
                // Releasing after any draw time fires with the charge reached, and the draw state
                // is reset first.
                if (DrawTime > 0)
                {
                    float charge = DrawFraction(player, w); DrawTime = 0; DrawWeapon = null;
                    Attack(player, Camera.main.transform, false, charge);
                    return;
                }
            }
            else if (attack || secondary) { DrawTime = 0; DrawWeapon = null; Attack(player, Camera.main.transform, secondary, 0f); }
        }
        /// <summary>
        /// Flies the spirit relative to the camera at 14 units per second, or 24 when running. It
        /// stays on a leash around the anchor and stops at terrain.
        /// </summary>
        private static void MoveProjection()
        {
            if (!Camera.main) return;
            Transform view = Camera.main.transform;
            // Input older than 0.2 seconds counts as released, so the spirit slows down if
            // Controls stops being called.
            Vector3 input = Time.time - InputAt < 0.2f ? FlightInput : Vector3.zero;
            Vector3 desired = Vector3.ClampMagnitude(view.forward * input.z + view.right * input.x, 1f) *
                (FlightRun ? 24f : 14f);
            float dt = Time.deltaTime;
            FlightVelocity = Vector3.Lerp(FlightVelocity, desired,
                DeliriumRules.FlightBlend(dt, desired.sqrMagnitude > 0.001f));
            // Snaps tiny leftover velocity to zero once input is released.
            if (desired.sqrMagnitude == 0 && FlightVelocity.sqrMagnitude < 0.0001f)
                FlightVelocity = Vector3.zero;
            Vector3 from = Spirit.Root.transform.position;
            Vector3 to = from + FlightVelocity * dt;
            // The next position is clamped to within 64 units of the anchor.
            to = Anchor.transform.position + Vector3.ClampMagnitude(to - Anchor.transform.position, 64f);
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            // A capsule cast covers the body height against terrain only. The spirit stops 0.03
            // short of the hit and, when moving into the surface, keeps only the sliding part of
            // its velocity.
            if (distance > 0f && Physics.CapsuleCast(from + Vector3.up * 0.35f, from + Vector3.up * 1.45f,
                0.3f, delta / distance, out RaycastHit hit, distance + 0.03f,
                LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore))
            {
                to = from + (delta / distance) * Mathf.Max(0f, hit.distance - 0.03f);
                if (Vector3.Dot(FlightVelocity, hit.normal) < 0f)
                    FlightVelocity = Vector3.ProjectOnPlane(FlightVelocity, hit.normal);
            }
            Spirit.Root.transform.position = to;
            Vector3 home = to - Anchor.transform.position;
            // At the leash limit, velocity pointing further outward is flattened onto the sphere,
            // so the spirit slides along the leash instead of pushing into it.
            if (home.sqrMagnitude >= 4094.7202f && Vector3.Dot(FlightVelocity, home) > 0f)
                FlightVelocity = Vector3.ProjectOnPlane(FlightVelocity, home.normalized);
        }
        /// <summary>
        /// Starts a solo attack from flight. Any failure to play the animation or start the native
        /// attack sends the spirit straight back to flight.
        /// </summary>
        private static void Attack(Player player, Transform view, bool secondary, float draw)
        {
            ItemDrop.ItemData w = player.GetCurrentWeapon(); if (w == null) return;
            Attack attack = secondary ? w.m_shared.m_secondaryAttack : w.m_shared.m_attack;
            if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation)) return;
            if (!Spirit.PlayAttack(w, attack, true)) { StartFlight(); return; }
            Stage = ProjectionStage.Attacking;
            CommittedAttack = false;
            FaceCamera();
            if (!DeliriumNativeAttack.Start(player, Spirit, w, attack, draw)) { StartFlight(); return; }
            // These values are kept for the guard pose and for the final attack after a ring is
            // committed.
            SequenceWeapon = w; SequenceAttack = attack; SequenceDraw = draw; OwnImpactIndex = 0;
            OwnFinishTime = Time.time + Mathf.Max(Spirit.ClipLength, Spirit.ClipImpactTime +
                Mathf.Max(0, attack.m_projectileBursts - 1) * attack.m_burstInterval + 0.1f);
        }
        /// <summary>
        /// Builds the ring once per sequence: seven strikes spaced 45 degrees apart, with the
        /// eighth position, at 315 degrees, reserved for the spirit's final attack.
        /// </summary>
        private static void CommitEchoes(Player player, Character target, HitData originalHit)
        {
            if (CommittedAttack) return;
            Inventory inventory = player.GetInventory();
            GameObject source = DeliriumNativeAttack.SourceVisual
                ? DeliriumNativeAttack.SourceVisual : player.GetVisual();
            // Inventory weapons with a drop prefab, a primary attack and animation support,
            // shuffled into random order.
            ItemDrop.ItemData[] leased = inventory.GetAllItems()
                .Where(w => w != null && w.m_dropPrefab && w.HavePrimaryAttack() &&
                    HelNativeVisual.SupportsAttack(source, w))
                .OrderBy(_ => UnityEngine.Random.value).ToArray();
            List<ItemDrop.ItemData> trainingWeapons = new List<ItemDrop.ItemData>();
            // Cloned training weapons from ObjectDB fill any ring slots beyond the number of
            // inventory weapons; without any, the sequence or current weapon is reused.
            if (ObjectDB.instance)
                foreach (GameObject prefab in ObjectDB.instance.m_items)
                    if (prefab && DeliriumRules.IsTrainingWeapon(prefab.name))
                    {
                        ItemDrop drop = prefab.GetComponent<ItemDrop>();
                        if (drop && drop.m_itemData.HavePrimaryAttack())
                        {
                            ItemDrop.ItemData item = drop.m_itemData.Clone();
                            item.m_dropPrefab = prefab;
                            if (HelNativeVisual.SupportsAttack(source, item)) trainingWeapons.Add(item);
                        }
                    }
            // Committing switches the camera, the target hold and the stage over to the sequence;
            // SceneCameraReady false makes FrameSequence reseed from the live camera.
            CommittedAttack = true; FinalStarted = Retiring = false; SequenceTarget = target;
            NextHold = Time.time + 0.5f;
            DeliriumTargetHold.Request(target, true);
            Stage = ProjectionStage.Attacking; OwnGuard = false; SceneCameraReady = false;
            Collider targetCollider = target.GetCollider();
            Bounds targetBounds = targetCollider ? targetCollider.bounds :
                new Bounds(target.GetCenterPoint(), Vector3.one * 2f);
            // The ring radius comes from the target's horizontal bounds, or from a 2-unit box
            // around its centre when it has no collider.
            RingRadius = DeliriumRules.EchoRadius(targetBounds.extents.x, targetBounds.extents.z);
            TargetHeight = Mathf.Max(2f, targetBounds.size.y);
            SceneCenter = targetBounds.center;
            CameraActor = Position;
            CameraDirection = Camera.main ? Vector3.ProjectOnPlane(Camera.main.transform.position -
                SceneCenter, Vector3.up).normalized : Vector3.back;
            if (CameraDirection.sqrMagnitude < 0.1f) CameraDirection = Vector3.back;
            // The final spot is cast down from 12 units above onto terrain or static ground; if
            // nothing is hit within 30 units, the flat ring point is used.
            Vector3 finalOffset = Quaternion.Euler(0f, 315f, 0f) * Vector3.forward * RingRadius;
            Vector3 finalSpot = target.transform.position + finalOffset;
            if (Physics.Raycast(finalSpot + Vector3.up * 12f, Vector3.down, out RaycastHit finalHit, 30f,
                LayerMask.GetMask("terrain", "static_solid"), QueryTriggerInteraction.Ignore))
                finalSpot = finalHit.point + Vector3.up * 0.05f;
            FinalSpot = finalSpot; MoveToFinal = true;
            float palette = UnityEngine.Random.value;
            for (int index = 0; index < 7; index++)
            {
                // Slots past the number of usable inventory weapons become closing duplicates.
                bool closingDuplicate = index >= leased.Length;
                ItemDrop.ItemData snapshot = closingDuplicate
                    ? (trainingWeapons.Count > 0 ? trainingWeapons[UnityEngine.Random.Range(0, trainingWeapons.Count)]
                        : SequenceWeapon ?? player.GetCurrentWeapon())
                    : leased[index];
                if (snapshot == null) continue;
                Attack attack = snapshot.m_shared.m_attack;
                // index × 45 degrees, so indices 0 to 6 fill 0 to 270 degrees and leave 315 for
                // FinalSpot.
                Vector3 offset = Quaternion.Euler(0, index * 360f / 8f, 0) * Vector3.forward * RingRadius;
                Vector3 at = target.transform.position + offset;
                var hit = new HitData{
                    m_damage = snapshot.GetDamage(),
                    m_skill = snapshot.m_shared.m_skillType,
                    m_point = target.GetCenterPoint(), m_dir = -offset.normalized,
                    m_blockable = true, m_dodgeable = true,
                    m_pushForce = snapshot.m_shared.m_attackForce * 0.2f,
                    m_toolTier = (short)snapshot.m_shared.m_toolTier
                };
                hit.m_backstabBonus = snapshot.m_shared.m_backstabBonus;
                hit.m_staggerMultiplier = attack.m_staggerMultiplier;
                hit.m_itemLevel = (short)snapshot.m_quality;
                hit.m_itemWorldLevel = (byte)snapshot.m_worldLevel;
                hit.m_skillLevel = player.GetSkillLevel(snapshot.m_shared.m_skillType);
                hit.m_skillRaiseAmount = 0f;
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.m_blockable = snapshot.m_shared.m_blockable;
                hit.m_dodgeable = snapshot.m_shared.m_dodgeable;
                ItemDrop.ItemData phantomAmmo = string.IsNullOrEmpty(snapshot.m_shared.m_ammoType)
                    ? null : inventory.GetAmmoItem(snapshot.m_shared.m_ammoType, null);
                if (phantomAmmo != null)
                {
                    hit.m_damage.Add(phantomAmmo.GetDamage());
                    hit.m_dodgeable &= phantomAmmo.m_shared.m_dodgeable;
                    hit.m_blockable &= phantomAmmo.m_shared.m_blockable;
                }
                hit.SetAttacker(player);
                // Damage is built in the same steps as a normal attack. The level term is 1 + 0.5
                // per level above 1, so level 3 gives 2.0 before the attack multiplier and skill
                // roll.
                hit.m_damage.Modify(attack.m_damageMultiplier * player.GetRandomSkillFactor(hit.m_skill) *
                    (1f + Mathf.Max(0, player.GetLevel() - 1) * 0.5f));
                hit.m_damage.Modify(1f + (player.GetMaxHealth() - player.GetHealth()) *
                    attack.m_damageMultiplierPerMissingHP);
                hit.m_damage.Modify(1f + (1f - player.GetHealthPercentage()) *
                    attack.m_damageMultiplierByTotalHealthMissing);
                player.GetSEMan().ModifyAttack(hit.m_skill, ref hit);
                // Every ring strike deals a quarter of the damage computed above.
                hit.m_damage.Modify(0.25f);
                // Closing duplicates replace that hit with a copy of the triggering hit at a
                // quarter of its damage and push, with no status effect, eitr, health return or
                // skill gain.
                if (closingDuplicate)
                {
                    hit = originalHit.Clone();
                    hit.m_damage.Modify(0.25f);
                    hit.m_pushForce *= 0.25f;
                    hit.m_statusEffectHash = 0;
                    hit.m_eitrAdd = hit.m_healthReturn = hit.m_skillRaiseAmount = 0f;
                }
                ItemDrop.ItemData ammo = string.IsNullOrEmpty(snapshot.m_shared.m_ammoType)
                    ? null : inventory.GetAmmoItem(snapshot.m_shared.m_ammoType, null);
                // Only order 0 fires now; the rest wait at infinity for the chain.
                Strikes.Add(new Strike { Target = target, Hit = hit, At = index == 0 ? Time.time : float.PositiveInfinity,
                    Group = true, Order = index, TargetPoint = target.GetCenterPoint(), Weapon = snapshot,
                    Attack = attack, Projectile = ProjectileFor(attack, ammo),
                    Speed = ProjectileSpeed(attack, ammo), Position = at,
                    Color = DeliriumWorldDirector.ColorAt(palette + index / 7f) });
            }
        }
        /// <summary>
        /// During projection a qualifying hit commits a ring. Otherwise it may queue one or two
        /// phantom echoes of the hit.
        /// </summary>
        internal static void Echo(Character target, HitData hit)
        {
            Player player = Player.m_localPlayer;
            if (Active)
            {
                // Hits count only after the spirit's own attack has launched, and only if they
                // come from the player, hurt an enemy and are not caused by a strike's own damage.
                if (Failed || Delivering || !OwnLaunched || hit == null || hit.GetAttacker() != player ||
                    !BaseAI.IsEnemy(player, target) || hit.GetTotalDamage() <= 0f) return;
                CommitEchoes(player, target, hit);
                return;
            }
            if (Failed || Delivering || !player || !Enabled(player) || Time.time < NextEcho || hit == null ||
                hit.GetAttacker() != player || !BaseAI.IsEnemy(player, target) || hit.GetTotalDamage() <= 0f) return;
            // Echoes have a 6.3 second cooldown after each accepted hit.
            NextEcho = Time.time + DeliriumRules.EchoCooldown;
            // The integer Random.Range excludes its upper bound, so count is 1 or 2.
            int count = UnityEngine.Random.Range(1, 3);
            float palette = UnityEngine.Random.value;
            int side = UnityEngine.Random.value < 0.5f ? -1 : 1;
            for (int i = 0; i < count; i++)
            {
                HitData echo = hit.Clone();
                echo.m_damage.Modify(DeliriumRules.EchoFraction(count));
                echo.m_pushForce *= DeliriumRules.EchoFraction(count); echo.m_statusEffectHash = 0;
                echo.m_eitrAdd = echo.m_healthReturn = echo.m_skillRaiseAmount = 0f;
                float delay = UnityEngine.Random.Range(0.15f, 0.25f);
                // A projectile launch context supplies the weapon, ammo, prefab and speed; melee
                // hits fall back to the attack in progress and the current weapon.
                DeliriumProjectileContext.Context launch = DeliriumProjectileContext.Current;
                ItemDrop.ItemData weapon = launch?.Weapon ?? player.GetCurrentWeapon();
                if (weapon == null) continue;
                Attack attack = launch == null ? CurrentAttack(player) ?? weapon.m_shared.m_attack
                    : weapon.m_shared.m_attack;
                ItemDrop.ItemData ammo = launch?.Ammo;
                GameObject projectile = launch?.Prefab ?? ProjectileFor(attack, ammo);
                Vector3 toTarget = Vector3.ProjectOnPlane(target.transform.position -
                    player.transform.position, Vector3.up).normalized;
                // Echoes stand 1.2 units to the side of the player across the line to the target:
                // one on each side for two echoes, a random side for one.
                Vector3 at = player.transform.position + Vector3.Cross(Vector3.up, toTarget) *
                    (count == 2 ? (i == 0 ? -1 : 1) : side) * 1.2f;
                Strikes.Add(new Strike { Target = target, Hit = echo, At = Time.time + delay,
                    TargetPoint = target.GetCenterPoint(), Weapon = weapon, Attack = attack,
                    Projectile = projectile, Speed = launch != null ? launch.Speed : ProjectileSpeed(attack, ammo),
                    Position = at, Color = DeliriumWorldDirector.ColorAt(palette + i * 0.5f) });
            }
        }
        /// <summary>
        /// Reads the attack in progress through the reflected field; the result is null if the
        /// value is not an Attack.
        /// </summary>
        private static Attack CurrentAttack(Player player) =>
            CurrentAttackField.GetValue(player) as Attack;
        /// <summary>
        /// Uses the ammo's projectile when it has one, otherwise the attack's. With no ammo, or
        /// ammo without a projectile, a non-null attack supplies it; both null gives null.
        /// </summary>
        internal static GameObject ProjectileFor(Attack attack, ItemDrop.ItemData ammo) =>
            !ammo?.m_shared.m_attack.m_attackProjectile && attack != null ? attack.m_attackProjectile :
                ammo?.m_shared.m_attack.m_attackProjectile ?? attack?.m_attackProjectile;
        /// <summary>
        /// Speed is the attack's velocity, or 10 without an attack, plus the ammo's, with a floor
        /// of 2. An attack at 50 with ammo at 10 gives 60; an attack at 0 without ammo gives 2.
        /// </summary>
        private static float ProjectileSpeed(Attack attack, ItemDrop.ItemData ammo) =>
            Mathf.Max(2f, (attack != null ? attack.m_projectileVel : 10f) +
                (ammo?.m_shared.m_attack.m_projectileVel ?? 0f));
    }
}

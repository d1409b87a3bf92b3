/*
 * Raises the camera during the giant-strength trance and sways it sideways, without pushing it
 * into terrain or built pieces. Apply eases an offset toward its target and records the camera
 * position before and after its move. Restore puts the camera back only if it still sits where
 * Apply left it.
 */
using UnityEngine;
namespace VikingMushrooms.Systems;
internal static class JotunnCamera
{
    static Camera Camera; static Vector3 Before,After; static float Offset;
    internal static void Restore(){if(Camera&&(Camera.transform.position-After).sqrMagnitude<1e-6f)Camera.transform.position=Before;Camera=null;}
    internal static void Clear(){Restore();Offset=0;}
    internal static void Apply(Camera camera)
    {
        var player=Player.m_localPlayer;
        if(!camera||!player||player.IsDead()||GameCamera.InFreeFly()){Clear();return;}
        var active=TranceScreenProfile.Current==Model.TranceType.JotunnBlood&&VisualFxLab.Intensity>0f&&ModConfig.B("General.Enabled");
        var target=active?ModConfig.F("Jotunn.CameraHeightOffset")*VisualFxLab.Saturated(VisualFxLab.Intensity*4f):0f;
        // The offset moves at .45 units per second, so reaching an offset of .9 takes two seconds,
        // and easing back down works the same way.
        Offset=Mathf.MoveTowards(Offset,target,Time.deltaTime*.45f);
        if(Offset<=0)return;
        var origin=camera.transform.position; var allowed=Offset;
        var solid=LayerMask.GetMask("terrain","static_solid","piece");
        // A solid above the camera shortens the raise to leave a .1 gap below the hit.
        if(Physics.SphereCast(origin,.15f,Vector3.up,out var hit,allowed+.1f,solid,QueryTriggerInteraction.Ignore))allowed=Mathf.Max(0f,hit.distance-.1f);
        // If the raised position would overlap solids, the raise is cancelled entirely.
        if(Physics.CheckSphere(origin+Vector3.up*allowed,.15f,solid,QueryTriggerInteraction.Ignore))allowed=0;
        Camera=camera;Before=origin;
        // The sideways sway oscillates at 27 radians per second, with an amplitude of Pressure
        // times .035 while active.
        After=origin+Vector3.up*allowed+camera.transform.right*(Mathf.Sin(Time.time*27f)*(active?JotunnPresentation.Pressure*.035f:0f));
        camera.transform.position=After;
    }
}

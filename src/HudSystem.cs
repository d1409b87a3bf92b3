/*
 * Draws the trance screen overlays for the local player, and offers rectangle helpers that tint
 * the built-in white texture and then restore the previous GUI color.
 */
using UnityEngine;
using VikingMushrooms.Model;
namespace VikingMushrooms.Systems;

internal static class HudSystem
{
    internal static void Fill(Rect r, Color color)
    {
        var old = GUI.color; GUI.color = color; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = old;
    }

    internal static void Outline(Rect r, Color c)
    {
        Fill(new Rect(r.x,r.y,r.width,2),c); Fill(new Rect(r.x,r.yMax-2,r.width,2),c);
        Fill(new Rect(r.x,r.y,2,r.height),c); Fill(new Rect(r.xMax-2,r.y,2,r.height),c);
    }

    internal static void Draw()
    {
        // Only repaint events draw, so layout and input passes do no work, and nothing is drawn
        // while the local player has no trance state.
        if(Event.current.type!=EventType.Repaint || !MushroomEffectManager.TryGet(Player.m_localPlayer,out var s)) return;
        HallucinationSystem.Draw(s); HelVisionSystem.Draw();
    }
}

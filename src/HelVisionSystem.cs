/*
 * Keeps old entry points alive. Clear forwards to HelPresentation, and Tick and Draw deliberately
 * do nothing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using VikingMushrooms.Model;
namespace VikingMushrooms.Systems
{
    // Compatibility shim. Presentation lives in HelPresentation.
    internal static class HelVisionSystem
    { internal static void Clear() => HelPresentation.Clear(); internal static void Tick(Player player, PlayerTranceState state) {}
        internal static void Draw() {} }
}

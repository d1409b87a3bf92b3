/*
 * Finds and caches the game's own wall-of-fire prefab that the Vision of Hel ground fire clones:
 * first among the network scene's prefabs, then among the loaded assets, as the other native
 * sources are found. Clear forgets it, so the next Get looks again.
 */
using System.Linq;
using UnityEngine;

namespace VikingMushrooms.Systems
{
    internal static class HelFireSource
    {
        private const string Name = "Fader_WallOfFire_AOE";
        private static GameObject Cached;

        /// <summary>
        /// Null while the game has no such prefab; every call then looks again.
        /// </summary>
        internal static GameObject Get()
        {
            if (Cached) return Cached;
            Cached = ZNetScene.instance ? ZNetScene.instance.GetPrefab(Name) : null;
            if (!Cached) Cached = Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => !g.scene.IsValid() && g.name == Name);
            return Cached;
        }

        internal static void Clear() => Cached = null;
    }
}

/*
 * A per-cast record of player, attack, weapon and gate, linked to an earlier context through
 * Previous.
 */
using HarmonyLib;
using UnityEngine;

namespace VikingMushrooms.Systems
{
    internal sealed class CastContext { internal Player Player; internal Attack Attack; internal ItemDrop.ItemData Weapon; internal EitrCastGate Gate; internal CastContext Previous; }
}

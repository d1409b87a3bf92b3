/*
 * Holds the shipped weapon effect catalogue, decoded from an embedded JSON resource, and only ever
 * hands out copies of it. Fresh gives a whole copy, and Merge overlays local profiles onto such a
 * copy by weapon and effect. CreateProfile and CreatePart try an exact catalogue match first, then
 * BowHuntsman Berserk data for bows, then a blank entry. IsApproved compares a SHA-256 digest of
 * given bytes with a fixed hex string.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace VikingMushrooms.Systems
{
    // Shipped defaults, kept apart from the persisted data.
    internal static class WeaponFxDefaults
    {
        /// <summary>
        /// New Berserk profiles start at SpiralWidth, and new Remolino parts of Berserk profiles at
        /// SpiralOpacity.
        /// </summary>
        internal const float SpiralWidth = 2.016602f;
        internal const float SpiralOpacity = 0.33235633f;
        internal const string ApprovedHash = "72ee89902cc6ad91292a9d1774398c300cf4db99b173bda98ce35fb6bc111647";

        static WeaponFxFile Defaults;
        // The embedded catalogue is decoded once on first use; every caller
        // still receives its own deep copy.
        static WeaponFxFile Catalog => Defaults ??= LoadEmbedded();
        static WeaponFxFile LoadEmbedded()
        {
            var assembly = typeof(WeaponFxDefaults).Assembly;
            // A missing resource throws from the first Catalog access.
            using var stream = assembly.GetManifestResourceStream(
                "VikingMushrooms.WeaponDefaults.json"
            ) ?? throw new InvalidDataException(
                "Embedded weapon defaults missing"
            );
            using var reader = new StreamReader(stream);
            return WeaponFxCodec.Decode(reader.ReadToEnd());
        }
        // Deep-copied so callers own the result.
        internal static WeaponFxFile Fresh()
            => WeaponFxCodec.Decode(WeaponFxCodec.Encode(Catalog));

        /// <summary>
        /// The digest is formatted as lowercase hex without dashes, the same form as ApprovedHash.
        /// </summary>
        internal static bool IsApproved(byte[] bytes)
        {
            using var sha = SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(bytes))
                .Replace("-", "").ToLowerInvariant() == ApprovedHash;
        }
        /// <summary>
        /// Changes and returns defaults itself: each local profile replaces the entry with the same
        /// weapon and effect or is appended, and later local duplicates win.
        /// </summary>
        internal static WeaponFxFile Merge(
            WeaponFxFile defaults, WeaponFxFile local
        )
        {
            foreach (var profile in local.profiles)
            {
                int existing = defaults.profiles.FindIndex(
                    x => x.weapon == profile.weapon && x.effect == profile.effect
                );
                if (existing >= 0)
                {
                    defaults.profiles[existing] = profile;
                }
                else
                {
                    defaults.profiles.Add(profile);
                }
            }
            return defaults;
        }

        // Per-weapon defaults. Bows without their own profile start from the
        // BowHuntsman Berserk profile, without its parts.
        internal static WeaponFxProfile CreateProfile(
            string weapon, string effect, bool bow
        )
        {
            // An exact catalogue match is returned as a copy.
            var exact = Catalog.profiles.Find(
                x => x.weapon == weapon && x.effect == effect
            );
            if (exact is not null)
            {
                return Copy(exact);
            }
            if (bow && effect == nameof(WeaponFxEffect.Berserk))
            {
                var profile = Copy(Catalog.profiles.Find(
                    x => x.weapon == "BowHuntsman"
                        && x.effect == effect
                ));
                profile.weapon = weapon;
                profile.parts.Clear();
                return profile;
            }
            return new WeaponFxProfile
            {
                weapon = weapon,
                effect = effect,
                width = effect == nameof(WeaponFxEffect.Berserk)
                    ? SpiralWidth
                    : 1f
            };
        }
        internal static WeaponFxPart CreatePart(
            WeaponFxProfile p, string id, bool bow
        )
        {
            var exact = Catalog.profiles.Find(
                x => x.weapon == p.weapon && x.effect == p.effect
            )?.parts.Find(x => x.id == id);
            if (exact is not null)
            {
                // a detached copy, so edits never reach the catalog
                return WeaponFxCodec.ClonePart(exact);
            }
            WeaponFxPart part = null;
            if (bow && p.effect == nameof(WeaponFxEffect.Berserk))
            {
                // Reuse a BowHuntsman part whose id ends in the same last
                // segment (never arbitrary substrings).
                string suffix = id.Split(" / ")[^1];
                var match = Catalog.profiles.Find(
                    x => x.weapon == "BowHuntsman"
                        && x.effect == p.effect
                )?.parts.Find(
                    x => x.id.EndsWith(" / " + suffix, StringComparison.Ordinal)
                );
                if (match is not null)
                {
                    part = WeaponFxCodec.ClonePart(match);
                    part.id = id;
                }
            }
            part ??= new WeaponFxPart { id = id };
            // Berserk spiral parts, those whose id contains " / Remolino ", get width 1,
            // SpiralOpacity and independent opacity, even over values cloned from a catalogue
            // match.
            if (IsSpiral(p.effect, id))
            {
                part.width = 1f;
                part.opacity = SpiralOpacity;
                part.independentSpiralOpacity = true;
            }
            return part;
        }
        /// <summary>A Berserk spiral strand's part: its id contains " / Remolino ".</summary>
        internal static bool IsSpiral(string effect, string id)
            => effect == nameof(WeaponFxEffect.Berserk) && id.Contains(" / Remolino ");
        // Round-trip copy; lists live inside the clone only
        static WeaponFxProfile Copy(WeaponFxProfile p)
            => WeaponFxCodec.Decode(WeaponFxCodec.Encode(new WeaponFxFile
            {
                profiles = { p }
            })).profiles[0];
    }
}

/*
 * Plays the host's part for the plug-in: what BepInEx and the game do around it. It builds the
 * stand-in world, loads the plug-in on BepInEx's manager object, steps frames and turns each
 * command into a player's action or a look at the result. The tests drive the same host.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Constructing a Host sets the settings folder, builds the world, loads the plug-in and steps
    /// one frame. After that, each command goes through Execute, and Dispose resets the Engine.
    /// </summary>
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// One frame lasts 1/30 s, about 0.0333 s, so Wait's default rate of 1/Frame is 30 frames a
        /// second.
        /// </summary>
        public const float Frame = 1f / 30f;
        public const string Help = "commands: eat <item> | wait <seconds> [frames a second] | hit <damage> [creature] | heal <hp> | equip <item> | attack [secondary] | cast"
            + " | move <x> <z> | run on|off | dodge | crouch | jump | fall <metres> | teleport <x> <z> | spawn <creature> [metres] | key <KeyCode> | hotbar <1-8> | click <text> | slide <label> <value>"
            + " | set <Section.Key> <value> | status | look | gui | find <name> | buffers | camera | cameras | audio | despawn | logout [nosave] | plugin disable|enable|destroy | help | quit";

        public World World { get; }
        public Player Player => World.Player;
        public BepInEx.BaseUnityPlugin Plugin { get; }
        public string ConfigPath => Plugin.Config.ConfigFilePath;

        /// <summary>Builds the world and loads the plug-in; its settings file goes in configDir (default: BepInEx/config here).</summary>
        public Host(string configDir = null)
        {
            // This must run before Chainloader.Load, so the plug-in's settings file is created in
            // configDir; null keeps the current path.
            if (configDir != null) BepInEx.Paths.ConfigPath = configDir;
            World = new World();
            Plugin = Chainloader.Load(typeof(VikingMushrooms.Plugin));
            World.Enter();
            Step();
        }

        public void Dispose() => Engine.Reset();

        /// <summary>Runs frames for the given time (30 a second unless told otherwise).</summary>
        public void Wait(float seconds, float fps = 1f / Frame) { for (float t = 0f; t < seconds - 1e-4f; t += 1f / fps) Engine.Step(1f / fps); }
        /// <summary>
        /// Commands that raise a one-frame input call this once so the player reacts before the
        /// reply is built.
        /// </summary>
        public void Step() => Engine.Step(Frame);

        /// <summary>One command; returns what it prints, or null for quit.</summary>
        public string Execute(string line)
        {
            // A null separator splits on any white space and drops empty entries, so "  wait  2 "
            // gives ["wait", "2"].
            string[] a = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return "";
            // The words after the command are joined with single spaces, so item names, control
            // texts and find names may contain spaces: "click Main menu" gives "Main menu".
            string rest = string.Join(" ", a.Skip(1));
            // input is null without a player, but every command that uses it is in PlayerCommands
            // and is refused on the next line.
            PlayerController input = Player ? Player.GetComponent<PlayerController>() : null;
            string command = a[0].ToLowerInvariant();
            if (!Player && PlayerCommands.Contains(command)) return "no player";
            try
            {
                switch (command)
                {
                    case "quit": case "exit": return null;
                    case "help": return Help;
                    // "wait 1 10" runs frames of 0.1 s. Wait stops at seconds minus 1e-4, so
                    // rounding in the summed steps cannot add an eleventh frame.
                    case "wait": Wait(Number(a, 1), a.Length > 2 ? Number(a, 2) : 1f / Frame); return "";
                    case "eat": return Use(rest, "ate");
                    case "equip": return Use(rest, "equipped");
                    case "hit": return Hit(Number(a, 1), a.Length > 2 ? a[2] : "Greydwarf");
                    case "heal": Player.Heal(Number(a, 1)); Step(); return "healed";
                    // Only the word "secondary" picks the secondary attack, and exactly one flag
                    // is raised. Both are cleared after one frame so the attack does not repeat.
                    case "attack": input.m_secondaryAttack = a.Length > 1 && a[1] == "secondary"; input.m_attack = !input.m_secondaryAttack; Step(); input.m_attack = input.m_secondaryAttack = false; return "attacking";
                    case "cast": input.m_attack = true; Step(); input.m_attack = false; return "casting";
                    // move and run take no Step: the input stays set for every later frame until
                    // another move or run changes it.
                    case "move": input.m_move = new Vector3(Number(a, 1), 0f, Number(a, 2)); return "moving";
                    // Any word other than "off", or no word at all, turns running on.
                    case "run": input.m_run = a.Length < 2 || a[1] != "off"; return input.m_run ? "running" : "walking";
                    case "dodge": input.m_dodge = true; Step(); return "dodged";
                    case "crouch": input.m_crouch = true; Step(); return Player.IsCrouching() ? "crouching" : "standing";
                    case "jump": input.m_jump = true; Step(); return "jumped " + Player.m_lastJump;
                    // Teleporting keeps the current height and facing. A false result is reported
                    // as a teleport already in progress.
                    case "teleport": return Player.TeleportTo(new Vector3(Number(a, 1), Player.transform.position.y, Number(a, 2)), Player.transform.rotation, false) ? "teleporting" : "already teleporting";
                    // Lifting the player by the given metres lets later frames drop it from that
                    // height; no frame is stepped here.
                    case "fall": Player.transform.position += Vector3.up * Number(a, 1); return "falling";
                    // Without a distance, the creature is placed 3 metres away. A falsy result
                    // means the world knows no creature by that name.
                    case "spawn": Character spawned = World.Spawn(a[1], a.Length > 2 ? Number(a, 2) : 3f); return spawned ? "spawned " + spawned.name : "no creature " + a[1];
                    // The key name is parsed case-insensitively. An unknown name throws
                    // ArgumentException, which becomes the bad-command reply.
                    case "key": Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), a[1], true)); Step(); return "pressed " + a[1];
                    case "hotbar": ZInput.Press("Hotbar" + a[1]); Step(); return "hotbar " + a[1];
                    case "click": GuiHost.Click(rest); Step(); return GuiHost.Found ? "clicked " + rest : "no control: " + rest;
                    // The last word is the value, and the words between it and the command form
                    // the label: "slide Field of view 70" gives label "Field of view" and value
                    // 70.
                    case "slide": GuiHost.Slide(string.Join(" ", a.Skip(1).Take(a.Length - 2)), Number(a, a.Length - 1)); Step(); return GuiHost.Found ? "slid" : "no slider";
                    case "set": return Set(a[1], string.Join(" ", a.Skip(2)));
                    case "status": return Status();
                    case "look": return World.Look();
                    case "gui": return string.Join("\n", GuiHost.Lines);
                    case "camera": return World.CameraReport();
                    case "audio": return World.AudioReport();
                    case "despawn": return World.Despawn();
                    case "logout": return World.Logout(a.Length < 2 || a[1] != "nosave");
                    // "destroy" removes the plug-in component. Any other word sets enabled to
                    // whether it equals "enable". Two frames pass before the reply, whose suffix
                    // turns "disable" into "disabled" and "destroy" into "destroyed".
                    case "plugin": if (a[1] == "destroy") UnityEngine.Object.Destroy(Plugin); else Plugin.enabled = a[1] == "enable"; Step(); Step(); return "plug-in " + a[1] + (a[1].EndsWith("e") ? "d" : "ed");
                    // Matching is case-sensitive and substring-based, so an empty name lists every
                    // active object.
                    case "find": return string.Join("\n", Engine.Objects.Where(g => g.activeInHierarchy && g.name.Contains(rest)).Select(g => $"{g.name} at {g.transform.position} facing {g.transform.forward}: {string.Join(", ", g.GetComponents<Component>().Select(c => c.GetType().Name))}"));
                    // For every CameraEvent, the main camera's command buffers are listed, each
                    // followed by its recorded entries that begin with "Draw".
                    case "buffers": return string.Join("\n", Enum.GetValues(typeof(UnityEngine.Rendering.CameraEvent)).Cast<UnityEngine.Rendering.CameraEvent>().SelectMany(e => Camera.main.GetCommandBuffers(e).Select(b => $"{b.name} at {e}: {b.drawCount} draws" + string.Concat(b.recorded.Where(r => r.StartsWith("Draw")).Select(r => "\n  " + r)))));
                    case "cameras": return Cameras();
                    default: return "unknown command; " + Help;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentException)
            {
                return "bad command: " + line + "; " + Help;
            }
        }

        /// <summary>
        /// These commands answer "no player" without a local player. status does its own check, and
        /// gui, camera and the others run regardless.
        /// </summary>
        static readonly string[] PlayerCommands = { "eat", "equip", "hit", "heal", "attack", "cast", "move", "run", "dodge", "crouch", "jump", "teleport", "fall", "spawn", "look", "despawn" };

        /// <summary>
        /// Invariant culture makes "1.5" parse the same under any locale.
        /// </summary>
        static float Number(string[] a, int i) => float.Parse(a[i], CultureInfo.InvariantCulture);

        /// <summary>Puts a copy of the item in the inventory and uses it: a food is eaten, equipment is put on.</summary>
        string Use(string name, string verb)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            if (!prefab) return "no item " + name;
            // The prefab's item data is cloned, so adding and using the item leaves the prefab's
            // own data untouched.
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            Player.GetInventory().AddItem(item);
            // The item is used from the inventory it was just added to, and a frame is stepped
            // before the result is checked.
            bool used = Player.UseItem(Player.GetInventory(), item, false);
            Step();
            // Equipping during the astral projection goes to the spirit, and the game's use then reports false.
            return used || item.m_equipped ? verb + " " + name : "could not use " + name;
        }

        /// <summary>A creature next to the player strikes it.</summary>
        string Hit(float damage, string creature)
        {
            // The first living-or-not non-player character with that prefab name is reused, so
            // repeated hits come from one attacker. Only when none exists is a new one spawned 2
            // metres away.
            Character attacker = Character.GetAllCharacters().FirstOrDefault(c => c && !c.IsPlayer() && Utils.GetPrefabName(c.gameObject) == creature) ?? World.Spawn(creature, 2f);
            if (!attacker) return "no creature " + creature;
            // The hit points from attacker to player and is dodgeable and blockable, so a dodge or
            // block in progress can change the outcome.
            var hit = new HitData { m_point = Player.GetCenterPoint(), m_dir = (Player.transform.position - attacker.transform.position).normalized, m_dodgeable = true, m_blockable = true, m_pushForce = 10f, m_hitType = HitData.HitType.EnemyHit };
            hit.m_damage.m_slash = damage;
            hit.SetAttacker(attacker);
            float before = Player.GetHealth();
            // Push and stagger are zeroed first, so the reply shows only what this hit caused.
            Player.m_lastPush = Vector3.zero; Player.m_lastStagger = 0f;
            Player.Damage(hit);
            Step();
            return $"hit by {creature} for {damage:0.#}: health {before:0.#} -> {Player.GetHealth():0.#}, pushed {Player.m_lastPush.magnitude:0.##}, stagger {Player.m_lastStagger:0.#}";
        }

        string Set(string key, string value)
        {
            // The key is split at its first dot: "General.Volume" gives section "General" and key
            // "Volume". A key with no dot makes Substring throw, which gives the bad-command
            // reply.
            int dot = key.IndexOf('.');
            ConfigEntryBase entry = Bind(key.Substring(0, dot), key.Substring(dot + 1));
            if (entry == null) return "no setting " + key;
            // The entry parses the text by its own type, and one frame lets the plug-in react. The
            // reply echoes the value as the entry stores it.
            entry.SetSerializedValue(value);
            Step();
            return key + " = " + entry.GetSerializedValue();
        }

        ConfigEntryBase Bind(string section, string key)
        {
            // Binding an existing key hands back its entry; the type is read from the settings file.
            string text = File.ReadAllText(ConfigPath);
            // The section header is found first, then a line beginning "key = " after it. The key
            // therefore has to be present in the file on disk.
            int at = text.IndexOf("[" + section + "]", StringComparison.Ordinal);
            int keyAt = at < 0 ? -1 : text.IndexOf("\n" + key + " = ", at, StringComparison.Ordinal);
            if (keyAt < 0) return null;
            // The type comes from the nearest "# Setting type: " line above the key; 16 is that
            // marker's length.
            string type = text.Substring(text.LastIndexOf("# Setting type: ", keyAt, StringComparison.Ordinal) + 16).Split('\n')[0].Trim();
            // Only Boolean and Single get typed entries, and every other type is bound as a
            // string.
            return type switch
            {
                "Boolean" => Plugin.Config.Bind(section, key, false),
                "Single" => Plugin.Config.Bind(section, key, 0f),
                _ => Plugin.Config.Bind(section, key, ""),
            };
        }

        /// <summary>Each enabled camera, by depth: its behaviours and the command buffers it draws; then the last image effect's material.</summary>
        static string Cameras()
        {
            var s = new StringBuilder();
            // Only active, enabled cameras are listed, lowest depth first, which is the order they
            // draw in.
            foreach (Camera cam in UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth))
            {
                var buffers = Enum.GetValues(typeof(UnityEngine.Rendering.CameraEvent)).Cast<UnityEngine.Rendering.CameraEvent>()
                    .SelectMany(e => cam.GetCommandBuffers(e).Select(b => $"{b.name} at {e}, draws {b.drawCount}"));
                // A camera with no command buffers shows "none".
                s.AppendLine($"camera {cam.name}: {string.Join(", ", cam.GetComponents<MonoBehaviour>().Select(b => b.GetType().Name))} | buffers: {string.Join(", ", buffers.DefaultIfEmpty("none"))}");
            }
            // Each frame material is listed by its shader name, or "none" when there are none.
            s.Append("image effects: " + string.Join(", ", Graphics.frameMaterials.Select(m => m.shader.name).DefaultIfEmpty("none")));
            return s.ToString();
        }

        /// <summary>Health, stamina and eitr; the published trance state; the plug-in's HUD texts; the objects it made, with counts.</summary>
        public string Status()
        {
            var s = new StringBuilder();
            Player p = Player;
            if (!p) return "no player";
            s.AppendLine($"health {p.GetHealth():0.#}/{p.GetMaxHealth():0.#} stamina {p.GetStamina():0.#}/{p.GetMaxStamina():0.#} eitr {p.GetEitr():0.#}/{p.GetMaxEitr():0.#}{(p.IsDead() ? " dead" : "")}");
            // The trance state is the string the player's ZDO holds under this key. With no ZDO,
            // the line stays empty.
            s.AppendLine("state: " + p.GetComponent<ZNetView>().GetZDO()?.GetString("VikingMushrooms.State.v1"));
            // The vertical part is zeroed, so the speed shown is only across the ground.
            Vector3 velocity = p.GetVelocity(); velocity.y = 0f;
            // The camera's position is given in the player's local space, so it reads as an offset
            // behind or above the player.
            s.AppendLine($"motion: {velocity.magnitude:0.##} m/s{(p.IsOnGround() ? " on the ground" : " in the air")}{(p.IsRunning() ? ", running" : "")}; camera at {p.transform.InverseTransformPoint(World.Camera.transform.position)} from the player");
            var others = Character.GetAllCharacters().Where(c => c && !c.IsPlayer()).ToList();
            if (others.Count > 0) s.AppendLine("creatures: " + string.Join(", ", others.Select(c => $"{Utils.GetPrefabName(c.gameObject)} at {Vector3.Distance(c.transform.position, p.transform.position):0.#} m {c.GetHealth():0.#}/{c.GetMaxHealth():0.#}{(c.IsDead() ? " dead" : "")} pushed {c.m_lastPush.magnitude:0.##} stagger {c.m_lastStagger:0.#}")));
            // Only root objects with either prefix are counted, including their inactive children.
            // Those with no live particles and no playing or in-flight sounds are dropped.
            var effects = Engine.Objects.Where(g => g.transform.parent == null && (g.name.StartsWith("VM.") || g.name.StartsWith("VikingMushrooms.")))
                .Select(g => (g.name, particles: g.GetComponentsInChildren<ParticleSystem>(true).Sum(ps => ps.particleCount),
                    sounds: g.GetComponentsInChildren<AudioSource>(true).SelectMany(a => a.oneShotsInFlight.Concat(a.isPlaying ? new[] { a.clip } : new AudioClip[0])).Select(c => c.name).ToList()))
                .Where(e => e.particles > 0 || e.sounds.Count > 0).ToList();
            if (effects.Count > 0) s.AppendLine("effects: " + string.Join(", ", effects.Select(e => e.name + (e.particles > 0 ? $" {e.particles} particles" : "") + (e.sounds.Count > 0 ? " sounding " + string.Join("+", e.sounds) : ""))));
            // Only active objects with the VikingMushrooms. prefix are searched for HUD texts, and
            // empty or disabled texts are skipped.
            foreach (GameObject go in Engine.Objects.Where(g => g.name.StartsWith("VikingMushrooms.") && g.activeInHierarchy))
            {
                var texts = go.GetComponentsInChildren<TMPro.TMP_Text>().Where(t => t.isActiveAndEnabled && !string.IsNullOrEmpty(t.text)).Select(t => t.text);
                if (texts.Any()) s.AppendLine("hud " + go.name + ": " + string.Join(" | ", texts));
            }
            // Objects with either prefix are grouped by name at any depth and sorted ordinally. A
            // name seen three times shows as "x3".
            var made = Engine.Objects.Where(g => g.name.StartsWith("VM.") || g.name.StartsWith("VikingMushrooms.")).GroupBy(g => g.name).OrderBy(g => g.Key, StringComparer.Ordinal);
            s.Append("objects: " + string.Join(", ", made.Select(g => g.Key + (g.Count() > 1 ? " x" + g.Count() : ""))));
            return s.ToString();
        }
    }
}

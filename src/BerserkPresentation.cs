/*
 * Draws the berserk look for the local player: a crimson outline on up to eight nearby characters,
 * glowing eye quads with red trails, floating rune quads, and spectral boars copied from the
 * game's boar prefab that charge past the player. Tick runs first each frame: it builds the shared
 * materials through Ensure, rescans nearby characters and spawns runes and boars. LateTick then
 * refills the camera command buffer with aura draws and moves, fades and retires each event. All
 * state is static and shared, and Clear tears everything down whenever the effect is off or fails,
 * so the next Tick starts fresh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VikingMushrooms.Systems
{
    internal static class BerserkPresentation
    {
        /// <summary>
        /// One aura per nearby character. Scan rebuilds it and Clear disposes it; each aura owns
        /// the objects under its Root.
        /// </summary>
        private static readonly Dictionary<Character, Aura> Auras=new Dictionary<Character,Aura>();
        /// <summary>
        /// Live runes and boars. Runes and boars share one count cap in Tick, and Active reports
        /// whether any are alive.
        /// </summary>
        private static readonly List<Event> Events=new List<Event>();
        /// <summary>
        /// Ring of eight boar echoes, created lazily in UpdateEvents and overwritten in turn
        /// through BoarEchoIndex.
        /// </summary>
        private static readonly List<HelPoseEcho> BoarEchoes=new List<HelPoseEcho>();
        /// <summary>
        /// One property block shared by every colour write. It is cleared before each SetColor, so
        /// its value only matters until the next renderer is set.
        /// </summary>
        private static readonly MaterialPropertyBlock Block=new MaterialPropertyBlock();
        private static Material BoarEchoMaterial;
        private static float NextBoarEcho;
        private static int BoarEchoIndex;
        private static Material AuraMaterial,PlayerAuraMaterial,EyeMaterial,EyeSurfaceMaterial,TrailMaterial;
        private static Mesh Quad;
        /// <summary>
        /// StressStarted starts at -100 so that CrossingStress reads zero until a boar actually
        /// crosses the player.
        /// </summary>
        private static float NextStress,StressStarted=-100f;
        private static readonly HashSet<string> LoggedEyeModels=new HashSet<string>();
        private static UnityEngine.Rendering.CommandBuffer AuraCommands;
        private static Camera AuraCamera;
        private static float NextScan,NextRune,NextBoar;
        private static int RuneIndex;
        private static bool LoggedRun;
        /// <summary>
        /// Pulse envelope after a crossing. Unity's SmoothStep interpolates from its first argument
        /// to its second, so the first factor rises to 1 over the first 0.07 s and the second falls
        /// from 0.93. At age 0.035 the value is about 0.46, and at 0.4 it is about 0.67. From 0.8 s
        /// on, or when the start lies in the future, the value is zero.
        /// </summary>
        internal static float CrossingStress{get{float age=Time.time-StressStarted;return age<0f||age>=.8f?0f:Mathf.SmoothStep(0f,1f,age/.07f)*(1f-Mathf.SmoothStep(.07f,.8f,age));}}
        internal static bool Active{get{return Events.Count>0;}}

        /// <summary>
        /// Deactivates a GameObject before the deferred Object.Destroy so it vanishes this frame.
        /// Null or already destroyed values are skipped by Unity's bool check.
        /// </summary>
        private static void Destroy(UnityEngine.Object value)
        {
            (value as GameObject)?.SetActive(false); if(value)UnityEngine.Object.Destroy(value);
        }
        /// <summary>
        /// A renderer drawn into the aura, with the mesh used to count its submeshes and the
        /// indices of submeshes that also get the eye surface material.
        /// </summary>
        private sealed class Part
        {
            internal Renderer Source; internal Mesh Mesh; internal readonly List<int> EyeSubmeshes=new List<int>();
        }
        /// <summary>
        /// Glow follows Anchor when a socket exists, otherwise the bounds centre of Native.
        /// Renderers are the ones under Glow that receive the eye colour.
        /// </summary>
        private sealed class EyeBinding
        {
            internal Transform Anchor,Glow; internal Renderer Native;
            internal Renderer[] Renderers; internal TrailRenderer Trail;
        }
        private sealed class Aura
        {
            internal Character Source; internal GameObject Root;
            internal readonly List<EyeBinding> Eyes=new List<EyeBinding>();
            internal readonly List<Part> Parts=new List<Part>();
        }
        /// <summary>
        /// One rune or boar. For boars, Bones maps each prefab transform to its copy, so skinned
        /// bones and eye sockets can be remapped.
        /// </summary>
        private sealed class Event
        {
            internal GameObject Root,Rig; internal Material Material; internal AnimationClip Run;
            internal Vector3 Origin,Velocity; internal float Start,Duration,Spin;
            internal bool Boar;
            internal UnityEngine.Playables.PlayableGraph Animation;
            internal bool Crossed;
            internal readonly List<EyeBinding> Eyes=new List<EyeBinding>();
            internal readonly List<Renderer> Renderers=new List<Renderer>();
            internal readonly Dictionary<Transform,Transform> Bones=new Dictionary<Transform,Transform>();
        }
        /// <summary>
        /// The graph is destroyed before the objects it animates, and the event's private material
        /// copy is destroyed with it.
        /// </summary>
        private static void Dispose(Event e)
        {
            if(e.Animation.IsValid())e.Animation.Destroy(); Destroy(e.Root); Destroy(e.Material);
        }
        private static void Dispose(Aura aura)
        {
            Destroy(aura.Root);
        }
        /// <summary>
        /// Besides destroying every object and material, Clear zeroes the spawn and scan timers so
        /// an effect that turns on again scans and spawns on its first Tick.
        /// </summary>
        internal static void Clear()
        {
            foreach(var echo in BoarEchoes)echo.Dispose();BoarEchoes.Clear();Destroy(BoarEchoMaterial);BoarEchoMaterial=null;NextBoarEcho=0f;BoarEchoIndex=0;
            BerserkSpirit.Clear();
            ReleaseCommands();
            foreach(var aura in Auras.Values)Dispose(aura); Auras.Clear();
            foreach(var e in Events)Dispose(e); Events.Clear();
            Destroy(AuraMaterial);Destroy(EyeMaterial);Destroy(EyeSurfaceMaterial);Destroy(TrailMaterial);Destroy(Quad);Destroy(PlayerAuraMaterial);
            PlayerAuraMaterial=null; StressStarted=-100f; NextStress=0f;
            TrailMaterial=EyeSurfaceMaterial=EyeMaterial=AuraMaterial=null;Quad=null;NextBoar=NextRune=NextScan=0f;
        }
        /// <summary>
        /// The buffer must be removed from the camera it was added to before it is released, or
        /// that camera would keep a released buffer.
        /// </summary>
        private static void ReleaseCommands()
        {
            if(AuraCamera&&AuraCommands!=null)AuraCamera.RemoveCommandBuffer(UnityEngine.Rendering.CameraEvent.AfterForwardAlpha,AuraCommands);
            if(AuraCommands!=null)AuraCommands.Release();AuraCommands=null;AuraCamera=null;
        }
        /// <summary>
        /// Lazily builds every shared material and the quad. AuraMaterial doubles as the done flag.
        /// The call returns false when the shader is missing or unsupported, and Tick then does
        /// nothing else. The player and eye-surface materials are copies of AuraMaterial, so they
        /// inherit its floats before their own overrides.
        /// </summary>
        private static bool Ensure()
        {
            if(AuraMaterial)return true;
            Shader shader=FxBundle.Load<Shader>("Assets/BerserkSpectral.shader");if(!shader||!shader.isSupported)return false;
            AuraMaterial=new Material(shader){hideFlags=HideFlags.HideAndDontSave};AuraMaterial.SetFloat("_Shell",0f);AuraMaterial.SetFloat("_Body",.015f);AuraMaterial.SetFloat("_VM_AuraOnly",1f);
            PlayerAuraMaterial=new Material(AuraMaterial);PlayerAuraMaterial.SetFloat("_VM_PlayerContour",1f);
            EyeSurfaceMaterial=new Material(AuraMaterial);EyeSurfaceMaterial.SetFloat("_VM_AuraOnly",2f);
            EyeMaterial=new Material(shader){hideFlags=HideFlags.HideAndDontSave};EyeMaterial.SetFloat("_Glow",1f);
            TrailMaterial=new Material(shader){hideFlags=HideFlags.HideAndDontSave};TrailMaterial.SetFloat("_Body",1f);TrailMaterial.SetFloat("_UseVertexColor",1f);
            // A unit quad centred on its origin in the XY plane, built from two triangles. It is
            // shared by eye glows and runes.
            Quad=new Mesh();Quad.name="VM.BerserkQuad";Quad.vertices=new[]{new Vector3(-.5f,-.5f,0),new Vector3(.5f,-.5f,0),new Vector3(.5f,.5f,0),new Vector3(-.5f,.5f,0)};Quad.uv=new[]{Vector2.zero,Vector2.right,Vector2.one,Vector2.up};Quad.triangles=new[]{0,2,1,0,3,2};Quad.RecalculateNormals();Quad.RecalculateBounds();
            return true;
        }
        /// <summary>
        /// Per-frame spawning. Turning the effect off or dropping intensity to zero clears
        /// everything. The phantom cap is clamped to 0–3 and counts runes and boars together, with
        /// at most two boars.
        /// </summary>
        internal static void Tick(Player player,float intensity)
        {
            if(!player||intensity<=0f||!ModConfig.B("Visual.EnablePhantomSilhouettes")){Clear();return;}
            if(!Ensure()||!Camera.main)return;
            if(Time.time>=NextScan){NextScan=Time.time+.8f;Scan(player);}
            int max=Mathf.Clamp((int)ModConfig.F("Visual.MaxLocalPhantoms"),0,3);
            BerserkSpirit.Tick(player,intensity);
            int boar=0;foreach(var e in Events)if(e.Boar)boar++;
            if(boar<2&&Events.Count<max&&Time.time>=NextBoar&&intensity>=.18f)
            {
                // The boar interval shrinks with intensity. At intensity 1 the factor is 0.7,
                // giving 2.45–4.375 s. At 0.18 it is about 1.069, giving about 3.74–6.68 s.
                NextBoar=Time.time+Random.Range(3.5f,6.25f)*Mathf.Lerp(1.15f,.7f,intensity);
                SpawnBoar(player);
            }
            if(Events.Count<max&&Time.time>=NextRune) { NextRune=Time.time+Random.Range(2.5f,4.2f); SpawnRune(player); }
        }
        /// <summary>
        /// Uses VisualFxLab.Intensity rather than Tick's argument. Requiring AuraMaterial means
        /// nothing runs before Ensure succeeds. At zero intensity, clearing the buffer stops aura
        /// draws but keeps the objects.
        /// </summary>
        internal static void LateTick()
        {
            if(!Player.m_localPlayer||!AuraMaterial||!Camera.main)return;float intensity=VisualFxLab.Intensity;if(intensity<=0f){AuraCommands?.Clear();return;}
            // Any exception tears the whole effect down, so a broken frame cannot keep throwing
            // every LateTick.
            try{UpdateAuras(Player.m_localPlayer,intensity);UpdateEvents(intensity);}catch(System.Exception exception){Clear();Plugin.Log.LogWarning("Berserk late presentation stopped: "+exception);}
        }
        /// <summary>
        /// Runs every 0.8 s. It keeps living characters within 40 m (1600 is 40 squared), sorted
        /// with the player first and then by distance, and trims the list to eight.
        /// </summary>
        private static void Scan(Player player)
        {
            List<Character> nearby=new List<Character>();
            foreach(Character c in Character.GetAllCharacters())if(c&&!c.IsDead()&&(c.transform.position-player.transform.position).sqrMagnitude<1600f)nearby.Add(c);
            nearby.Sort((a,b)=>a==b?0:a==player?-1:b==player?1:
                (a.transform.position-player.transform.position).sqrMagnitude.CompareTo((b.transform.position-player.transform.position).sqrMagnitude));
            if(nearby.Count>8)nearby.RemoveRange(8,nearby.Count-8);
            List<Character> remove=new List<Character>();
            foreach(var pair in Auras){if(!pair.Key||!nearby.Contains(pair.Key)){Dispose(pair.Value);remove.Add(pair.Key);}}
            foreach(Character character in remove)Auras.Remove(character);
            // The player's aura is always disposed here, so it is rebuilt from the player's
            // current renderers whenever the player is in the list.
            Aura local; if(Auras.TryGetValue(player,out local)){Dispose(local); Auras.Remove(player);}
            foreach(Character c in nearby)if(!Auras.ContainsKey(c))Auras.Add(c,MakeAura(c));
        }
        /// <summary>
        /// Fills every material slot with the one material (at least one slot) and turns off
        /// shadows and probes, so the copies add no lighting cost.
        /// </summary>
        private static void Setup(Renderer renderer,Material material,int count=1)
        {
            Material[] owned=new Material[Mathf.Max(1,count)];for(int i=0;i<owned.Length;i++)owned[i]=material;renderer.sharedMaterials=owned;
            renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;renderer.lightProbeUsage=UnityEngine.Rendering.LightProbeUsage.Off;renderer.reflectionProbeUsage=UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }
        /// <summary>
        /// Collects the character's visible mesh renderers as aura parts. The cap is 32 parts for
        /// the local player and 8 for others. Small, high renderers with eye names become eye parts
        /// with trails. When none are found, up to two named eye sockets get quad glows instead.
        /// </summary>
        private static Aura MakeAura(Character character)
        {
            Aura aura=new Aura{Source=character,Root=new GameObject("VM.Local.CrimsonAura")};
            foreach(Renderer renderer in character.GetComponentsInChildren<Renderer>(true))
            {
                if(!renderer.enabled||!renderer.gameObject.activeInHierarchy)continue;
                // Skips renderers that sit under any transform named with the VM. prefix below the
                // character, so the effect never outlines its own glows and trails.
                bool owned=false;for(Transform t=renderer.transform;t&&t!=character.transform;t=t.parent)if(t.name.StartsWith("VM."))owned=true;
                if(owned)continue;if(aura.Parts.Count>=(character==Player.m_localPlayer?32:8))break;
                Mesh mesh=null;SkinnedMeshRenderer skinned=renderer as SkinnedMeshRenderer;
                if(skinned&&skinned.sharedMesh&&skinned.sharedMesh.vertexCount<100000)mesh=skinned.sharedMesh;
                else if(renderer is MeshRenderer) { MeshFilter filter=renderer.GetComponent<MeshFilter>(); if(filter&&filter.sharedMesh)mesh=filter.sharedMesh; }
                if(!mesh)continue;
                Part part=new Part{Source=renderer,Mesh=mesh};
                // Height is twice the centre's lift above the feet, at least 0.4. For example, a
                // centre 0.9 m up gives 1.8 m. The eye size limit is then min(0.25, 0.324) = 0.25,
                // and the bounds centre must sit above 0.99 m.
                Bounds bounds=renderer.bounds;float height=Mathf.Max(.2f,character.GetCenterPoint().y-character.transform.position.y)*2f;
                if(bounds.size.magnitude<Mathf.Min(.25f,height*.18f)&&bounds.center.y>character.transform.position.y+height*.55f&&IsEyeName(renderer.name))
                    for(int s=0;s<mesh.subMeshCount;s++)part.EyeSubmeshes.Add(s);
                aura.Parts.Add(part);
                // Eye parts mark every submesh, so this adds a trailing glow at the eye renderer's
                // bounds centre.
                if(part.EyeSubmeshes.Count==mesh.subMeshCount)
                {
                    Transform glow=new GameObject("VM.NativeEyeTrail").transform;glow.SetParent(aura.Root.transform,false);glow.position=renderer.bounds.center;
                    TrailRenderer trail=AddTrail(glow.gameObject,.42f,.045f);
                    aura.Eyes.Add(new EyeBinding{Native=renderer,Glow=glow,Trail=trail,Renderers=glow.GetComponentsInChildren<Renderer>()});
                }
            }
            if(!aura.Parts.Exists(p=>p.EyeSubmeshes.Count>0))
                foreach(Transform socket in character.GetComponentsInChildren<Transform>(true))
                {
                    // Skips the character's m_eye transform and accepts only exact socket names.
                    if(socket==character.m_eye||!IsEyeSocket(socket.name))continue;
                    aura.Eyes.Add(MakeEye(socket,aura.Root.transform));
                    if(aura.Eyes.Count>=2)break;
                }
            // Logs once per model name, since the HashSet Add returns false for repeats.
            if(LoggedEyeModels.Add(character.gameObject.name))Plugin.Log.LogInfo("Berserk anatomical eyes: "+character.gameObject.name+"; eye renderers="+aura.Parts.FindAll(p=>p.EyeSubmeshes.Count>0).Count+"; anchors/trails="+aura.Eyes.Count+"; unresolved eye placements are suppressed");
            return aura;
        }
        /// <summary>
        /// Accepts names containing eye unless they also name a brow, lash or lid.
        /// </summary>
        private static bool IsEyeName(string name){name=name.ToLowerInvariant();return name.Contains("eye")&&!name.Contains("brow")&&!name.Contains("lash")&&!name.Contains("lid");}
        private static bool IsEyeSocket(string name)
        {
            // Spaces are stripped and case is ignored, so "Eye L" style variants still need a dot
            // or underscore to match.
            name=name.ToLowerInvariant().Replace(" ","");
            return name=="eye.l"||name=="eye.r"||name=="eye_l"||name=="eye_r"||name=="lefteye"||name=="righteye"||name=="eyeleft"||name=="eyeright"||name=="eyeball_l"||name=="eyeball_r";
        }
        private static void UpdateAuras(Player player,float intensity)
        {
            // The command buffer is recreated when the main camera changes and is emptied every
            // frame, so each frame draws only what this loop adds.
            if(AuraCamera!=Camera.main||AuraCommands==null){ReleaseCommands();AuraCamera=Camera.main;AuraCommands=new UnityEngine.Rendering.CommandBuffer{name="VikingMushrooms.NativeRendererAura"};AuraCamera.AddCommandBuffer(UnityEngine.Rendering.CameraEvent.AfterForwardAlpha,AuraCommands);}AuraCommands.Clear();
            AuraMaterial.SetColor("_VM_AuraTint",new Color(2.8f,.035f,.008f,intensity*.64f*(.8f+.2f*TranceAudio.BerserkPulse)));
            PlayerAuraMaterial.SetFloat("_VM_PlayerContour",.35f);PlayerAuraMaterial.SetColor("_VM_AuraTint",new Color(2.3f,.012f,.06f,intensity*.64f));EyeSurfaceMaterial.SetColor("_VM_AuraTint",new Color(4f,.025f,.004f,intensity*.75f));
            foreach(var aura in Auras.Values)
            {
                if(!aura.Source||aura.Source.IsDead()){aura.Root.SetActive(false);continue;}
                float near=1f-Mathf.Clamp01(Vector3.Distance(player.transform.position,aura.Source.transform.position)/42f);
                Block.Clear();Block.SetColor("_Color",new Color(2.8f,.035f,.008f,intensity*(.36f+.4f*near)*(.8f+.2f*TranceAudio.BerserkPulse)));
                bool visible=false;
                // Every submesh is drawn with the aura material, or the player variant for the
                // player. Eye submeshes are drawn a second time with the brighter eye surface
                // material.
                foreach(Part part in aura.Parts)if(part.Source&&part.Source.enabled&&part.Source.gameObject.activeInHierarchy&&part.Source.isVisible)
                {
                    visible=true;
                    for(int i=0;i<part.Mesh.subMeshCount;i++)AuraCommands.DrawRenderer(part.Source,aura.Source==player?PlayerAuraMaterial:AuraMaterial,i);
                    foreach(int s in part.EyeSubmeshes)AuraCommands.DrawRenderer(part.Source,EyeSurfaceMaterial,s);
                }
                // Eyes are hidden whenever no part of the character was visible this frame.
                UpdateEyes(aura.Eyes,intensity,visible);
            }
        }
        private static EyeBinding MakeEye(Transform socket,Transform parent)
        {
            // A 4.5 cm quad at the socket's position, parented to the aura or event root rather
            // than the socket. UpdateEyes moves it each frame.
            Transform eye=new GameObject("VM.AnatomicalEye",typeof(MeshFilter),typeof(MeshRenderer)).transform;eye.SetParent(parent,false);eye.localScale=Vector3.one*.045f;eye.position=socket.position;
            eye.GetComponent<MeshFilter>().sharedMesh=Quad;Setup(eye.GetComponent<MeshRenderer>(),EyeMaterial);
            TrailRenderer trail=AddTrail(eye.gameObject,.42f,.04f);
            return new EyeBinding{Anchor=socket,Glow=eye,Trail=trail,Renderers=eye.GetComponentsInChildren<Renderer>()};
        }
        private static TrailRenderer AddTrail(GameObject root,float lifetime,float width)
        {
            // The trail tapers from the given width to zero and fades to transparent over its
            // lifetime. Clear drops any points recorded during setup.
            GameObject g=new GameObject("RedMotionTrail");g.transform.SetParent(root.transform,false);TrailRenderer t=g.AddComponent<TrailRenderer>();t.sharedMaterial=TrailMaterial;t.time=lifetime;t.startWidth=width;t.endWidth=0f;
            t.startColor=new Color(1.35f,.15f,.12f,.9f);t.endColor=new Color(1f,.02f,.04f,0f);t.minVertexDistance=.01f;t.generateLightingData=true;t.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;t.receiveShadows=false;t.Clear();return t;
        }
        private static void UpdateEyes(List<EyeBinding> eyes,float intensity,bool visible=true)
        {
            Block.Clear();Block.SetColor("_Color",new Color(4,.025f,.004f,intensity*(.85f+.15f*TranceAudio.BerserkPulse)));
            foreach(EyeBinding eye in eyes)
            {
                // A binding whose anchor and native renderer are both gone, or that is not
                // visible, is hidden rather than removed.
                bool show=visible&&(eye.Anchor||eye.Native);eye.Glow.gameObject.SetActive(show);if(!show)continue;
                Vector3 position=eye.Anchor?eye.Anchor.position:eye.Native.bounds.center;
                // A jump of more than 2 m (squared distance over 4) clears the trail so it does
                // not streak across the scene.
                if(eye.Trail&&(position-eye.Glow.position).sqrMagnitude>4f)eye.Trail.Clear();
                // Copying the camera rotation makes the quad face the view.
                eye.Glow.position=position;eye.Glow.rotation=Camera.main.transform.rotation;
                foreach(Renderer r in eye.Renderers)if(r)r.SetPropertyBlock(Block);
            }
        }
        /// <summary>
        /// Adds the event to Events immediately, so a spawner that gives up must dispose it and
        /// remove it again. Each event gets its own copy of AuraMaterial, which Dispose destroys.
        /// </summary>
        private static Event NewEvent(bool boar)
        {
            Event e=new Event{Root=new GameObject(boar?"VM.Local.SpectralBoar":"VM.Local.WarRune"),Boar=boar,Start=Time.time,Duration=boar?3.2f:Random.Range(3.3f,4.7f),Spin=Random.Range(-24f,24f),Material=new Material(AuraMaterial)};
            e.Material.SetFloat("_Shell",0f);e.Material.SetFloat("_VM_AuraOnly",0f);e.Material.SetFloat("_VM_BoarGlow",boar?1f:0f);Events.Add(e);return e;
        }
        private static void SpawnRune(Player player)
        {
            // RuneIndex parity alternates the two rune textures. A missing texture skips the spawn
            // before any object is made.
            Texture2D tex=VisualAssetCatalog.Texture(RuneIndex++%2==0?"VM_Berserk_RuneStrength":"VM_Berserk_RuneWar");if(!tex)return;
            Event e=NewEvent(false);e.Material.SetTexture("_MainTex",tex);e.Material.SetFloat("_UseTexture",1f);
            // Places the rune 4–8 m ahead of the camera view, up to 4 m to either side and −0.2 to
            // 1.5 m above the player's centre. The velocity below gives a slow rise of 0.12 m/s.
            e.Origin=player.GetCenterPoint()+Camera.main.transform.forward*Random.Range(4f,8f)+Camera.main.transform.right*Random.Range(-4f,4f)+Vector3.up*Random.Range(-.2f,1.5f);
            e.Velocity=Camera.main.transform.forward*Random.Range(-.3f,.3f)+Vector3.up*.12f;
            GameObject quad=new GameObject("Rune",typeof(MeshFilter),typeof(MeshRenderer));
            quad.transform.SetParent(e.Root.transform,false);quad.transform.localScale=Vector3.one*Random.Range(.9f,1.6f);quad.GetComponent<MeshFilter>().sharedMesh=Quad;
            MeshRenderer renderer=quad.GetComponent<MeshRenderer>();Setup(renderer,e.Material);e.Renderers.Add(renderer);
        }
        private static Transform CopyRig(Transform source,Transform parent,Dictionary<Transform,Transform> map)
        {
            // Copies the hierarchy with local transforms only, so the copy keeps the prefab's
            // shape wherever it is parented. The map records each source transform to its copy.
            Transform t=new GameObject(source.name).transform;t.SetParent(parent,false);t.localPosition=source.localPosition;t.localRotation=source.localRotation;t.localScale=source.localScale;map.Add(source,t);
            foreach(Transform child in source)CopyRig(child,t,map);return t;
        }
        private static bool Ground(Vector3 position,out Vector3 grounded)
        {
            // Casts from 12 m above down 30 m, so ground is found between 12 m above and 18 m
            // below the point. With no hit, the input point is returned with false.
            RaycastHit hit;bool found=Physics.Raycast(position+Vector3.up*12f,Vector3.down,out hit,30f,LayerMask.GetMask("terrain","static_solid","piece"));
            grounded=found?hit.point:position;return found;
        }
        /// <summary>
        /// Builds a running boar from the game's boar prefab. It picks a grounded start behind the
        /// camera and out of view, copies the prefab's bone tree and skinned meshes at 1.75× scale,
        /// and drives a run clip through a manually evaluated PlayableGraph. Any missing piece
        /// disposes the half-built event.
        /// </summary>
        internal static void SpawnBoar(Player player)
        {
            GameObject source=ZNetScene.instance?ZNetScene.instance.GetPrefab("Boar"):null;if(!source)return;
            if(!Ensure()||!Camera.main)return;
            Camera camera=Camera.main;
            // A view looking straight up or down flattens to nearly zero length, so the player's
            // facing is used instead.
            Vector3 forward=Vector3.ProjectOnPlane(camera.transform.forward,Vector3.up).normalized;if(forward.sqrMagnitude<.01f)forward=Vector3.ProjectOnPlane(player.transform.forward,Vector3.up).normalized;
            Vector3 side=Vector3.Cross(Vector3.up,forward);Vector3 spawn=Vector3.zero;bool found=false;float sourceRadius=2f;
            // Estimates the scaled boar's reach from the eight corners of each skinned bounds box
            // in prefab space, times 1.75 plus 0.3 m, and never less than 2 m.
            foreach(SkinnedMeshRenderer renderer in source.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Bounds b=renderer.localBounds;
                for(int i=0;i<8;i++)
                {
                    Vector3 corner=b.center+Vector3.Scale(b.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1));
                    Vector3 transformed=source.transform.InverseTransformPoint(renderer.transform.TransformPoint(corner));
                    sourceRadius=Mathf.Max(sourceRadius,Vector3.Scale(transformed,source.transform.localScale*1.75f).magnitude+.3f);
                }
            }
            Plane[] planes=GeometryUtility.CalculateFrustumPlanes(camera);
            // Up to 12 tries behind the camera, 5–10 m plus the radius. A spot is rejected when it
            // has no ground or when a cube of twice the radius touches the view frustum, so the
            // boar appears unseen.
            for(int attempt=0;attempt<12;attempt++)
            {
                Vector3 candidate=camera.transform.position-forward*Random.Range(5f+sourceRadius,10f+sourceRadius)+side*Random.Range(-4f,4f);candidate.y=player.transform.position.y;if(!Ground(candidate,out candidate))continue;
                if(GeometryUtility.TestPlanesAABB(planes,new Bounds(candidate,Vector3.one*sourceRadius*2f)))continue;
                spawn=candidate;found=true;break;
            }
            if(!found)return;
            Vector3 target=player.transform.position+forward*8f+side*Random.Range(-2f,2f);
            // The boar runs at 7 m/s toward a point 8 m ahead of the player. For 21 m of flat
            // distance the duration is 21 / 7 + 0.5 = 3.5 s, and it is never under 3.2 s.
            Event e=NewEvent(true);e.Duration=Mathf.Max(3.2f,Vector3.ProjectOnPlane(target-spawn,Vector3.up).magnitude/7f+.5f);
            e.Origin=spawn;e.Velocity=Vector3.ProjectOnPlane(target-spawn,Vector3.up).normalized*7f;e.Root.transform.rotation=Quaternion.LookRotation(e.Velocity);e.Material.SetFloat("_Body",.24f);
            Transform rig=CopyRig(source.transform,e.Root.transform,e.Bones);rig.localPosition=Vector3.zero;rig.localRotation=Quaternion.identity;rig.localScale=source.transform.localScale*1.75f;
            e.Rig=rig.gameObject;
            foreach(SkinnedMeshRenderer skin in source.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if(!skin.sharedMesh)continue;
                // Each clone sits on the copied transform of its source renderer. Bones with no
                // copy become null, and a missing root bone falls back to the rig.
                SkinnedMeshRenderer clone=e.Bones[skin.transform].gameObject.AddComponent<SkinnedMeshRenderer>();
                clone.sharedMesh=skin.sharedMesh;
                Transform[] mapped=skin.bones;for(int i=0;i<mapped.Length;i++)mapped[i]=mapped[i]&&e.Bones.TryGetValue(mapped[i],out Transform s)?s:null;
                clone.bones=mapped;
                clone.rootBone=skin.rootBone&&e.Bones.TryGetValue(skin.rootBone,out Transform root)?root:rig;
                // Updating when offscreen keeps the skinning current even though the boar starts
                // outside the view.
                clone.localBounds=skin.localBounds;clone.updateWhenOffscreen=true;
                Setup(clone,e.Material,skin.sharedMesh.subMeshCount);e.Renderers.Add(clone);
            }
            Animator sourceAnimator=source.GetComponentInChildren<Animator>(true);
            if(sourceAnimator&&sourceAnimator.runtimeAnimatorController)
                foreach(AnimationClip clip in sourceAnimator.runtimeAnimatorController.animationClips)
                    if(clip&&clip.name.IndexOf("run",System.StringComparison.OrdinalIgnoreCase)>=0){e.Run=clip;e.Rig=e.Bones[sourceAnimator.transform].gameObject;break;}
            if(!e.Run||!sourceAnimator){Plugin.Log.LogWarning("Boar apparition skipped: no native run clip. Available="+(sourceAnimator&&sourceAnimator.runtimeAnimatorController?string.Join(", ",System.Array.ConvertAll(sourceAnimator.runtimeAnimatorController.animationClips,c=>c?c.name:"null")):"no controller"));Dispose(e);Events.Remove(e);return;}
            // The new Animator has no controller. The manual graph below is the only thing that
            // poses it, and Evaluate(0) sets the first frame before the boar is shown.
            Animator runner=e.Rig.AddComponent<Animator>();
            runner.avatar=sourceAnimator.avatar;runner.applyRootMotion=false;runner.fireEvents=false;runner.cullingMode=AnimatorCullingMode.AlwaysAnimate;
            e.Animation=UnityEngine.Playables.PlayableGraph.Create("VM.BoarRun.Local");
            e.Animation.SetTimeUpdateMode(UnityEngine.Playables.DirectorUpdateMode.Manual);
            UnityEngine.Animations.AnimationPlayableOutput output=UnityEngine.Animations.AnimationPlayableOutput.Create(e.Animation,"Run",runner);
            UnityEngine.Animations.AnimationClipPlayable playable=UnityEngine.Animations.AnimationClipPlayable.Create(e.Animation,e.Run);
            playable.SetApplyFootIK(false);playable.SetApplyPlayableIK(false);
            output.SetSourcePlayable(playable);e.Animation.Play();e.Animation.Evaluate(0f);
            if(!LoggedRun)
            {
                LoggedRun=true;
                Plugin.Log.LogInfo("Boar visual animation: clip="+e.Run.name+"; duration="+e.Run.length+"; avatar="+(runner.avatar?runner.avatar.name:"none")+"; local PlayableGraph, events disabled");
            }
            Character boarCharacter=source.GetComponent<Character>();
            // Eye sockets are found among the copied bones, skipping the prefab's m_eye, with at
            // most two.
            foreach(var pair in e.Bones)if((!boarCharacter||pair.Key!=boarCharacter.m_eye)&&IsEyeSocket(pair.Key.name)){e.Eyes.Add(MakeEye(pair.Value,e.Root.transform));if(e.Eyes.Count>=2)break;}
            if(e.Renderers.Count==0){Dispose(e);Events.Remove(e);return;}
            // The root is placed at the spawn before the trail is added, so the trail does not
            // start with a streak from the world origin. The trail joins Renderers so it takes the
            // boar colour.
            e.Root.transform.position=spawn;Transform trailBone=new GameObject("VM.BoarTrail").transform;trailBone.SetParent(e.Root.transform,false);trailBone.position=e.Renderers[0].bounds.center;e.Renderers.Add(AddTrail(trailBone.gameObject,.4f,.24f));
        }
        /// <summary>
        /// Lazily creates the echo material and eight echoes. A new echo snapshot is due every 0.13
        /// s.
        /// </summary>
        private static void UpdateEvents(float intensity)
        {
            if(!BoarEchoMaterial){BoarEchoMaterial=new Material(AuraMaterial);BoarEchoMaterial.SetFloat("_VM_AuraOnly",0f);BoarEchoMaterial.SetFloat("_Body",.08f);for(int i=0;i<8;i++)BoarEchoes.Add(new HelPoseEcho(null,BoarEchoMaterial));}
            bool capture=Time.time>=NextBoarEcho;if(capture)NextBoarEcho=Time.time+.13f;
            // Iterates backwards so RemoveAt does not skip the next event.
            for(int i=Events.Count-1;i>=0;i--)
            {
                Event e=Events[i];float age=Time.time-e.Start;
                if(age>=e.Duration){Dispose(e);Events.RemoveAt(i);continue;}
                // Fades in over 0.35 s and out over the last 0.65 s. For a 4 s rune at age 0.175,
                // the ratio is 0.5 and the fade is 0.5.
                float fade=Mathf.SmoothStep(0f,1f,Mathf.Min(age/.35f,(e.Duration-age)/.65f));
                Vector3 position=e.Origin+e.Velocity*age;
                if(e.Boar)
                {
                    // A boar over a spot with no ground ends at once. Otherwise its clip advances
                    // by this frame's time, and it is lifted 3 cm above the hit.
                    if(!Ground(position,out position)){Dispose(e);Events.RemoveAt(i);continue;}
                    if(e.Animation.IsValid())e.Animation.Evaluate(Time.deltaTime);
                    position+=Vector3.up*.03f;
                }
                else e.Root.transform.rotation=Camera.main.transform.rotation*Quaternion.Euler(0,0,e.Spin*age);
                if(e.Boar&&!e.Crossed&&Player.m_localPlayer)
                {
                    // Start is still last frame's position, so the test covers the segment
                    // travelled this frame. The player counts as crossed when the closest point on
                    // that segment lies within 0.85 m.
                    Vector3 start=e.Root.transform.position,travel=position-start;
                    float normalized=travel.sqrMagnitude>.0001f?Mathf.Clamp01(Vector3.Dot(Player.m_localPlayer.transform.position-start,travel)/travel.sqrMagnitude):0f;
                    if((Player.m_localPlayer.transform.position-(start+travel*normalized)).sqrMagnitude<.85f*.85f)
                    {
                        // Each boar triggers at most once, and the pulse with its sound is limited
                        // to one every 2 s across all boars.
                        e.Crossed=true;
                        if(Time.time>=NextStress)
                        {
                            StressStarted=Time.time;NextStress=Time.time+2f;
                            TranceAudio.OneShot("VM_Berserk_Debt_Threshold",.35f,false);
                        }
                    }
                }
                e.Root.transform.position=position;
                Block.Clear();Block.SetColor("_Color",e.Boar?new Color(1.7f,.008f,.11f,fade*VisualFxLab.Blend(.45f,.85f,intensity)):new Color(3.2f,.055f,.008f,fade*VisualFxLab.Blend(.25f,.9f,intensity)));
                foreach(Renderer r in e.Renderers)if(r)r.SetPropertyBlock(Block);
                UpdateEyes(e.Eyes,fade*intensity);
                // Every 0.13 s each boar skinned mesh is snapshot into the next echo slot,
                // overwriting the oldest.
                if(capture&&e.Boar)
                    foreach(Renderer renderer in e.Renderers)
                        if(renderer is SkinnedMeshRenderer skin)
                            BoarEchoes[BoarEchoIndex++%BoarEchoes.Count].Capture(skin,.5f,BoarEchoMaterial,false);
            }
            foreach(HelPoseEcho echo in BoarEchoes)
            {
                // Each echo fades out over the last 0.5 s before its End time.
                Block.Clear();Block.SetColor("_Color",new Color(1.8f,.006f,.1f,.26f*intensity*Mathf.Clamp01((echo.End-Time.time)/.5f)));
                echo.Update(Block);
            }
        }
    }
}

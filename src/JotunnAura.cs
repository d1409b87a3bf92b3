/*
 * Draws the local player's visible meshes a second time with a copied aura material, through a
 * command buffer that runs on the main camera after opaque geometry. Tick binds a new buffer
 * whenever the main camera changes and rescans the body's renderers once per second. On every call
 * it re-records the draw calls with the current color, pivot and scale. Any exception tears
 * everything down and sets a failure flag that only Clear resets.
 */
using System; using System.Collections.Generic; using UnityEngine; using UnityEngine.Rendering;
namespace VikingMushrooms.Systems;
internal static class JotunnAura
{
    static Camera Camera; static CommandBuffer Buffer; static Material Material; static float ScanAt; static bool Failed; static readonly List<Part> Parts = new();
    sealed class Part { internal Renderer Source; internal Mesh Original; }
    internal static void Tick(Player player,Material material,Vector3 scale,float momentum,float intensity)
    {
        if(Failed || !player || !Camera.main) return;
        try
        {
            if(Camera!=Camera.main)
            {
                Clear(); Camera=Camera.main;
                Buffer=new CommandBuffer{name="VM.Jotunn.LocalBody"};
                Camera.AddCommandBuffer(CameraEvent.AfterForwardOpaque,Buffer);
            }
            if(!Material){Material=new Material(material);Material.SetFloat("_AuraBridge",1f);}
            if(Time.time>=ScanAt)
            {
                ScanAt=Time.time+1f; var next=new List<Part>(); var total=0;
                var all=new List<Renderer>(player.GetComponentsInChildren<Renderer>(true));
                // Skinned renderers sort first, so the body claims the part and vertex budgets
                // before attached static meshes do.
                all.Sort((a,b)=>(a is SkinnedMeshRenderer ? 0:1).CompareTo(b is SkinnedMeshRenderer ? 0:1));
                foreach(var r in all)
                {
                    if(next.Count>=24)break;
                    if(!r.enabled || !r.gameObject.activeInHierarchy) continue;
                    var m=r is SkinnedMeshRenderer s?s.sharedMesh:r.GetComponent<MeshFilter>()?.sharedMesh;
                    // A mesh over 75000 vertices is skipped, and the running total stays within
                    // 150000. With meshes of 60000, 60000 and 40000, the third is skipped because
                    // the total would reach 160000, but a later 30000 mesh still fits.
                    if(m && m.vertexCount<=75000 && total+m.vertexCount <= 150000){total+=m.vertexCount;next.Add(new Part{Source=r,Original=m});}
                }
                // The lists are compared by position, so a reordering also counts as a change, and
                // the log line fires only on a change.
                var changed=next.Count!=Parts.Count; if(!changed) for(var i=0;i<Parts.Count;i++) if(Parts[i].Source!=next[i].Source || Parts[i].Original!=next[i].Original){changed=true;break;}
                if(changed){Parts.Clear(); Plugin.Log.LogInfo("Jotunn aura: "+next.Count+" mesh parts, "+total+" vertices"); Parts.AddRange(next);}
            }
            // The buffer is cleared on every call, so draws from earlier frames never pile up.
            Buffer.Clear();
            // Momentum sets the opacity between .48 and .8 of the intensity. For example,
            // intensity 1 and momentum .5 give .64.
            JotunnPresentation.Color(Material,Mathf.Clamp01(intensity)*Mathf.Lerp(.48f,.8f,momentum));
            var pivot=player.transform.position;
            Material.SetVector("_AuraPivot",new Vector4(pivot.x,pivot.y,pivot.z,0));
            Material.SetVector("_AuraScale",new Vector4(scale.x,scale.y,scale.z,0));
            foreach(var part in Parts)
            {
                if(!part.Source || !part.Source.enabled || !part.Source.gameObject.activeInHierarchy) continue;
                for(var i=0;i<Mathf.Min(part.Original.subMeshCount,12);i++)
                {
                    // Each submesh, up to 12, is drawn with both shader passes 0 and 1.
                    Buffer.DrawRenderer(part.Source,Material,i,0);
                    Buffer.DrawRenderer(part.Source,Material,i,1);
                }
            }
        }
        catch(Exception e){Clear();Failed=true;Plugin.Log.LogWarning("Jotunn body disabled until reset: "+e.Message);}
    }
    internal static void Clear()
    {
        // The buffer is detached from its camera before it is released. ScanAt is reset to zero,
        // so the next Tick rescans at once.
        if(Buffer!=null){if(Camera)Camera.RemoveCommandBuffer(CameraEvent.AfterForwardOpaque,Buffer);Buffer.Release();}
        Parts.Clear(); if(Material)UnityEngine.Object.Destroy(Material); Material=null;Camera=null;Buffer=null;ScanAt=0;Failed=false;
    }
}

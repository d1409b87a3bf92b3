/*
 * Stand-in for the game's soft asset references (not the game): an asset ID names a prefab that is loaded on
 * request. The host registers the prefabs that references may name; a load completes at once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SoftReferenceableAssets
{
    public struct AssetID : IEquatable<AssetID>
    {
        internal Guid id;
        public bool IsValid => id != Guid.Empty;
        /// <summary>Reads an ID written as 32 hexadecimal digits.</summary>
        public static bool TryParse(string text, out AssetID assetID) { bool ok = Guid.TryParseExact(text ?? "", "N", out Guid g); assetID = new AssetID { id = ok ? g : Guid.Empty }; return ok; }
        public bool Equals(AssetID other) => id == other.id;
        public override bool Equals(object obj) => obj is AssetID a && Equals(a);
        public override int GetHashCode() => id.GetHashCode();
        public override string ToString() => id.ToString("N");
    }

    /// <summary>Stand-in only: the assets that soft references can load, by ID.</summary>
    public static class AssetRegistry
    {
        static readonly Dictionary<AssetID, UnityEngine.Object> assets = new Dictionary<AssetID, UnityEngine.Object>();
        public static AssetID Register(UnityEngine.Object asset) { var id = new AssetID { id = Guid.NewGuid() }; assets[id] = asset; return id; }
        internal static UnityEngine.Object Get(AssetID id) => assets.TryGetValue(id, out var a) ? a : null;
    }

    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public AssetID m_assetID;
        bool loaded;
        public SoftReference(AssetID assetID) { m_assetID = assetID; loaded = false; }
        public bool IsValid => m_assetID.IsValid && AssetRegistry.Get(m_assetID) is T;
        public bool IsLoaded => loaded;
        public bool IsLoading => false;
        public T Asset => loaded ? AssetRegistry.Get(m_assetID) as T : null;
        public void Load() => loaded = IsValid;
        public void LoadAsync() => loaded = IsValid;
        public void Release() => loaded = false;
    }
}

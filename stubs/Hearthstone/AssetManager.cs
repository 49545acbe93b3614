// Stand-in for the Hearthstone client's asset manager (Blizzard.T5.AssetManager: AssetLoader,
// AssetHandle, AssetReference, AssetLoadingOptions), written for this project. Assets are the
// object trees and textures that ClientAssets makes by asset string; a loaded prefab is one kept, inactive
// copy that lasts, and instantiating makes a new tree in the scene. The loader's object also
// finishes the widget loads asked for since the last frame.
using System;
using UnityEngine;

namespace Blizzard.T5.AssetManager
{
    [Flags]
    public enum AssetLoadingOptions
    {
        None = 0,
        IgnorePrefabPosition = 2,
    }

    /// <summary>An asset by its string, "Name.prefab:guid".</summary>
    public class AssetReference
    {
        public readonly string AssetString;

        public AssetReference(string assetString)
        {
            AssetString = assetString;
        }

        public static explicit operator AssetReference(string assetString) => new AssetReference(assetString);

        public override string ToString() => AssetString;
    }

    /// <summary>A loaded asset, held as long as the handle is.</summary>
    public class AssetHandle<T> : IDisposable where T : UnityEngine.Object
    {
        private T m_asset;

        internal AssetHandle(T asset)
        {
            m_asset = asset;
        }

        public T Asset => m_asset;

        public void Dispose()
        {
            m_asset = null;
        }
    }

    public partial class AssetLoader : MonoBehaviour
    {
        private static AssetLoader s_instance;

        public static AssetLoader Get() => s_instance;

        private void Awake()
        {
            s_instance = this;
        }

        private void Update()
        {
            Hearthstone.UI.WidgetInstance.LoadPending();
        }

        /// <summary>The asset, or null when there is no asset of that string (or it is not a
        /// T).</summary>
        public AssetHandle<T> LoadAsset<T>(AssetReference assetRef, AssetLoadingOptions options = AssetLoadingOptions.None) where T : UnityEngine.Object
        {
            if (typeof(Texture).IsAssignableFrom(typeof(T)))
            {
                var texture = ClientAssets.Texture(assetRef?.AssetString) as T;
                return texture == null ? null : new AssetHandle<T>(texture);
            }
            var asset = ClientAssets.Prefab(assetRef?.AssetString) as T;
            return asset == null ? null : new AssetHandle<T>(asset);
        }

        /// <summary>A new copy of the prefab in the scene, its root at the origin (where every
        /// prefab's root stands, so ignoring its position changes nothing); null when there is no
        /// such asset.</summary>
        public GameObject InstantiatePrefab(string assetString, AssetLoadingOptions options = AssetLoadingOptions.None)
        {
            var go = ClientAssets.Build(assetString);
            if (go == null) return null;
            go.SetActive(true);
            return go;
        }
    }
}

// Stand-in for Unity packages the plug-in uses: Addressables (UnityEngine.AddressableAssets,
// UnityEngine.ResourceManagement), uGUI (UnityEngine.UI, UnityEngine.EventSystems), the Input System
// (UnityEngine.InputSystem) and TextMeshPro (TMPro). Plain data holders.
using System;
using System.Collections.Generic;

namespace UnityEngine.AddressableAssets
{
    public class AssetReference
    {
        public string AssetGUID { get; }
        public AssetReference() { }
        public AssetReference(string guid) { AssetGUID = guid; }
        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(AssetGUID);
    }
    /// <summary>Assets by key: what a test or the example registers, or nothing (a null result).</summary>
    public static class Addressables
    {
        public static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();
        /// <summary>
        /// Unlike Unity's Addressables, nothing loads from a catalog: the handle is complete at
        /// once and holds the registered asset, or null for an unknown or null key.
        /// </summary>
        public static ResourceManagement.AsyncOperations.AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object =>
            new ResourceManagement.AsyncOperations.AsyncOperationHandle<T>(key != null && Assets.TryGetValue(key.ToString(), out Object a) ? a as T : null);
    }
}
namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator { }
}
namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }
    public struct AsyncOperationHandle<T>
    {
        public T Result { get; }
        public AsyncOperationStatus Status => Result != null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
        public AsyncOperationHandle(T result) { Result = result; }
        public T WaitForCompletion() => Result;
    }
}
namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
    }
    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
        public float fillAmount { get; set; } = 1f;
    }
    public class Button : EventSystems.UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }
    public class LayoutGroup : EventSystems.UIBehaviour { }
    public class ContentSizeFitter : EventSystems.UIBehaviour { }
    public static class LayoutRebuilder
    {
        /// <summary>
        /// Empty body: layout is never recalculated here, whereas Unity rebuilds the layout under
        /// the root at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
    public class Text : Graphic
    {
        public string text { get; set; }
        public int fontSize { get; set; }
    }
}
namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
    public class EventTrigger : MonoBehaviour
    {
        public class Entry { }
        public List<Entry> triggers { get; set; } = new List<Entry>();
    }
}
namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public string name { get; set; }
    }
}
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public class Canvas : Behaviour
    {
        public Camera worldCamera { get; set; }
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }
    public class CanvasRenderer : Component { }
}
namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text;
    }
}

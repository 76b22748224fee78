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
    }
}
namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator { }
}
namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }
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
    public class Text : Graphic
    {
        public string text { get; set; }
        public int fontSize { get; set; }
    }
}
namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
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

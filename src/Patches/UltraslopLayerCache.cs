/*
 * Three data-only components that store text, force-off, sprite, color and interactable values
 * together with a modifiedByUltraslop flag. Nothing here reads or writes them. Interactable flags
 * start as true and the color starts as white.
 */
using UnityEngine;

namespace UltraSlop.Patches
{
    public class UltraslopLayerCache : MonoBehaviour
    {
        public string originalText;
        public bool modifiedByUltraslop;
        public bool originalInteractable = true;
    }

    public class UltraslopLevelPanelCache : MonoBehaviour
    {
        public bool originalForceOff;
        public string originalText;
        public Sprite originalSprite;
        public Color originalColor = Color.white;
        public bool modifiedByUltraslop;
    }

    public class UltraslopActCache : MonoBehaviour
    {
        public string originalText;
        public bool originalForceOff;
        public bool modifiedByUltraslop;
        public bool originalInteractable = true;
    }
}

// Stand-in for the Hearthstone client's small UI helpers (GameLayer, LayerUtils, CameraUtils,
// OverlayUI, CanvasAnchor, CanvasScaleMode, UniversalInputManager, AnimationUtil, UberTextMgr,
// GameUtils), written for this project. Layers are Unity layer numbers; a camera draws the
// layers in its culling mask.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public enum GameLayer
{
    Default = 0,
    UI = 5,
    // The top bar's layer, drawn by its own camera over everything.
    CameraMask = 23,
}

public static class LayerUtils
{
    /// <summary>The object and everything under it onto the layer, except objects on the
    /// ignored layer.</summary>
    public static void SetLayer(GameObject go, int layer, int? ignoreLayer = null)
    {
        if (go == null) return;
        foreach (var t in go.GetComponentsInChildren<Transform>(true))
        {
            if (ignoreLayer.HasValue && t.gameObject.layer == ignoreLayer.Value) continue;
            t.gameObject.layer = layer;
        }
    }

    public static void SetLayer(GameObject go, GameLayer layer, int? ignoreLayer = null)
    {
        SetLayer(go, (int)layer, ignoreLayer);
    }
}

public static class CameraUtils
{
    /// <summary>The first enabled camera (by depth) that draws the layer.</summary>
    public static Camera FindFirstByLayer(int layer)
    {
        foreach (var camera in Camera.allCameras)
        {
            if ((camera.cullingMask & (1 << layer)) != 0) return camera;
        }
        return null;
    }

    public static Camera FindFirstByLayer(GameLayer layer) => FindFirstByLayer((int)layer);

    /// <summary>A collider covering the camera's whole view, just behind the object it is
    /// made for (worldOffset further from the camera), so that clicks that miss the object land
    /// on it instead of the scene behind.</summary>
    public static GameObject CreateInputBlocker(Camera camera, string name, Component parent, Component relative, float worldOffset = 0f)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent.transform, false);
        var box = go.AddComponent<BoxCollider>();
        if (camera == null) return go;
        var at = relative != null ? relative.transform.position : camera.transform.position + camera.transform.forward * camera.nearClipPlane;
        var depth = Vector3.Dot(at - camera.transform.position, camera.transform.forward) + worldOffset;
        var centre = camera.ViewportToWorldPoint(new Vector3(0.5f, 0.5f, depth));
        var corner = camera.ViewportToWorldPoint(new Vector3(1f, 1f, depth));
        go.transform.position = centre;
        go.transform.rotation = camera.transform.rotation;
        var span = go.transform.InverseTransformVector(corner - centre);
        box.size = new Vector3(Mathf.Abs(span.x) * 2f, Mathf.Abs(span.y) * 2f, 0.01f);
        return go;
    }
}

public enum CanvasAnchor
{
    CENTER,
}

public enum CanvasScaleMode
{
    HEIGHT,
    WIDTH,
}

/// <summary>The overlay over the scene: objects added to it stand at an anchor of the screen
/// (its centre) in front of its camera.</summary>
public partial class OverlayUI : MonoBehaviour
{
    private static OverlayUI s_instance;
    private readonly Dictionary<CanvasAnchor, Transform> m_anchors = new Dictionary<CanvasAnchor, Transform>();

    public Camera m_UICamera;

    public static OverlayUI Get() => s_instance;

    private void Awake()
    {
        s_instance = this;
    }

    private Transform Anchor(CanvasAnchor anchor)
    {
        if (m_anchors.TryGetValue(anchor, out var t) && t != null) return t;
        t = new GameObject("Anchor_" + anchor) { layer = gameObject.layer }.transform;
        t.SetParent(transform, false);
        if (m_UICamera != null)
        {
            t.position = m_UICamera.ViewportToWorldPoint(new Vector3(0.5f, 0.5f, (m_UICamera.nearClipPlane + m_UICamera.farClipPlane) / 2f));
        }
        m_anchors[anchor] = t;
        return t;
    }

    public void AddGameObject(GameObject go, CanvasAnchor anchor = CanvasAnchor.CENTER, bool destroyOnSceneLoad = false,
        CanvasScaleMode scaleMode = CanvasScaleMode.HEIGHT)
    {
        if (go == null) return;
        go.transform.SetParent(Anchor(anchor), false);
        LayerUtils.SetLayer(go, gameObject.layer);
    }
}

/// <summary>The client's mouse handling: each frame the mouse is cast from each camera (the
/// top one first) onto the colliders of the layers it draws; the nearest collider hit takes the
/// mouse, and if it is a clickable element it hears the mouse come over it and leave, and a press and a release on it (a release counts
/// only over the element that was pressed). While a game dialog has the input, only the
/// overlay's layer takes the mouse.</summary>
public partial class UniversalInputManager : MonoBehaviour
{
    private static UniversalInputManager s_instance;
    private bool m_gameDialogActive;
    private PegUIElement m_mouseOver;
    private PegUIElement m_pressed;

    public static UniversalInputManager Get() => s_instance;

    private void Awake()
    {
        s_instance = this;
    }

    public void SetGameDialogActive(bool active)
    {
        m_gameDialogActive = active;
    }

    private void Update()
    {
        UpdateMouse();
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void UpdateMouse()
    {
        var hit = ElementUnderMouse();
        if (hit != m_mouseOver)
        {
            var left = m_mouseOver;
            m_mouseOver = hit;
            if (left != null) left.Out();
            if (hit != null) hit.Over();
        }
        if (Input.GetMouseButtonDown(0))
        {
            m_pressed = hit;
            if (hit != null) hit.MousePress();
        }
        if (Input.GetMouseButtonUp(0))
        {
            var pressed = m_pressed;
            m_pressed = null;
            if (pressed != null && pressed == hit) hit.MouseRelease();
        }
    }

    public PegUIElement GetMouseOver() => m_mouseOver;

    private PegUIElement ElementUnderMouse()
    {
        var cameras = Camera.allCameras;
        for (int i = cameras.Length - 1; i >= 0; i--)
        {
            var camera = cameras[i];
            var mask = camera.cullingMask;
            if (m_gameDialogActive) mask &= 1 << (int)GameLayer.UI;
            if (mask == 0) continue;
            var ray = camera.ScreenPointToRay(Input.mousePosition);
            // The nearest collider takes the mouse, whether or not it is clickable: a panel's
            // backing keeps the clicks from what lies behind it.
            BoxCollider best = null;
            var nearest = float.MaxValue;
            foreach (var box in FindObjectsOfType<BoxCollider>())
            {
                if (!box.enabled || (mask & (1 << box.gameObject.layer)) == 0) continue;
                if (Hit(box, ray, out var distance) && distance < nearest)
                {
                    nearest = distance;
                    best = box;
                }
            }
            if (best == null) continue;
            var element = best.GetComponent<PegUIElement>();
            return element != null && element.isActiveAndEnabled ? element : null;
        }
        return null;
    }

    // The ray against the box in the box's own space, where it is axis-aligned; the distance is
    // along the world ray.
    private static bool Hit(BoxCollider box, Ray ray, out float distance)
    {
        distance = 0f;
        var t = box.transform;
        // A box scaled to nothing has no inverse and nothing to hit.
        if (t.localToWorldMatrix.determinant == 0f) return false;
        var origin = t.InverseTransformPoint(ray.origin) - box.center;
        var direction = t.InverseTransformPoint(ray.origin + ray.direction) - box.center - origin;
        var half = box.size / 2f;
        float near = float.MinValue, far = float.MaxValue;
        for (int axis = 0; axis < 3; axis++)
        {
            float o = origin[axis], d = direction[axis], h = half[axis];
            if (Mathf.Abs(d) < 1e-8f)
            {
                if (o < -h || o > h) return false;
                continue;
            }
            float a = (-h - o) / d, b = (h - o) / d;
            if (a > b) { var swap = a; a = b; b = swap; }
            near = Mathf.Max(near, a);
            far = Mathf.Min(far, b);
            if (near > far) return false;
        }
        if (far < 0f) return false;
        distance = Mathf.Max(0f, near);
        return true;
    }
}

public static class AnimationUtil
{
    /// <summary>Scales the object from the start size up to the punch and back down to its
    /// final size over a quarter of a second of real time.</summary>
    public static void ShowWithPunch(GameObject go, Vector3 startScale, Vector3 punchScale, Vector3 afterPunchScale,
        string callbackName = "", bool noFade = false, GameObject callbackGameObject = null, object callbackData = null,
        Action<object> callback = null)
    {
        if (go == null) return;
        go.SetActive(true);
        go.transform.localScale = startScale;
        var runner = go.GetComponent<PunchScale>() ?? go.AddComponent<PunchScale>();
        runner.Play(startScale, punchScale, afterPunchScale);
    }

    private sealed class PunchScale : MonoBehaviour
    {
        public void Play(Vector3 start, Vector3 punch, Vector3 end)
        {
            StopAllCoroutines();
            StartCoroutine(Run(start, punch, end));
        }

        private IEnumerator Run(Vector3 start, Vector3 punch, Vector3 end)
        {
            const float up = 0.15f, down = 0.1f;
            for (float t = 0f; t < up; t += Time.unscaledDeltaTime)
            {
                transform.localScale = Vector3.Lerp(start, punch, t / up);
                yield return null;
            }
            for (float t = 0f; t < down; t += Time.unscaledDeltaTime)
            {
                transform.localScale = Vector3.Lerp(punch, end, t / down);
                yield return null;
            }
            transform.localScale = end;
        }
    }
}

/// <summary>The fonts the client's texts use.</summary>
public partial class UberTextMgr : MonoBehaviour
{
    private static UberTextMgr s_instance;

    public Font m_FranklinGothicFont;

    public static UberTextMgr Get() => s_instance;

    private void Awake()
    {
        s_instance = this;
        if (m_FranklinGothicFont == null) m_FranklinGothicFont = new Font("FranklinGothic");
    }
}

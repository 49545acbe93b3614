// Stand-in for the Hearthstone client's scroll lists and sliders (UIBScrollable,
// UIBScrollableItem, ScrollbarControl), written for this project. A scrollable moves its scroll
// object up (+Z) by its value (0 at the top, 1 at the end) times how far its active items reach
// below its bounds. The mouse wheel scrolls the scrollable whose bounds the mouse is over, as
// seen by the camera that draws it.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class UIBScrollable : MonoBehaviour
{
    public enum ScrollWheelMode
    {
        SCALED_TO_HEIGHT,
        FIXED_AMOUNT,
    }

    public BoxCollider m_ScrollBounds;
    public GameObject m_ScrollObject;
    public ScrollWheelMode m_ScrollWheelMode = ScrollWheelMode.SCALED_TO_HEIGHT;
    // Fixed: world units per wheel step (a step reads 0.1, as Unity's scroll-wheel axis does);
    // scaled: a share of the whole length per step.
    public float m_ScrollWheelAmount = 0.1f;

    private float m_ScrollValue;
    private Vector3 m_ScrollObjectHome;
    private bool m_HomeKnown;
    private float m_AppliedOffset;

    public GameObject ScrollObject => m_ScrollObject;

    public float ScrollValue => m_ScrollValue;

    private void Awake()
    {
        KnowHome();
    }

    private void KnowHome()
    {
        if (m_HomeKnown || m_ScrollObject == null) return;
        m_ScrollObjectHome = m_ScrollObject.transform.localPosition;
        m_HomeKnown = true;
    }

    private void Update()
    {
        if (m_ScrollBounds == null) return;
        var wheel = Input.mouseScrollDelta.y;
        if (wheel == 0f || !MouseOver()) return;
        // Wheel forward (up) scrolls toward the top.
        var axis = wheel * 0.1f;
        float amount;
        if (m_ScrollWheelMode == ScrollWheelMode.FIXED_AMOUNT)
        {
            var total = GetTotalWorldScrollHeight();
            if (total <= 0f) return;
            amount = -axis * m_ScrollWheelAmount / total;
        }
        else
        {
            amount = -axis * m_ScrollWheelAmount * 10f;
        }
        AddScroll(amount);
    }

    private bool MouseOver()
    {
        var camera = CameraUtils.FindFirstByLayer(gameObject.layer);
        if (camera == null) return false;
        var ray = camera.ScreenPointToRay(Input.mousePosition);
        var bounds = m_ScrollBounds.bounds;
        var plane = new Plane(Vector3.up, bounds.center);
        if (!plane.Raycast(ray, out var hit)) return false;
        var at = ray.GetPoint(hit);
        return at.x >= bounds.min.x && at.x <= bounds.max.x && at.z >= bounds.min.z && at.z <= bounds.max.z;
    }

    /// <summary>One wheel step's change of the value.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddScroll(float amount)
    {
        SetScrollImmediate(m_ScrollValue + amount);
    }

    public void SetScrollImmediate(float value)
    {
        m_ScrollValue = Mathf.Clamp01(value);
        UpdateScroll();
    }

    /// <summary>Puts the scroll object where the value says, for the items as they are now.</summary>
    public void UpdateScroll()
    {
        KnowHome();
        if (m_ScrollObject == null) return;
        m_AppliedOffset = m_ScrollValue * GetTotalWorldScrollHeight();
        var parent = m_ScrollObject.transform.parent;
        var up = parent != null ? parent.InverseTransformVector(Vector3.forward) : Vector3.forward;
        m_ScrollObject.transform.localPosition = m_ScrollObjectHome + up * m_AppliedOffset;
    }

    public void StopScroll()
    {
        // Scrolls here are applied at once; there is no glide to stop.
    }

    // How far the items reach below the bounds with the list at its top, in world units.
    private float GetTotalWorldScrollHeight()
    {
        if (m_ScrollBounds == null || m_ScrollObject == null) return 0f;
        var found = false;
        float lowest = 0f;
        foreach (var item in m_ScrollObject.GetComponentsInChildren<UIBScrollableItem>(true))
        {
            if (!item.IsActive()) continue;
            Vector3 min = default, max = default;
            item.GetWorldBounds(ref min, ref max);
            var low = Mathf.Min(min.z, max.z);
            lowest = found ? Mathf.Min(lowest, low) : low;
            found = true;
        }
        if (!found) return 0f;
        // The items stand where the current offset put them: taken back to the top.
        lowest -= m_AppliedOffset;
        return Mathf.Max(0f, m_ScrollBounds.bounds.min.z - lowest);
    }
}

public partial class UIBScrollableItem : MonoBehaviour
{
    public enum ActiveState
    {
        Active,
        Inactive,
    }

    public enum BoundsMode
    {
        Fixed,
    }

    public ActiveState m_active = ActiveState.Active;
    public BoundsMode m_boundsMode = BoundsMode.Fixed;
    public Vector3 m_offset = Vector3.zero;
    public Vector3 m_size = Vector3.one;

    public bool IsActive()
    {
        return m_active == ActiveState.Active;
    }

    /// <summary>The item's box in world space: its fixed box about the offset.</summary>
    public void GetWorldBounds(ref Vector3 min, ref Vector3 max)
    {
        var bounds = new Bounds(transform.TransformPoint(m_offset), Vector3.zero);
        var half = m_size / 2f;
        for (var c = 0; c < 8; c++)
        {
            var corner = m_offset + new Vector3((c & 1) == 0 ? -half.x : half.x, (c & 2) == 0 ? -half.y : half.y,
                (c & 4) == 0 ? -half.z : half.z);
            bounds.Encapsulate(transform.TransformPoint(corner));
        }
        min = bounds.min;
        max = bounds.max;
    }
}

/// <summary>A slider: its thumb along the track gives a value from 0 to 1.</summary>
public partial class ScrollbarControl : MonoBehaviour
{
    public PegUIElement m_Thumb;
    public Transform m_LeftBone;
    public Transform m_RightBone;

    private float m_value;
    private Action<float> m_updateHandler;
    private Action m_finishHandler;
    private bool m_dragging;

    public float GetValue() => m_value;

    public void SetValue(float value)
    {
        m_value = Mathf.Clamp01(value);
        PlaceThumb();
    }

    public void SetUpdateHandler(Action<float> handler)
    {
        m_updateHandler = handler;
    }

    public void SetFinishHandler(Action handler)
    {
        m_finishHandler = handler;
    }

    private void PlaceThumb()
    {
        if (m_Thumb == null || m_LeftBone == null || m_RightBone == null) return;
        m_Thumb.transform.position = Vector3.Lerp(m_LeftBone.position, m_RightBone.position, m_value);
    }

    /// <summary>As the client's slider: a press on the thumb takes it, it follows the mouse
    /// along the track (the update handler hears each value), and letting go finishes.</summary>
    private void Update()
    {
        if (Input.GetMouseButtonDown(0) && m_Thumb != null && UniversalInputManager.Get()?.GetMouseOver() == m_Thumb) m_dragging = true;
        if (!m_dragging) return;
        var camera = CameraUtils.FindFirstByLayer(gameObject.layer);
        if (camera != null && m_LeftBone != null && m_RightBone != null)
        {
            Vector2 left = camera.WorldToScreenPoint(m_LeftBone.position);
            Vector2 along = (Vector2)camera.WorldToScreenPoint(m_RightBone.position) - left;
            if (along.sqrMagnitude > 0f)
            {
                SetValue(Vector2.Dot((Vector2)Input.mousePosition - left, along) / along.sqrMagnitude);
                m_updateHandler?.Invoke(m_value);
            }
        }
        if (Input.GetMouseButton(0)) return;
        m_dragging = false;
        m_finishHandler?.Invoke();
    }
}

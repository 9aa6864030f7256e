using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace OdinsReclaim;

/// Lets the player drag a UI element around; says where it was left.
internal class DragMover : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    /// Called with the new anchored position when a drag ends.
    public Action<Vector2> Moved;

    /// A drag is not a click on the button underneath.
    public void OnBeginDrag(PointerEventData eventData)
    {
        eventData.eligibleForClick = false;
    }

    public void OnDrag(PointerEventData eventData)
    {
        ((RectTransform)transform).anchoredPosition += eventData.delta;
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        Moved?.Invoke(((RectTransform)transform).anchoredPosition);
    }
}

using UnityEngine;
using UnityEngine.EventSystems;

namespace BrineTix {
/// <summary>Pure pointer target for the lobby's roster chips: unless it carries an item index or a slot, it gives up the
/// potential drag so a press is routed as a click.</summary>
public sealed class RosterPointerTarget : MonoBehaviour,
        IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler {
    public int heroUid = -1, itemIndex = -1, slot = -1;
    public void OnInitializePotentialDrag(PointerEventData data) {
        // Dropping pointerDrag cancels the drag, so the press ends as a click. Chips with a slot
        // or item index keep it.
        if (slot < 0 && itemIndex < 0) data.pointerDrag = null;
    }
    // A drag that does begin is no longer treated as a click.
    public void OnBeginDrag(PointerEventData data) => data.eligibleForClick = false;
    /// <summary>
    /// These empty handlers still make this object the drag receiver, so drags are not passed up to
    /// a parent.
    /// </summary>
    public void OnDrag(PointerEventData data) { }
    public void OnEndDrag(PointerEventData data) { }
}}

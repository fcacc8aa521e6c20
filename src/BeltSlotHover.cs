/*
 * Attached to each belt cell's drag handler, it passes pointer hover and drag end, tagged with the
 * cell's slot number, to BeltUI.
 */
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using HarmonyLib;

namespace UtilityBelt
{
    public sealed class BeltSlotHover : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IEndDragHandler
    {
        public int Slot;
        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData) { BeltUI.Hover(Slot); }
        public void OnEndDrag(UnityEngine.EventSystems.PointerEventData eventData) { BeltUI.EndSlotDrag(eventData); }
    }
}

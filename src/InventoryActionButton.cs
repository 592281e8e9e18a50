/*
 * Routes left clicks on inventory toolbar buttons to static InventoryTweaksPlugin actions, chosen
 * by each button's Command value. Keyboard submit does nothing, and a click acts only when the
 * press began on this button and was released inside its rectangle. FilterPrefab matters only for
 * the pickup-filter removal command.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace InventoryTweaks;

public enum InventoryButtonAction
{
	Combine,
	TogglePlacement,
	ToggleAutomaticCombine,
	ResetPins,
	RemovePickupFilter,
	TogglePickupFilterVisibility,
	TogglePinnedSlotBorder,
	ToggleNearbyStorageMode
}

public sealed class InventoryActionButton : Button
{
	public InventoryButtonAction Command;
	public string FilterPrefab;

	// Keep Space and Enter available for inventory toolbar navigation and item use.
	public override void OnSubmit(BaseEventData eventData)
	{
	}

	public override void OnPointerClick(PointerEventData eventData)
	{
		// The release point is tested against this button's own rectangle using the press camera,
		// so pressing here and dragging off before releasing cancels the action.
		if (!IsActive() || !IsInteractable() || eventData == null || eventData.button != PointerEventData.InputButton.Left ||
			eventData.pointerPress != gameObject || !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)transform, eventData.position,
				eventData.pressEventCamera))
		{
			return;
		}
		switch (Command)
		{
		case InventoryButtonAction.Combine:
			InventoryTweaksPlugin.Combine();
			break;
		case InventoryButtonAction.TogglePlacement:
			InventoryTweaksPlugin.ToggleMode();
			break;
		case InventoryButtonAction.ToggleAutomaticCombine:
			InventoryTweaksPlugin.ToggleAutomaticCombine();
			break;
		case InventoryButtonAction.ResetPins:
			InventoryTweaksPlugin.ResetPins();
			break;
		case InventoryButtonAction.RemovePickupFilter:
			InventoryTweaksPlugin.RemovePickupFilter(FilterPrefab);
			break;
		case InventoryButtonAction.TogglePickupFilterVisibility:
			InventoryTweaksPlugin.TogglePickupFilterVisibility();
			break;
		case InventoryButtonAction.TogglePinnedSlotBorder:
			InventoryTweaksPlugin.TogglePinnedSlotBorder();
			break;
		case InventoryButtonAction.ToggleNearbyStorageMode:
			InventoryTweaksPlugin.ToggleNearbyStorageMode();
			break;
		}
		// Runs after every Command value, including one that no case matches, so the event is
		// marked used either way.
		eventData.Use();
	}
}

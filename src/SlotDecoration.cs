/*
 * Adds overlays to one inventory slot: a gold border, a padlock icon and an exclamation-style
 * mismatch mark, plus a middle-click hook on the slot. Initialize must run first. It builds all
 * three overlays hidden under the slot element and subscribes to the slot's middle click.
 * SetPinned and SetMismatch then show or hide them. OnDestroy unsubscribes and removes the
 * overlays. A middle click pins the slot, or drops and filters it when Control is held.
 */
using UnityEngine;
using UnityEngine.UI;

namespace InventoryTweaks;

public sealed class SlotDecoration : MonoBehaviour
{
	private InventoryElement element;
	private UIInputHandler handler;
	private GameObject marker;
	private GameObject frame;
	private GameObject mismatchMarker;

	/// <summary>
	/// Call once only: each call builds a fresh set of overlays and adds another middle-click
	/// subscription, but OnDestroy removes only the last one.
	/// </summary>
	public void Initialize(InventoryElement target)
	{
		element = target;
		// Passing true also searches inactive children. If no handler is found, middle clicks on
		// this slot do nothing.
		handler = target.GetComponentInChildren<UIInputHandler>(true);
		if (handler)
		{
			handler.m_onMiddleClick += OnMiddleClick;
		}
		frame = new GameObject("InventoryTweaks_PinnedFrame", typeof(RectTransform));
		frame.transform.SetParent(target.transform, false);
		RectTransform frameRect = (RectTransform)frame.transform;
		frameRect.anchorMin = Vector2.zero;
		frameRect.anchorMax = Vector2.one;
		// The frame is inset 1.5 units on every side. Each edge is a 1.5-unit strip; for example,
		// Top stretches across the frame's top with offsetMin y of -1.5.
		frameRect.offsetMin = new Vector2(1.5f, 1.5f);
		frameRect.offsetMax = new Vector2(-1.5f, -1.5f);
		Color frameColor = new Color(1, 0.82f, 0.18f, 0.9f);
		AddFrameEdge("Top", new Vector2(0, 1), Vector2.one, new Vector2(0, -1.5f), Vector2.zero, frameColor);
		AddFrameEdge("Bottom", Vector2.zero, new Vector2(1, 0), Vector2.zero, new Vector2(0, 1.5f), frameColor);
		AddFrameEdge("Left", Vector2.zero, new Vector2(0, 1), Vector2.zero, new Vector2(1.5f, 0), frameColor);
		AddFrameEdge("Right", new Vector2(1, 0), Vector2.one, new Vector2(-1.5f, 0), Vector2.zero, frameColor);
		frame.SetActive(false);
		marker = new GameObject("InventoryTweaks_Lock", typeof(RectTransform));
		marker.transform.SetParent(target.transform, false);
		RectTransform rect = (RectTransform)marker.transform;
		// The lock is pinned to the slot's top centre, 4 units down, in a 12x14 box.
		rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 1);
		rect.anchoredPosition = new Vector2(0, -4);
		rect.sizeDelta = new Vector2(12, 14);
		Color steel = new Color(1, 0.78f, 0.28f, 0.95f);
		// Parts are placed from the marker's bottom-left corner. The 10x7 body sits at the bottom,
		// the 2x5 shackle sides rise from y 7, and the top bar at y 11 closes the shackle, using
		// 13 of the 14 units of height.
		AddPart("Body", 1, 0, 10, 7, steel);
		AddPart("Left", 3, 7, 2, 5, steel);
		AddPart("Right", 7, 7, 2, 5, steel);
		AddPart("Top", 3, 11, 6, 2, steel);
		AddPart("Hole", 5, 2, 2, 3, new Color(0.2f, 0.15f, 0.1f, 1));
		marker.SetActive(false);
		mismatchMarker = new GameObject("InventoryTweaks_PinMismatch", typeof(RectTransform));
		mismatchMarker.transform.SetParent(target.transform, false);
		RectTransform mismatchRect = (RectTransform)mismatchMarker.transform;
		// This mark sits 4 units in from the slot's bottom-left corner and is sized like the lock.
		mismatchRect.anchorMax = mismatchRect.anchorMin = mismatchRect.pivot = new Vector2(0, 0);
		mismatchRect.anchoredPosition = new Vector2(4, 4);
		mismatchRect.sizeDelta = rect.sizeDelta;
		Color mismatchColor = new Color(1, 0.82f, 0.18f, 0.95f);
		// An 8-tall stem above a 3x3 dot, both 3 wide at x 4.5, so their centre is at x 6, the
		// middle of the 12-wide box.
		AddPartTo(mismatchMarker.transform, "Stem", 4.5f, 5, 3, 8, mismatchColor);
		AddPartTo(mismatchMarker.transform, "Dot", 4.5f, 0, 3, 3, mismatchColor);
		mismatchMarker.SetActive(false);
	}

	private void AddFrameEdge(string edgeName, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax, Color color)
	{
		GameObject edge = new GameObject(edgeName, typeof(RectTransform), typeof(Image));
		edge.transform.SetParent(frame.transform, false);
		RectTransform rect = (RectTransform)edge.transform;
		rect.anchorMin = anchorMin;
		rect.anchorMax = anchorMax;
		rect.offsetMin = offsetMin;
		rect.offsetMax = offsetMax;
		Image image = edge.GetComponent<Image>();
		image.color = color;
		// Overlays are not raycast targets, so clicks pass through to the slot underneath.
		image.raycastTarget = false;
	}

	private void AddPart(string partName, float x, float y, float width, float height, Color color)
	{
		AddPartTo(marker.transform, partName, x, y, width, height, color);
	}

	private void AddPartTo(Transform parent, string partName, float x, float y, float width, float height, Color color)
	{
		GameObject part = new GameObject(partName, typeof(RectTransform), typeof(Image));
		part.transform.SetParent(parent, false);
		RectTransform rect = (RectTransform)part.transform;
		rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
		rect.anchoredPosition = new Vector2(x, y);
		rect.sizeDelta = new Vector2(width, height);
		Image image = part.GetComponent<Image>();
		image.color = color;
		image.raycastTarget = false;
	}

	internal void SetPinned(bool pinned)
	{
		// These null checks cover calls made before Initialize and after the overlays are
		// destroyed.
		if (marker)
		{
			marker.SetActive(pinned);
		}
		if (frame)
		{
			// The border also depends on the ShowPinnedSlotBorder setting, which is read at each
			// call. A changed setting therefore shows only on the next SetPinned call.
			frame.SetActive(pinned && InventoryTweaksPlugin.ShowPinnedSlotBorder.Value);
		}
	}

	internal void SetMismatch(bool mismatch)
	{
		if (mismatchMarker)
		{
			mismatchMarker.SetActive(mismatch);
		}
	}

	private void OnMiddleClick(UIInputHandler ignored)
	{
		// Either Control key switches the middle click from pin toggling to drop-and-filter. Both
		// paths pass the slot's grid position.
		if (ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl))
		{
			InventoryTweaksPlugin.DropAndFilter(element.Position.x, element.Position.y);
		}
		else
		{
			InventoryTweaksPlugin.TogglePin(element.Position.x, element.Position.y);
		}
	}

	/// <summary>
	/// The overlays are children of the slot element, not of this component, so they are destroyed
	/// explicitly. Unsubscribing stops the handler from calling into this destroyed component.
	/// </summary>
	private void OnDestroy()
	{
		if (handler)
		{
			handler.m_onMiddleClick -= OnMiddleClick;
		}
		if (marker)
		{
			Destroy(marker);
		}
		if (frame)
		{
			Destroy(frame);
		}
		if (mismatchMarker)
		{
			Destroy(mismatchMarker);
		}
	}
}

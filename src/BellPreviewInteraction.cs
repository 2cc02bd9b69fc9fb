/*
 * Exposes a bell as an interactable: pressing the interact key asks its BellStrikePreview to
 * strike, unless a linked ControllerBell makes it button-only.
 */
using UnityEngine;

namespace CalveRa;

internal sealed class BellPreviewInteraction : MonoBehaviour, Interactable, Hoverable
{
	[SerializeField] private BellStrikePreview bell;
	[SerializeField] private string displayName;
	[SerializeField] private string interactionLabel;
	[SerializeField] private ControllerBell linkedBell;

	/// <summary>
	/// True only while a ControllerBell is attached and linked.
	/// </summary>
	private bool RemoteOnly => linkedBell && linkedBell.Linked;

	public void Configure(BellStrikePreview preview, string name, string label)
	{
		bell = preview;
		displayName = name;
		interactionLabel = label;
		linkedBell = preview.GetComponent<ControllerBell>();
	}

	public float GetHoverOffset() => 0f;
	public string GetHoverName() => displayName;
	public string GetHoverText()
		=> RemoteOnly
			? $"{displayName}\nControlled by a nearby wall button"
			: $"{displayName}\n[<color=yellow><b>E</b></color>] {interactionLabel}";

	public bool Interact(Humanoid user, bool hold, bool alt)
	{
		// Held presses, non-player users and positions without private-area access return false
		// before TryStrike runs.
		return !hold && !RemoteOnly && user is Player && bell &&
			PrivateArea.CheckAccess(bell.transform.position) && bell.TryStrike();
	}

	public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

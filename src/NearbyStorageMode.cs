/*
 * Lists the two nearby storage modes the plugin switches between.
 */
namespace InventoryTweaks;

public enum NearbyStorageMode
{
	Open,
	Nearby
}

namespace Lib.Core.Data
{
	// What a URL loaded by DataManager holds (from its file extension, see DataManager.GetResourceType).
	public enum ResourceType
	{
		None,
		Text,
		Image,
		Prefab,
		Mesh,
		Audio,
		Material,
		BinaryDescriptorPack,
		UnityAssetBundle
	}
}

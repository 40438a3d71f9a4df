/*
 * Clickable descriptor that adds a grid rotation, serialized after the base class fields, so field
 * order matters.
 */
using Lib.Core.Data;
using Game.Data;

namespace Game.Descriptor
{
	public class BaseObjectDescr : ClickableDescr
	{
		public int GridRotation;

		public override void Serialize(ISerializer serializer)
		{
			base.Serialize(serializer);

			GridRotation = serializer.SerializeInt(GridRotation);
		}
	}
}

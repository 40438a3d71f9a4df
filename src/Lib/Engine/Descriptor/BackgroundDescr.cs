using Lib.Core.Data;

namespace Lib.Engine.Descriptor
{
	/// <summary>
	/// An entity descriptor with an optional background display, drawn behind the entity and padded around its area.
	/// </summary>
	public class BackgroundDescr : EntityDescr
	{
		public string BackgroundUrl;
		public Lib.Core.Data.Rect BackgroundPadding;

		public BackgroundDescr() : base()
		{
		}

		public override void Serialize(ISerializer serializer)
		{
			base.Serialize(serializer);
			BackgroundUrl = serializer.SerializeString(BackgroundUrl);
			BackgroundPadding.Val = serializer.SerializeRect(BackgroundPadding.Val);
		}
	}
}

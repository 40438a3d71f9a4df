using System.Linq;

using Lib.Engine.GameData;
using Lib.Engine.Descriptor;
using Lib.Engine.Descriptor.UI;
using Lib.Engine.Graphics.Display;

namespace Lib.Engine.Entity.UI {
    /// <summary>
    /// A text entity
    /// - Has a text field
    /// - Supports rich text / tags
    /// </summary>    
	public class Text : GroupItem {
		public Text() : base() {
			// Nothing
		}

		private string mValue = string.Empty;

		public override string Value {
			get { return mValue; }
			set {
				mValue = value;
				// Applies the text at once if the display is loaded. Otherwise OnDisplayLoad
				// applies it later.
				UpdateValue();
			}
		}
		
		public override void Construct(Descr descr) {
			base.Construct(descr);
			
			TextDescr d = descr as TextDescr;
			// Expects a TextDescr.
			Value = d.Value;
		}
		
		private void UpdateValue() {
			if (mCurrentDisplay == null) {
				return;
			}

            // Check for the '[' tag character, which marks text that uses the context.
            if (mValue.Contains('['))
            {
				Context context = CurrentContext;
				string text = context.Process(mValue);
				mCurrentDisplay.SetText(text);
			}
			else {
				mCurrentDisplay.SetText(mValue);
			}
		}

		protected override void OnDisplayLoad(GfxDisplay disp, string dispUrl) {
			base.OnDisplayLoad(disp, dispUrl);
			
			// Re-applies the value, because a Value set before the display existed returned early
			// in UpdateValue.
			UpdateValue();
		}
	}
}

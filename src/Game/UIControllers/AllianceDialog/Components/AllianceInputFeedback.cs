/*
 * Shows the result of one input check with a sprite, a label and a processing indicator. It also
 * mirrors that result as a string (none, processing, short, available or unavailable) into the
 * shared context, under this component's context path plus ".state". Awake builds that path and
 * the localized texts, so the Set methods rely on it having run first.
 */
using System.Linq;
using Lib.Core.Utils;
using Lib.Engine.Components;
using UnityEngine;
using Lib.Engine.GameData;
using Lib.Core;

namespace Game.UIControllers.AllianceDialog.Components
{
    [RequireComponent(typeof(ContextPathComponent))]
    public class AllianceInputFeedback : MonoBehaviour
    {
	[SerializeField]
	private UISprite mSprite;
	[SerializeField]
	private UILabel mLabel;
	[SerializeField]
	private UISprite mProcessing;
	[SerializeField]
	private string mShortSpriteName;
	[SerializeField]
	private string mAvailableSpriteName;
	[SerializeField]
	private string mUnavailableSpriteName;
	[SerializeField]
	private ContextPathComponent mPath;

	private string mTooShort = "[/s.too_short]";
	private string mAvailable = "[/s.available]";
	private string mUnavailable = "[/s.unavailable]";
	private string mStatePath = string.Empty;

	protected virtual void Awake() {
	  mStatePath = StringUtil.EmptyStringBuilder.Append(mPath.FullContextPath).Append(".state").ToString();
	  Context.Root[mStatePath] = "none";
	  // The label texts are resolved through the context once here, so later Set calls reuse the
	  // processed strings.
	  mTooShort = Context.Root.Process(mTooShort);
	  mAvailable = Context.Root.Process(mAvailable);
	  mUnavailable = Context.Root.Process(mUnavailable);
	}

	/// <summary>
	/// Clears everything under the component's context path, including the state entry written by
	/// the Set methods.
	/// </summary>
	protected virtual void OnDestroy() {
	  Context.Root.ClearData(mPath.FullContextPath);
	}

	/// <summary>
	/// None and processing hide the sprite and label and leave their text as it was; the other
	/// three states set both before showing them.
	/// </summary>
	public void SetNone() {
	  mSprite.enabled = false;
	  mLabel.enabled = false;
	  mProcessing.enabled = false;
	  Context.Root[mStatePath] = "none";
	}

	public void SetProcessing() {
	  mSprite.enabled = false;
	  mLabel.enabled = false;
	  mProcessing.enabled = true;
	  Context.Root[mStatePath] = "processing";
	}

	public void SetShort() {
	  mLabel.text = mTooShort;
	  mSprite.spriteName = mShortSpriteName;
	  mSprite.enabled = true;
	  mLabel.enabled = true;
	  mProcessing.enabled = false;
	  Context.Root[mStatePath] = "short";
	}

	public void SetAvailable() {
	  mLabel.text = mAvailable;
	  mSprite.spriteName = mAvailableSpriteName;
	  mSprite.enabled = true;
	  mLabel.enabled = true;
	  mProcessing.enabled = false;
	  Context.Root[mStatePath] = "available";
	}

	public void SetUnavailable() {
	  mLabel.text = mUnavailable;
	  mSprite.spriteName = mUnavailableSpriteName;
	  mSprite.enabled = true;
	  mLabel.enabled = true;
	  mProcessing.enabled = false;
	  Context.Root[mStatePath] = "unavailable";
	}

    }
}

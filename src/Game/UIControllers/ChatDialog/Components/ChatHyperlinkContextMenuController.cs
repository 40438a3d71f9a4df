using System.Collections.Generic;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Descriptor.UIMobile;
using Game.Entity;
using Game.Utils;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Descriptor;
using Lib.Engine.GameData;
using UnityEngine;
using Logger = Lib.Core.Logging.Logger;

namespace Game.UIControllers.ChatDialog.Components
{
	/// <summary>
	/// The small menu that opens when the player drops the chat's link icon on something: it offers
	/// ready-made lines about what is at that place (the object's kind and state, an empty spot of a
	/// sector or planet, a battle being fought or watched), written in the ChatHyperlinkContextData
	/// descriptor. Picking one puts it, with the location link, into the chat input.
	/// </summary>
	public class ChatHyperlinkContextMenuController : MonoBehaviour
	{
		private static Logger log = Log.GetLoggerForClass(typeof(ChatHyperlinkContextMenuController));

		[SerializeField] private string DescriptorPath = "uimobile/chat/chathyperlinkcontextdatadescriptor.txt";
		[SerializeField] private GameObject MenuRoot;
		[SerializeField] private UILabel LocationLabel;
		[SerializeField] private GameObject[] OptionButtons = new GameObject[0];

		private ChatHyperlinkContextDataDescr mDescr;
		private bool mLoading;
		private string mLocation;
		private ObjectController mController;
		private CombatController mBattle;
		private List<string> mOptions = new List<string>();

		/// <summary>Offers lines about the object (or, with none, the empty place) at the location.</summary>
		public void ShowContext(string location, ObjectController controller)
		{
			mLocation = location;
			mController = controller;
			mBattle = null;
			Refresh();
		}

		/// <summary>Offers lines about the battle fought at the location.</summary>
		public void ShowCombatContext(string location, CombatController battle)
		{
			mLocation = location;
			mController = null;
			mBattle = battle;
			Refresh();
		}

		public void Hide()
		{
			if (MenuRoot != null)
			{
				MenuRoot.SetActive(false);
			}
		}

		/// <summary>Puts the chosen line, followed by the location link, into the chat input.</summary>
		public void SelectOption(int index)
		{
			if (index < 0 || index >= mOptions.Count)
			{
				return;
			}
			ChatUIController chat = Singleton<RootView>.Inst.ChatController;
			if (chat != null)
			{
				chat.AppendToInputBox(StringUtil.EmptyStringBuilder.Append(mOptions[index]).Append(' ').Append(mLocation).ToString());
			}
			Hide();
		}

		private void Refresh()
		{
			if (mDescr == null)
			{
				if (!mLoading)
				{
					mLoading = true;
					Singleton<DescrManager>.Inst.Load(DescriptorPath, Call<Descr>.Make(OnDescrLoaded));
				}
				return;
			}

			mOptions.Clear();
			if (mBattle != null)
			{
				AddCombatOptions(mBattle);
			}
			else if (mController == null)
			{
				AddEmptySpaceOptions();
			}
			else if (mController is BaseObjectController)
			{
				AddOptions(mDescr.BaseObjectMessages, mController.CurrentContext);
			}
			else
			{
				AddTaggedOptions(mController);
			}
			Show();
		}

		private void OnDescrLoaded(Descr descr)
		{
			mLoading = false;
			mDescr = descr as ChatHyperlinkContextDataDescr;
			if (mDescr == null)
			{
				log.Error("Chat hyperlink descriptor not loaded: ", DescriptorPath);
				return;
			}
			if (mDescr.Messages != null)
			{
				mDescr.LoadConditionFunctions();
			}
			if (mLocation != null)
			{
				Refresh();
			}
		}

		private void AddCombatOptions(CombatController battle)
		{
			ChatHyperlinkContextDataDescr.CombatMessageStrings strings = battle.IsPlayerSpectator() ? mDescr.CombatMessages.Spectating : mDescr.CombatMessages.Participating;
			AddOptions(battle.IsVsPlayer ? strings.VersusPlayer : strings.VersusVega, Context.Root);
		}

		private void AddEmptySpaceOptions()
		{
			int comma = mLocation.IndexOf(',');
			int mapId;
			if (comma > 0 && int.TryParse(mLocation.Substring(0, comma), out mapId) && MetaUtils.IsSectorMap(mapId))
			{
				AddOptions(mDescr.EmptySpace.Sector, Context.Root);
			}
			else
			{
				AddOptions(mDescr.EmptySpace.Planet, Context.Root);
			}
		}

		// Objects of the maps: the lines of the group named by the object's context menu tag, whose condition holds.
		private void AddTaggedOptions(ObjectController controller)
		{
			if (mDescr.Messages == null)
			{
				return;
			}
			string tag = controller.GetContextMenuTag();
			for (int i = 0; i < mDescr.Messages.Length; i++)
			{
				ChatHyperlinkContextDataDescr.MessageGroup group = mDescr.Messages[i];
				if (group.Tag != tag || group.Data == null)
				{
					continue;
				}
				for (int j = 0; j < group.Data.Length; j++)
				{
					ChatHyperlinkContextDataDescr.MessageCondition condition = group.Data[j];
					if (condition.Expression == null || condition.Expression(controller.CurrentContext))
					{
						AddOptions(condition.Messages, controller.CurrentContext);
					}
				}
			}
		}

		private void AddOptions(string[] messages, Context context)
		{
			if (messages == null)
			{
				return;
			}
			for (int i = 0; i < messages.Length; i++)
			{
				mOptions.Add(context != null ? context.Process(messages[i]) : messages[i]);
			}
		}

		private void Show()
		{
			if (LocationLabel != null)
			{
				LocationLabel.text = mLocation;
			}
			for (int i = 0; i < OptionButtons.Length; i++)
			{
				GameObject button = OptionButtons[i];
				if (button == null)
				{
					continue;
				}
				bool used = i < mOptions.Count;
				button.SetActive(used);
				if (!used)
				{
					continue;
				}
				UILabel label = button.GetComponentInChildren<UILabel>();
				if (label != null)
				{
					label.text = mOptions[i];
				}
				UIEventListener.Get(button).onClick = OnOptionClick;
			}
			if (MenuRoot != null)
			{
				MenuRoot.SetActive(mOptions.Count > 0);
			}
		}

		private void OnOptionClick(GameObject button)
		{
			SelectOption(System.Array.IndexOf(OptionButtons, button));
		}
	}
}

using System.Collections;
using System.Collections.Generic;
using Game.Controllers;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.CombatHUD
{
	/// <summary>
	/// The battle stars of the combat HUD: each star the server reports as earned lights the next
	/// star object, at once or, for stars that arrived before the HUD was up, one after another; the
	/// number earned is kept in the context at NumStarsContextString for the HUD's labels.
	/// </summary>
	public class CombatStarsGroup : MonoBehaviour
	{
		public const string NumStarsContextString = CombatController.BATTLE_SETUP_DATA_CONTEXT_STR + ".numStars";

		[SerializeField] private GameObject[] Stars = new GameObject[0];
		[SerializeField] private float DelayedRevealInterval = 0.5f;
		[SerializeField] private float RevealFadeTime = 0.25f;

		private List<uint> mEarned = new List<uint>();
		private int mPendingReveals;

		/// <summary>The server says star id was earned; delayed stars are revealed one after another.</summary>
		public void HandleStarState(uint id, bool delayed)
		{
			if (mEarned.Contains(id))
			{
				return;
			}
			mEarned.Add(id);
			Context.Root[NumStarsContextString] = mEarned.Count;

			int index = mEarned.Count - 1;
			if (index >= Stars.Length)
			{
				return;
			}
			if (delayed && gameObject.activeInHierarchy)
			{
				mPendingReveals++;
				StartCoroutine(RevealAfter(index, DelayedRevealInterval * mPendingReveals));
			}
			else
			{
				Reveal(index);
			}
		}

		public void Reset()
		{
			StopAllCoroutines();
			mPendingReveals = 0;
			mEarned.Clear();
			Context.Root[NumStarsContextString] = 0;
			for (int i = 0; i < Stars.Length; i++)
			{
				if (Stars[i] != null)
				{
					Stars[i].SetActive(false);
				}
			}
		}

		private IEnumerator RevealAfter(int index, float delay)
		{
			yield return new WaitForSeconds(delay);
			mPendingReveals--;
			Reveal(index);
		}

		private void Reveal(int index)
		{
			GameObject star = Stars[index];
			if (star == null)
			{
				return;
			}
			star.SetActive(true);
			TweenAlpha.Begin(star, 0f, 0f);
			TweenAlpha.Begin(star, RevealFadeTime, 1f);
		}
	}
}

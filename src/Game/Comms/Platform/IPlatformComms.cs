/*
 * Declares what each platform implementation provides: its social network type, the player id,
 * install and purchase pixels, a store link, and achievements, whose results come back through
 * Call callbacks. Every implementation is also disposable.
 */
using System;
using com.belvora.net.proto;
using Game.Descriptor.Achievements;
using Lib.Core.Process;

namespace Game.Comms.Platform
{
	/// <summary>The device platform's services: identity, install pixels, achievements and the store page.</summary>
	public interface IPlatformComms : IDisposable
	{
		SocialNetwork PlatformType { get; }
		bool CanBrag { get; }

		void SetPlayerId(string playerId);
		void CallInstallPixels(string userId);
		void CallPurchasePixels(string amount, string currency);
		void GotoGameInStore();

		void RequestPlatformAchievementList(Call<IPlatformAchievementResultDesc> callback);
		void AchievementPluginResponse(string response);
		void ShowAchievementWindow();
		void ReportAchievementProgress(string id, int current, int max, float progress, Call<IPlatformAchievementResultDesc> callback);
	}
}

/// <summary>
/// How the account-linking dialog opens: on its choice screen (Normal), straight into signing in
/// to the account to link (Default, LINK_EXISTING), on the new-game screen (NewGame, NEW_GAME), or
/// for linking a Google Play Games account.
/// </summary>
public enum AccountLinkType
{
	Normal,
	Default,
	NewGame,
	GooglePlayGames,
	LINK_EXISTING = Default,
	NEW_GAME = NewGame
}

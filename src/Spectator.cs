/*
 * Holds one spectator's user id and name for an avatar, initialising its profile picture from the
 * id and showing the id and name in its tooltip while the pointer is over it.
 */
using Game.UIControllers.Tooltip;
using UnityEngine;

public class Spectator : MonoBehaviour
{
    public PlayerProfilePicture ProfilePicture;

    public ContextTooltip ToolTip;

    public int Id;

    public string Name = string.Empty;

    public void Init(int userId, string name)
    {
        Id = userId;
        Name = name;

        ProfilePicture.Init(userId);
    }

    /// <summary>
    /// NGUI sends OnHover to the hovered object. The tooltip shows the id and name on separate
    /// lines while hovered and is cleared on exit.
    /// </summary>
    private void OnHover(bool isOver)
    {
        if (isOver)
        { 
            ToolTip.OverrideTooltipText(GetTooltipString());
        }
        else
        {
            ToolTip.OverrideTooltipText(string.Empty);
        }
    }

    public string GetTooltipString()
    {
        return Id + "\n" + Name;
    }
}

// The pointer buttons as the actions the game's key maps (GameInputMap) make of a click with them:
// a left click (MOUSE_0_UP) is Select, a right click (MOUSE_1_UP) is DefaultActionSelect.
public enum MappableInput
{
    LeftMouseButton = (int)GameInputMap.ACTION_TYPE.Select,
    RightMouseButton = (int)GameInputMap.ACTION_TYPE.DefaultActionSelect,
}

// Stand-in for the game (Assembly-CSharp): one game type in each namespace the plugins import whose
// other types they do not name.
using Lamb.UI;
using UnityEngine;

namespace Map
{
    public class MapManager : MonoBehaviour
    {
    }
}

namespace MMRoomGeneration
{
    public class RoomGenerator : MonoBehaviour
    {
    }
}

namespace Lamb.UI.FollowerSelect
{
    public class UIFollowerSelectMenuController : UIMenuBase
    {
    }
}

namespace src.UI.Menus
{
    public class UIKnucklebonesController : UIMenuBase
    {
    }
}

namespace src.Extensions
{
    public static class TransformExtensions
    {
    }
}

/*
 * Names the kinds of map: single player, multiplayer, main menu, shared and single player shared.
 */
using System.Windows.Forms;

namespace Dark
{
    public enum MapTypes
    {
        Single_Player_Map,
        Multi_Player_Map,
        MainMenu,
        Shared,
        Single_Player_Shared
    }
}

// Stand-in for Rewired (input library): its player manager, under the obfuscated type and method names
// that the multiplayer plugin looks up to patch the initializer.
using System.Collections.Generic;
using Rewired;
using Rewired.Data;

internal sealed class lNiLuHSggoLjokYLQforkkbXwySd
{
    private readonly List<Player> players = new List<Player>();

    // The initializer: one runtime player per UserData profile after the System profile. Players
    // already created are kept; a profile's keyboard and mouse flags give the new player those.
    public void nCqQXpERRSjcZexCfinOHERlXKhM()
    {
        UserData userData = ReInput.userData;
        for (int index = 0; index < userData.playerCount; index++)
        {
            PlayerProfile profile = userData.GetPlayer(index);
            if (userData.IsSystem(profile) || GetPlayer(profile.id) != null)
            {
                continue;
            }
            Player player = new Player(profile.id);
            player.controllers.hasKeyboard = profile._assignKeyboardOnStart;
            player.controllers.hasMouse = profile._assignMouseOnStart;
            players.Add(player);
        }
    }

    public Player GetPlayer(int playerId)
    {
        return players.Find(player => player.id == playerId);
    }

    internal List<Player> Players => players;
}

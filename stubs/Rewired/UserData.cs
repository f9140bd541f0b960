// Stand-in for Rewired (input library): the editor data of the Rewired input manager (player profiles).
using System.Collections.Generic;

namespace Rewired.Data
{
    public sealed class UserData
    {
        private const int SystemPlayerId = 9999999;

        private readonly List<PlayerProfile> players = new List<PlayerProfile>();

        // The System profile, then `runtimePlayers` profiles with ids 0, 1, ...; the first claims the
        // keyboard and mouse on start.
        internal UserData(int runtimePlayers)
        {
            players.Add(new PlayerProfile(SystemPlayerId));
            for (int id = 0; id < runtimePlayers; id++)
            {
                PlayerProfile profile = new PlayerProfile(id);
                profile._assignKeyboardOnStart = id == 0;
                profile._assignMouseOnStart = id == 0;
                players.Add(profile);
            }
        }

        public int playerCount => players.Count;

        public PlayerProfile GetPlayer(int index)
        {
            return index >= 0 && index < players.Count ? players[index] : null;
        }

        // Appends a copy of the profile at `index` with the next free id.
        public void DuplicatePlayer(int index)
        {
            PlayerProfile source = GetPlayer(index);
            if (source == null)
            {
                return;
            }
            int id = 0;
            foreach (PlayerProfile profile in players)
            {
                if (profile.id != SystemPlayerId && profile.id >= id)
                {
                    id = profile.id + 1;
                }
            }
            players.Add(source.CopyAs(id));
        }

        internal bool IsSystem(PlayerProfile profile)
        {
            return profile.id == SystemPlayerId;
        }
    }

    public sealed class PlayerProfile
    {
        private bool _startPlaying = true;
        internal bool _assignMouseOnStart;
        internal bool _assignKeyboardOnStart;
        private bool _excludeFromControllerAutoAssignment;

        internal PlayerProfile(int id)
        {
            this.id = id;
        }

        public int id { get; }

        internal PlayerProfile CopyAs(int newId)
        {
            PlayerProfile copy = new PlayerProfile(newId);
            copy._startPlaying = _startPlaying;
            copy._assignMouseOnStart = _assignMouseOnStart;
            copy._assignKeyboardOnStart = _assignKeyboardOnStart;
            copy._excludeFromControllerAutoAssignment = _excludeFromControllerAutoAssignment;
            return copy;
        }
    }
}

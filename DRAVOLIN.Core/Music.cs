namespace DRAVOLIN.Core
{
    /// <summary>
    /// What the game wants the music to be (pure; offline-playable). No playback library here -
    /// the game turns the mood into playback.
    /// </summary>
    public static class MusicRules
    {
        public const float DangerHealth = 0.4f;       // the marshal's own low-health fraction, same
        public const float DangerHoldSeconds = 20f;   // ...held this long, so one shot does not flip it
        public const float TrainLeadSeconds = 45f;    // the warm-up before the whistle

        public static MusicMood Pick(bool inMenu, bool inLobby, bool inMatch, bool matchOver, bool trainNear, bool danger)
        {
            if (inMatch)
            {
                // In a match, danger and match over take priority over the train warm-up.
                return matchOver || danger ? MusicMood.Danger : trainNear ? MusicMood.Train : MusicMood.Game;
            }
            if (inLobby)
            {
                return MusicMood.Lobby;
            }
            return inMenu ? MusicMood.Menu : MusicMood.None;
        }

        // arrivesIn = seconds until the train; a countdown that already ended is not "near".
        public static bool TrainNear(float arrivesIn)
        {
            // Zero or a negative countdown is never near.
            if (arrivesIn <= 0f)
            {
                return false;
            }
            float elapsed = 600f - arrivesIn;
            // Also near in the band where arrivesIn lies between 552 and 600: at 580, elapsed is
            // 20.
            return arrivesIn <= TrainLeadSeconds || (elapsed >= 0f && elapsed <= 48f);
        }

        public static bool MarshalInDanger(int health, int maxHealth)
        {
            // Dead (health 0) or a zero maxHealth is never danger: 40 of 100 is, 41 is not.
            return maxHealth > 0 && health > 0 && health <= maxHealth * DangerHealth;
        }
    }
}

using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// Turns Unity's developer console off and hides it before the first scene loads, so its overlay
    /// doesn't sit on top of the game.
    /// </summary>
    internal static class DevConsoleOff
    {
        /// <summary>
        /// Runs before the first scene loads, so the console is off before any scene's scripts run.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            Debug.developerConsoleEnabled = false;
            Debug.developerConsoleVisible = false;    // and hide it
        }
    }
}

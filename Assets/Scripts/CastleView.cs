using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// Switches a team's castle building between its camp tent (age 0), a wooden
    /// castle (age 1) and a stone castle (age 2), following the team's era in the
    /// match state.
    /// </summary>
    public class CastleView : MonoBehaviour
    {
        public Team Team;
        public GameObject Camp;
        public GameObject Wood;
        public GameObject Stone;   // age 2 model; optional

        /// <summary>
        /// Starts at a value no listed era uses, so the first Show call always sets the models.
        /// </summary>
        private Era _shown = (Era)255;

        private void Start()
        {
            Show(Era.Camp);
        }

        private void Update()
        {
            var ms = MatchState.Instance;
            // Without a match state, the camp is shown.
            Show(ms != null ? ms.EraOf(Team) : Era.Camp);
        }

        private void Show(Era era)
        {
            // Update calls this every frame, so unchanged eras skip the SetActive calls.
            if (era == _shown) return;
            _shown = era;
            if (Camp != null) Camp.SetActive(era == Era.Camp);
            if (Wood != null) Wood.SetActive(era == Era.Wood);
            if (Stone != null) Stone.SetActive(era == Era.Stone);
        }
    }
}

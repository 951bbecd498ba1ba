using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// Shows the armored train while a live cannon rides a train during a match, tints its
    /// flags to that cannon's team and keeps its smoke going; hides it otherwise.
    /// </summary>
    public class ArmoredTrainView : MonoBehaviour
    {
        public GameObject Body;
        public ParticleSystem Smoke;
        public Renderer[] Flags = new Renderer[0];
        /// <summary>True while the armored train is shown.</summary>
        public static bool Present { get; private set; }
        /// <summary>
        /// 255 is no team, so the first cannon seen always tints the flags.
        /// </summary>
        DRAVOLIN.Core.Team _flagTeam = (DRAVOLIN.Core.Team)255;
        float _checkAt;
        MaterialPropertyBlock _mpb;

        /// <summary>Clear the presence flag.</summary>
        internal static void ResetStatics() => Present = false;

        void Start()
        {
            if (Body != null) Body.SetActive(false);
            Present = false;
        }

        void OnDestroy() { Present = false; }

        void Update()
        {
            // This changes a few times a match, so look for the cannon twice a second.
            if (Time.time < _checkAt) return;
            _checkAt = Time.time + 0.5f;

            Cannon trainCannon = null;
            foreach (Cannon c in Cannon.All)
            {
                // The first live cannon on a train is the one shown.
                if (c != null && c.Alive && c.OnTrain) { trainCannon = c; break; }
            }
            // Outside a match the train stays hidden even with such a cannon.
            bool on = trainCannon != null && MatchState.Instance != null;
            Present = on;
            if (Body != null && Body.activeSelf != on) Body.SetActive(on);
            if (!on) return;

            // Flags are only re-tinted when the cannon's team changes.
            if (trainCannon.Team != _flagTeam)
            {
                _flagTeam = trainCannon.Team;
                if (_mpb == null) _mpb = new MaterialPropertyBlock();
                _mpb.SetColor("_BaseColor", Unit.TeamColor(_flagTeam));
                foreach (Renderer r in Flags) if (r != null) r.SetPropertyBlock(_mpb);
            }

            // The emission multiplier is set again on every check while the train shows.
            if (Smoke != null) { var em = Smoke.emission; em.rateOverTimeMultiplier = 3f; }
        }
    }
}

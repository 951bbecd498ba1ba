using UnityEngine;
using DRAVOLIN.Core;

namespace DRAVOLIN
{
    /// Tints a unit by team: puts the team's shared material on every listed renderer.
    public class TeamLook : MonoBehaviour
    {
        public Material Red;
        public Material Blue;
        public Material Neutral;
        public Renderer[] Renderers = new Renderer[0];

        public void Apply(Team team)
        {
            // Any team other than Blue or Red gets Neutral.
            Material m = team == Team.Blue ? Blue : team == Team.Red ? Red : Neutral;
            // A missing material leaves renderers as they were.
            if (m == null) return;
            foreach (Renderer r in Renderers)
                if (r != null) r.sharedMaterial = m;
        }
    }
}

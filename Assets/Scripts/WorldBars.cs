using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DRAVOLIN
{
    /// <summary>Health bars over the things that stand in the world — the OTHER half of
    /// what <see cref="MarshalHud"/> is: the buildings and the units; animals carry none.
    /// The policy is DRAVOLIN.Core.UnitPanelRules: the PICKED unit's bar is
    /// remembered (not hovered); your own building's bar shows too while you're picking one
    /// — the wagon's teammate in the Stage Coach — and Alt always shows every one; the
    /// enemy shows only when something of yours is picked and it's hurt.</summary>
    public static class WorldBars
    {
        /// <summary>
        /// The backdrop is drawn 1px wider on every side than the bar, so a nearly empty bar still
        /// shows its full length.
        /// </summary>
        private static readonly Color Back = new Color(0, 0, 0, .65f);
        private static readonly Color Build = new Color(.95f, .75f, .25f);
        private static readonly Color Outline = new Color(.98f, .92f, .7f, .9f);

        /// <summary>Alt held right now — the same read GameHud uses for the stat panel.</summary>
        public static bool AltHeld
        {
            get
            {
                var kb = Keyboard.current;
                return kb != null && (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed);
            }
        }

        /// <summary>
        /// Draws only on the Repaint event. IMGUI calls OnGUI for layout and input events too, and
        /// drawing on those would be wasted.
        /// </summary>
        public static void Draw(PlayerAvatar me)
        {
            var cam = Camera.main;
            if (me == null || cam == null || Event.current.type != EventType.Repaint) return;
            var king = me.GetComponent<KingCommand>();
            if (king == null || king.Descended) return;      // home turf standing up

            // Restored at the end, because Frame and Bar leave GUI.color set to whatever they drew
            // last. The early returns above run before anything is changed.
            var prev = GUI.matrix; var prevColor = GUI.color;
            GUI.matrix = Matrix4x4.identity;                 // the screen space the HUD lives in
            // Sizes scale with screen height against 1080. At 720 tall, s is about 0.667, so a
            // building bar is about 43px wide.
            float s = Screen.height / 1080f;
            bool alt = AltHeld;
            var selected = king.Selected;
            var picked = king.SelectedBuilding;
            bool marshalShowing = MarshalHud.Showing;        // the panel already carries its own bar

            foreach (var u in Unit.All)
            {
                if (u == null || !u.Alive) continue;
                // Only animals with no team are skipped. An animal on a team still gets a bar.
                if (u.Team == Team.None && u.GetComponent<Animal>() != null) continue;  // animals carry none
                bool own = u.Team == me.Team;
                // Your own units show even under fog. Anything else needs FogView to see it.
                if (!own && !FogView.IsVisible(u)) continue;
                if (u.Shielded) continue;

                bool hurt = u.Health < u.MaxHealth;
                bool isBuilding = u.Kind == UnitKind.Building || u.Kind == UnitKind.Gate;
                if (isBuilding)
                {
                    var site = u.GetComponent<Construction>();
                    bool beingBuilt = site != null && !site.Finished;
                    // Shipments and stagecoaches go to the rule as if hurt, so their bars follow
                    // the hurt-building case even at full health.
                    bool shippy = u.GetComponent<Shipment>() != null || u.GetComponent<Stagecoach>() != null;
                    bool isPicked = u == picked;
                    if (!UnitPanelRules.ShowBar(isPicked, hurt || shippy, beingBuilt, alt)) continue;
                    // Without a Construction the building is taken as 3 tall. The bar floats 1
                    // above that top.
                    float top = site != null ? site.Height : 3f;
                    var head = cam.WorldToScreenPoint(u.transform.position + Vector3.up * (top + 1f));
                    // A point behind the camera has z <= 0 and would project mirrored onto the
                    // screen.
                    if (head.z <= 0f) continue;
                    float w = 64f * s, barHeight = 6f * s;
                    // WorldToScreenPoint counts y from the bottom, GUI counts it from the top.
                    var r = new Rect(head.x - w * .5f, Screen.height - head.y, w, barHeight);
                    // The outline goes down first and 2px larger, so it rings the 1px backdrop of
                    // the bar drawn over it.
                    if (isPicked) Frame(r);
                    // Max(1, ...) keeps a zero MaxHealth from dividing by zero. Bar clamps the
                    // result.
                    Bar(r, (float)u.Health / Mathf.Max(1, u.MaxHealth),
                        own ? HealthColor(u) : Unit.TeamColor(u.Team));
                    // The build progress sits 2px under the health bar, at 70% of its height.
                    if (beingBuilt) Bar(new Rect(r.x, r.y + barHeight + 2f, w, barHeight * .7f), site.Progress, Build);
                }
                else
                {
                    var guard = u.GetComponent<GuardAI>();
                    if (guard != null && guard.SittingInside) continue;      // hidden in a seat
                    if (marshalShowing && HasBadge(u)) continue;             // the panel owns it
                    // A unit counts as picked only if it is yours and in the selection. Units
                    // never pass the being-built case.
                    if (!UnitPanelRules.ShowBar(own && Contains(selected, u), hurt, false, alt)) continue;
                    float top = u.Kind == UnitKind.Wagon ? 2.8f : 2.35f;     // over the badge
                    var head = cam.WorldToScreenPoint(u.transform.position + Vector3.up * top);
                    if (head.z <= 0f) continue;
                    // The bar is never thinner than 3px. At 540 tall, 4 * 0.5 = 2 would become 3.
                    float w = (u.Kind == UnitKind.Wagon ? 46f : 34f) * s, barHeight = Mathf.Max(3f, 4f * s);
                    Bar(new Rect(head.x - w * .5f, Screen.height - head.y, w, barHeight), (float)u.Health / Mathf.Max(1, u.MaxHealth),
                        own ? HealthColor(u) : Unit.TeamColor(u.Team));
                }
            }

            GUI.matrix = prev; GUI.color = prevColor;
        }

        /// <summary>Units with a Squad-panel badge get their portrait-and-all-four-bars
        /// treatment; the wagon only while its cannon is off the train.</summary>
        private static bool HasBadge(Unit u)
        {
            // The wagon has a badge only while its cannon is off the train.
            switch (u.Kind)
            {
                case UnitKind.Soldier: case UnitKind.King: case UnitKind.Guard: case UnitKind.Healer:
                    return true;
                case UnitKind.Wagon:
                    var cannon = u.GetComponent<Cannon>();
                    return cannon != null && !cannon.OnTrain;
                default:
                    return false;
            }
        }

        private static bool Contains(System.Collections.Generic.IReadOnlyList<Unit> list, Unit u)
        {
            // A linear scan using Unity's == on Unit, fine for selection-sized lists.
            for (int i = 0; i < list.Count; i++) if (list[i] == u) return true;
            return false;
        }

        /// <summary>The bar green→amber→red by what's left — the same rule everywhere a
        /// health number is read (stars and soldiers alike).</summary>
        private static Color HealthColor(Unit u)
        {
            // Above 60% green, above 30% amber, else red. Exactly 60 of 100 is amber, because the
            // test is strictly greater.
            float fraction = (float)u.Health / Mathf.Max(1, u.MaxHealth);
            return fraction > 0.6f ? new Color(.4f, .8f, .35f)
                : fraction > 0.3f ? new Color(.9f, .75f, .25f)
                : new Color(.85f, .25f, .2f);
        }

        /// <summary>
        /// Leaves GUI.color at Outline; Draw restores it.
        /// </summary>
        private static void Frame(Rect r)
        {
            GUI.color = Outline;
            GUI.DrawTexture(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), Texture2D.whiteTexture);
        }

        private static void Bar(Rect r, float fraction, Color fill)
        {
            GUI.color = Back;
            GUI.DrawTexture(new Rect(r.x - 1f, r.y - 1f, r.width + 2f, r.height + 2f), Texture2D.whiteTexture);
            GUI.color = fill;
            // Only the fill shrinks, and the fraction is clamped to 0..1, so overheal or negative
            // health cannot overrun the backdrop.
            GUI.DrawTexture(new Rect(r.x, r.y, r.width * Mathf.Clamp01(fraction), r.height), Texture2D.whiteTexture);
        }
    }
}

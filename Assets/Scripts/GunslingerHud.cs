/*
 * Builds and runs the local gunslinger's UI Toolkit overlay. A runtime-initialised method creates
 * one persistent GameObject with a UIDocument. Start builds every panel once under the document
 * root, and Update then re-reads PlayerAvatar.Local, MatchState.Instance and the avatar's FpsMotor
 * each frame to show, hide and fill the panels. Most elements sit under a shared root that is
 * visible only while the local player is alive in their body, the match is undecided and F9 has
 * not hidden the panels; the health plate, top bar, death recap and request wheel hang directly
 * off the document root and follow their own rules. Static state (the single instance, the hit
 * marks, the Disabled toggle and LocalCapture) is exposed through static members and cleared by
 * ResetStatics. The capture plate picks, in priority order, the district, capture point, territory
 * point, ranch or mining claim under the player.
 */
using System.Collections.Generic;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace DRAVOLIN
{
    /// <summary>
    /// The in-game interface of a gunslinger: the health plate, the ammo readout with its
    /// cylinder, the weapon keys, the crosshair ticks, the hit ring, the death recap, the
    /// request wheel and the capture plates.
    /// </summary>
    public class GunslingerHud : MonoBehaviour
    {
        /// <summary>
        /// The single live HUD, assigned in Create. While it is null, Showing, DeathShowing,
        /// TopBarShowing and HealthShowing all report false and HurtShown reports 0.
        /// </summary>
        static GunslingerHud _instance;

        // ── hits: red marks around the crosshair, pointing where the hits came from ─
        public const float HitRingRadius = 74f;
        /// <summary>
        /// Half the angular width of each hit arc, so every arc spans 48 degrees centred on the
        /// direction the hit came from.
        /// </summary>
        public const float HitArcHalfDegrees = 24f;
        /// <summary>
        /// Seconds a hit mark lives. UpdateHitRing expires marks older than this, and DrawHitRing
        /// fades their alpha over the same span.
        /// </summary>
        const float HitLifetime = 1.5f;
        /// <summary>
        /// Rate per second at which the damage flash decays toward zero. A full flash of 1 is gone
        /// after about 0.625 s (1 / 1.6).
        /// </summary>
        const float HurtFlashFade = 1.6f;
        /// <summary>
        /// Static so AddHitFrom can record hits without an instance. It is emptied by ResetStatics
        /// and on every frame the death panel is shown.
        /// </summary>
        static readonly HitIndicators _hitMarks = new HitIndicators();
        static readonly Color HitColor = new Color(0.86f, 0.13f, 0.08f);
        /// <summary>
        /// _ringFrom and _ringYaw are snapshots taken in UpdateHitRing for DrawHitRing, which runs
        /// later during repaint. _ringDrawn records whether the last repaint drew marks, so that
        /// one extra repaint clears the ring after the last mark expires.
        /// </summary>
        VisualElement _hitRing;
        Vector3 _ringFrom;
        float _ringYaw;
        bool _ringDrawn;
        VisualElement _hurt;
        /// <summary>
        /// -1 means there is no health baseline yet. _hurtUnit is reset together with it, so the
        /// first frame of a new life never counts as damage.
        /// </summary>
        int _hurtLastHealth = -1;
        float _hurtFlash;
        Unit _hurtUnit;

        // ── death recap: why you died, who did it, how far + where you respawn ──────
        VisualElement _death;
        Label _deathTitle, _deathKiller, _deathDetail, _deathRespawn, _deathWatch;
        bool _deathShowing;

        // ── class choice: the playable gunslinger classes as chips ─
        static readonly GunslingerClass[] ChoosableClasses = ClassRules.Playable;
        readonly VisualElement[] _classChips = new VisualElement[ClassRules.Playable.Length];
        readonly Label[] _classNames = new Label[ClassRules.Playable.Length];
        readonly Label[] _classNotes = new Label[ClassRules.Playable.Length];
        Label _classGear;
        VisualElement _deathClassRow;

        // ── FPS crosshair: four ticks that open with the spread and close again ─────
        const float CrossSize = 22f;
        const float CrossThickness = 4f;
        const float CrossLength = 9f;
        /// <summary>
        /// Panel half-height used to turn the spread angle into a pixel gap in UpdateCrosshair.
        /// </summary>
        const float ScreenHalfHeight = 540f;
        readonly VisualElement[] _ticks = new VisualElement[4];
        /// <summary>
        /// The gap actually drawn. It eases toward the target gap each frame instead of jumping to
        /// it.
        /// </summary>
        float _gapShown = 6f;
        UIDocument _doc;
        VisualElement _root;
        Label _hp, _kit, _weapon, _ammo, _ammoSize, _hit, _lodeTitle;
        VisualElement _hpFill, _lodeBlue, _lodeRed;
        /// <summary>
        /// The capture state this client can see – CaptureState's codes, or -1.
        /// </summary>
        public static int LocalCapture { get; private set; } = -1;

        /// <summary>
        /// Mirrors _showing, which Update recomputes every frame from inBody and Disabled.
        /// </summary>
        public static bool Showing => _instance != null && _instance._showing;
        bool _showing;
        VisualElement _wheel, _wheelDot;
        readonly Label[] _wheelLabels = new Label[4];
        /// <summary>
        /// Set while the panels are hidden (F9).
        /// </summary>
        public static bool Disabled;
        VisualElement _top, _lodePlate, _capture;
        Label _topTitle, _topWorkers, _topGate, _topNext;
        VisualElement _resRow;
        readonly Label[] _resCap = new Label[4];
        readonly Label[] _resVal = new Label[4];
        bool _topShowing;
        VisualElement _health;
        Label _townCount, _zoneWarn;
        readonly Label[] _pointChips = new Label[3];
        readonly Label[] _districtChips = new Label[6]; // the town's districts, core first
        /// <summary>
        /// Ticked with the player's x/z position on every frame the root shows; it reports Inside,
        /// Warning or Outside plus a countdown.
        /// </summary>
        readonly ZoneExposure _zone = new ZoneExposure();
        VisualElement _posseHold;
        VisualElement _posseHoldFill;
        Label _posseHoldLabel;
        Label _hpMax;
        Label _reloadLabel;
        VisualElement _hpLag;
        VisualElement _hints;
        bool _healthShowing;
        /// <summary>
        /// Fraction of the trailing damage bar. It starts full, so the first damage drains visibly
        /// from 100 %.
        /// </summary>
        float _lagFrac = 1f;
        /// <summary>
        /// Signature of the hint list last built into _hints. UpdateHints compares against it to
        /// skip rebuilding identical chips.
        /// </summary>
        string _hintSig = "";

        // ── the weapon keys: lit = the one in your hand ──────────
        readonly Label[] _keys = new Label[3];

        // ── ammo shown as rounds in their chambers ─
        const float VisualCaliber = 0.65625f;
        const float VisualPellet = 0.65625f;
        /// <summary>
        /// Six chamber centres in cylinder-art space, clockwise from the top chamber (panel y grows
        /// downward). Round i hides once fewer than i + 1 rounds remain, so rounds disappear in
        /// this order from the end.
        /// </summary>
        static readonly Vector2[] CylinderChambers = new[]
        {
            new Vector2(64f, 30f), new Vector2(93.4f, 47f), new Vector2(93.4f, 81f),
            new Vector2(64f, 98f), new Vector2(34.6f, 81f), new Vector2(34.6f, 47f),
        };
        /// <summary>
        /// Two barrel centres side by side. Each shell is 44 art units (28.875 px) wide and is
        /// offset by its half, 22.
        /// </summary>
        static readonly Vector2[] ShotgunChambers = { new Vector2(38f, 64f), new Vector2(90f, 64f) };
        VisualElement _cylinder;
        VisualElement _barrels;
        VisualElement _rifleRow;
        VisualElement[] _cylRounds;
        VisualElement[] _shells;
        VisualElement[] _rifleRounds;

        /// <summary>
        /// Format strings for the territory line of the capture plate. MsgPays takes a cost text
        /// for the point's per-minute income.
        /// </summary>
        public const string MsgPays = "ours: {0} a minute";
        public const string MsgCutOff = "ours, but cut off from supply – it pays nothing";

        /// <summary>
        /// Clears every static field of this class. With _instance null again, a later Create call
        /// is no longer blocked by the existing-instance check.
        /// </summary>
        internal static void ResetStatics()
        {
            _instance = null;
            Disabled = false;
            _hitMarks.Clear();
            LocalCapture = -1;
        }

        /// <summary>
        /// Stores only the horizontal x/z of the source and the current time; the ring shows
        /// direction around the player, so height is dropped.
        /// </summary>
        public static void AddHitFrom(Vector3 from)
        {
            _hitMarks.Add(from.x, from.z, Time.time);
        }

        /// <summary>
        /// A full-size absolute overlay on the root. It ignores picking so clicks pass through, and
        /// its mesh comes from DrawHitRing whenever it is marked dirty.
        /// </summary>
        void BuildHitRing()
        {
            _hitRing = new VisualElement { name = "hit-ring" };
            _hitRing.pickingMode = PickingMode.Ignore;
            _hitRing.style.position = Position.Absolute;
            _hitRing.style.left = _hitRing.style.top = _hitRing.style.right = _hitRing.style.bottom = 0f;
            _hitRing.generateVisualContent += DrawHitRing;
            _root.Add(_hitRing);
        }

        /// <summary>
        /// Expires old marks and snapshots position and view yaw, falling back to the avatar's own
        /// yaw without a main camera. A repaint is requested only while marks exist or the previous
        /// drawing still needs clearing.
        /// </summary>
        void UpdateHitRing(PlayerAvatar me)
        {
            _hitMarks.Expire(Time.time, HitLifetime);
            Camera cam = Camera.main;
            _ringFrom = me.transform.position;
            _ringYaw = cam != null ? cam.transform.eulerAngles.y : me.transform.eulerAngles.y;
            if (_hitMarks.Count > 0 || _ringDrawn)
            {
                _hitRing.MarkDirtyRepaint(); // redraw while a mark lives, clear it when it's gone
            }
        }

        /// <summary>
        /// Draws one arc with an outward arrowhead per live mark, centred on the overlay, with
        /// alpha scaled by the mark's remaining strength.
        /// </summary>
        void DrawHitRing(MeshGenerationContext ctx)
        {
            Painter2D p = ctx.painter2D;
            // Recorded before any early return, so an empty repaint leaves _ringDrawn false and
            // UpdateHitRing stops requesting repaints.
            _ringDrawn = _hitMarks.Count > 0;
            if (!_ringDrawn)
            {
                return;
            }
            Rect r = _hitRing.contentRect;
            // The ring is centred on the overlay's content box, which fills the root, so it
            // surrounds the screen centre where the crosshair sits.
            Vector2 c = new Vector2(r.width * 0.5f, r.height * 0.5f);
            float now = Time.time;
            foreach (HitIndicators.Mark m in _hitMarks.Marks)
            {
                // Marks whose faded strength has reached zero are skipped even if they have not
                // been expired yet.
                float strength = CombatReport.Fade(now - m.At, HitLifetime);
                if (strength <= 0f)
                {
                    continue;
                }
                // RelativeYaw is left/right of you – Arc() wants the angle on screen, so minus 90
                float ahead = CombatReport.RelativeYaw(_ringYaw, m.X - _ringFrom.x, m.Z - _ringFrom.z) - 90f;
                // dark side underneath first
                p.lineCap = LineCap.Butt;
                // The same arc is stroked twice: a 12 px dark band, then a 6 px red band on top,
                // leaving a 3 px dark edge on each side. For example, a relative yaw of 0 becomes
                // -90, which points the arc at the top of the screen.
                p.lineWidth = 12f;
                p.strokeColor = new Color(0.1f, 0.02f, 0.01f, 0.45f * strength);
                p.BeginPath();
                p.Arc(c, HitRingRadius, Angle.Degrees(ahead - HitArcHalfDegrees), Angle.Degrees(ahead + HitArcHalfDegrees), ArcDirection.Clockwise);
                p.Stroke();
                p.lineWidth = 6f;
                p.strokeColor = new Color(HitColor.r, HitColor.g, HitColor.b, 0.92f * strength);
                p.BeginPath();
                p.Arc(c, HitRingRadius, Angle.Degrees(ahead - HitArcHalfDegrees), Angle.Degrees(ahead + HitArcHalfDegrees), ArcDirection.Clockwise);
                p.Stroke();
                // Arrowhead: the tip lies 14 px beyond the ring radius and the base centre 4 px
                // beyond it, with 7 px half-width along the tangent. With radius 74, that gives a
                // 10 px tall, 14 px wide triangle from 78 to 88 px out, pointing away from the
                // centre.
                float angle = ahead * Mathf.Deg2Rad;
                Vector2 ray = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                Vector2 tangent = new Vector2(-ray.y, ray.x);
                Vector2 tip = c + ray * (HitRingRadius + 14f);
                Vector2 baseCenter = c + ray * (HitRingRadius + 4f);
                p.fillColor = new Color(HitColor.r, HitColor.g, HitColor.b, 0.92f * strength);
                p.BeginPath();
                p.MoveTo(tip);
                p.LineTo(baseCenter + tangent * 7f);
                p.LineTo(baseCenter - tangent * 7f);
                p.ClosePath();
                p.Fill();
            }
        }

        // ── hurt vignette: damage flashes and low health glows ───────────────────────────
        public static float HurtShown => _instance != null && _instance._hurt != null ? _instance._hurt.resolvedStyle.opacity : 0f;

        void BuildHurt()
        {
            // A full-screen vignette image that starts transparent and ignores picking. Its
            // opacity is driven entirely by UpdateHurt.
            _hurt = new VisualElement { name = "hurt-vignette" };
            _hurt.pickingMode = PickingMode.Ignore;
            _hurt.AddToClassList("hurt-vignette");
            _hurt.style.backgroundImage = new StyleBackground(UiTextures.HurtVignette);
            _hurt.style.opacity = 0f;
            _root.Insert(0, _hurt); // background: the plates read over the rim
        }

        /// <summary>
        /// Combines a flash from recent health drops with a pulsing low-health glow, and shows
        /// whichever is stronger.
        /// </summary>
        void UpdateHurt(PlayerAvatar me)
        {
            if (_hurt == null)
            {
                return;
            }
            Unit unit = me != null ? me.Unit : null;
            // With no unit, a dead avatar, a dead unit or non-positive max health, the state
            // resets and the vignette clears. This also keeps the health ratio below from dividing
            // by zero.
            if (unit == null || me.Dead || !unit.Alive || unit.MaxHealth <= 0)
            {
                _hurtUnit = null;
                _hurtLastHealth = -1;
                _hurtFlash = 0f;
                _hurt.style.opacity = 0f;
                return;
            }
            int health = unit.Health;
            // A different Unit object, such as after a respawn, takes its current health as the
            // baseline, so the change does not flash.
            if (unit != _hurtUnit)
            {
                _hurtUnit = unit;
                _hurtLastHealth = health;
            }
            // Only drops add to the flash, and the sum is clamped to 1. Heals just move the
            // baseline up.
            if (health < _hurtLastHealth)
            {
                _hurtFlash = Mathf.Clamp01(_hurtFlash + CombatReport.HurtFlash(_hurtLastHealth - health, unit.MaxHealth));
            }
            _hurtLastHealth = health;
            // Decay runs every frame after any new hit is added. At 60 fps each frame removes
            // about 0.027 of opacity.
            _hurtFlash = Mathf.MoveTowards(_hurtFlash, 0f, Time.deltaTime * HurtFlashFade);
            // The pulse term 0.5 + 0.5·sin(4.5 t) swings between 0 and 1 with a period of about
            // 1.4 s (2π / 4.5).
            float glow = CombatReport.LowHealthGlow((float)health / unit.MaxHealth, 0.5f + 0.5f * Mathf.Sin(Time.time * 4.5f));
            _hurt.style.opacity = Mathf.Max(_hurtFlash, glow);
        }

        public static bool DeathShowing => _instance != null && _instance._deathShowing;

        /// <summary>
        /// Creates the recap plate with five labels, the class chip row and the gear line, then
        /// hides it. The chip arrays are only filled here, so UpdateClassChoice relies on this
        /// having run.
        /// </summary>
        void BuildDeathPanel(VisualElement ui)
        {
            _death = E("plate score-death");
            _death.pickingMode = PickingMode.Ignore;
            _deathTitle = L("score-death-title");
            _deathKiller = L("score-death-killer");
            _deathDetail = L("score-death-detail");
            _deathRespawn = L("score-death-respawn");
            _deathWatch = L("score-death-watch");
            _death.Add(_deathTitle);
            _death.Add(_deathKiller);
            _death.Add(_deathDetail);
            _death.Add(_deathRespawn);
            _death.Add(_deathWatch);
            VisualElement row = E("death-classes");
            for (int i = 0; i < _classChips.Length; i++)
            {
                VisualElement chip = E("death-class");
                _classNames[i] = L("death-class-name");
                _classNotes[i] = L("death-class-note");
                chip.Add(_classNames[i]);
                chip.Add(_classNotes[i]);
                _classChips[i] = chip;
                row.Add(chip);
            }
            _deathClassRow = row;
            _death.Add(row);
            _classGear = L("death-class-gear");
            _death.Add(_classGear);
            _death.style.display = DisplayStyle.None;
            ui.Add(_death);
        }

        /// <summary>
        /// What you will be at the next respawn. The chips are the playable classes, locked
        /// ones say what earns them; the gear line says what you actually get – so a locked
        /// pick visibly falls back instead of promising.
        /// </summary>
        void UpdateClassChoice(PlayerAvatar me, MatchState ms)
        {
            // The team's unlocks are fetched once and passed by ref to every ClassRules check in
            // this method.
            ClassRules.Unlocks unlocks = ms.ClassUnlocks(me.Team);
            for (int i = 0; i < ChoosableClasses.Length; i++)
            {
                GunslingerClass c = ChoosableClasses[i];
                bool unlocked = ClassRules.Unlocked(c, ref unlocks);
                bool picked = me.NextClass == c;
                // Chip keys start at 4: the first playable class reads [4], the second [5], and so
                // on.
                _classNames[i].text = $"[{i + 4}] {Loc.T(ClassRules.Name(c))}";
                // A locked class shows what it needs, and the picked unlocked class shows
                // "chosen". Otherwise the note is empty and is hidden on the next line.
                _classNotes[i].text = !unlocked ? Loc.T(ClassRules.Needs(c)) : picked ? Loc.T("chosen") : "";
                _classNotes[i].style.display = _classNotes[i].text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                SetClass(_classChips[i], "picked", picked);
                SetClass(_classChips[i], "locked", !unlocked);
            }
            // The gear line names the class Resolve returns for the pick. A locked pick therefore
            // shows the class actually given, while its chip keeps the picked mark.
            GunslingerClass next = ClassRules.Resolve(me.NextClass, ref unlocks);
            _classGear.text = $"{Loc.F("Next life: {0}", Loc.T(ClassRules.Name(next)))} · {Loc.T(ClassRules.Gear(next))}";
        }

        void UpdateDeathPanel(PlayerAvatar me, MatchState ms)
        {
            // The recap exists only for a dead gunslinger while no team has won and the panels are
            // not disabled with F9.
            _deathShowing = !Disabled && me != null && ms != null && me.Dead
                && me.Role == Role.Gunslinger && ms.Winner == Team.None;
            // the first moments on the spawn screen show only the recap
            bool recapOnly = _deathShowing && SpawnScreen.Active && me.DeadFor < 2.2f;
            // While the spawn screen is active, the panel appears only during the first 2.2 s of
            // death as a bare recap. Without the spawn screen, the full panel stays up for the
            // whole death.
            bool shown = _deathShowing && (!SpawnScreen.Active || recapOnly);
            _death.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            if (!shown)
            {
                return;
            }
            // Recap mode hides the respawn line, the class chips and the gear line, leaving only
            // title, killer and detail.
            DisplayStyle actionLines = recapOnly ? DisplayStyle.None : DisplayStyle.Flex;
            _deathRespawn.style.display = actionLines;
            _deathClassRow.style.display = actionLines;
            _classGear.style.display = actionLines;
            // Hit marks are dropped on every shown frame, so no old arrows remain on the ring
            // after respawning.
            _hitMarks.Clear();
            _deathTitle.text = Loc.T("You died").ToUpperInvariant();
            PlayerAvatar.DeathReport death = me.LastDeath;
            string killerLine = "";
            string detailLine = "";
            // Order of cases: wilderness deaths ignore any killer; barbed wire with no killer gets
            // its own line; any named killer gets a killer line plus cause; otherwise only the
            // cause shows. An invalid report leaves both lines empty.
            if (death.Valid)
            {
                string killer = death.KillerText;
                string cause = Loc.T(CombatReport.CauseName(death.Cause));
                if (death.Cause == DeathCause.Wilderness)
                {
                    killerLine = Loc.T("You strayed too far from the valley");
                }
                else if (death.Cause == DeathCause.BarbedWire && killer.Length == 0)
                {
                    killerLine = Loc.T("Torn up by barbed wire");
                }
                else if (killer.Length > 0)
                {
                    killerLine = Loc.F("Killed by {0}", killer);
                    // Beyond 0.5 m the cause gains a distance, e.g. a cause and 23 m reads
                    // "{cause} from 23 m". Closer kills show the cause alone.
                    detailLine = death.Distance > 0.5f ? Loc.F("{0} from {1} m", cause, CombatReport.Meters(death.Distance)) : cause;
                }
                else
                {
                    detailLine = cause;
                }
            }
            _deathKiller.text = killerLine;
            _deathKiller.style.display = killerLine.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            // the killer's name in their team's colour
            _deathKiller.style.color = death.Valid && death.KillerTeam != Team.None
                ? KillFeed.TeamTextColor(death.KillerTeam) : new Color(0.95f, 0.91f, 0.82f);
            _deathDetail.text = detailLine;
            _deathDetail.style.display = detailLine.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            // The recap stops here, before the respawn text, watch line and class choice are
            // filled.
            if (recapOnly)
            {
                _deathWatch.style.display = DisplayStyle.None;
                return;
            }
            // Rounded up, so 0.2 s left shows as 1 s. At zero or below the line switches to the
            // getting-up text and the option, squad and doctor lines are skipped.
            int sec = Mathf.CeilToInt(me.RespawnIn);
            SpawnChoice where = me.RespawnWhere;
            _deathRespawn.text = sec > 0
                ? Loc.F(where == SpawnChoice.Campfire ? "Respawn at the squad campfire in {0} s"
                    : where == SpawnChoice.Camp ? "Respawn at the forward camp in {0} s" : "Respawn at the settlement in {0} s", sec)
                : Loc.T("Getting back on your feet…");

            // 1 = settlement; 2/3 only while this team really has a camp / campfire
            bool hasCamp = Outpost.UsableFor(me.Team) != null;
            bool hasCampfire = Campfire.UsableFor(me.Team, me.Squad) != null;
            // 9 is offered while there is a squad leader on the right team
            SquadRules.LeaderSpawnBlock leader = me.LeaderSpawn(out PlayerAvatar leaderAvatar);
            bool hasLeader = leaderAvatar != null && leader != SquadRules.LeaderSpawnBlock.NoLeader;
            // The spawn option list appears only when something besides the settlement is
            // available; the settlement is always its first entry.
            if (sec > 0 && (hasCamp || hasCampfire || hasLeader))
            {
                string options = "[1] " + Loc.T("settlement") + (where == SpawnChoice.Settlement ? " ✓" : "");
                if (hasCamp) options += "   ·   [2] " + Loc.T("forward camp") + (where == SpawnChoice.Camp ? " ✓" : "");
                if (hasCampfire) options += "   ·   [3] " + Loc.T("campfire") + (where == SpawnChoice.Campfire ? " ✓" : "");
                // A usable leader shows a tick when chosen. A blocked leader still appears, with
                // the block reason in parentheses.
                if (hasLeader) options += "   ·   [9] " + Loc.F("squad leader {0}", leaderAvatar.DisplayName)
                        + (leader == SquadRules.LeaderSpawnBlock.Ok
                            ? (where == SpawnChoice.Leader ? " ✓" : "")
                            : $" ({Loc.T(SquadRules.LeaderSpawnNote(leader))})");
                _deathRespawn.text += "\n" + options;
            }
            // The squad line is skipped when Squad equals 255.
            if (sec > 0 && me.Squad != 255)
            {
                _deathRespawn.text += "\n" + Loc.F("Squad {0} · [0] another squad", Loc.T(SquadRules.NameOf(me.Squad)))
                    + "   ·   " + Loc.T("Tab + 1–4: a chosen squad");
            }
            // a doctor beside you may bring you back in place
            if (sec > 0 && me.DocNear)
            {
                _deathRespawn.text += "\n" + Loc.T("A doc is near – he can bring you back here");
            }
            // The watch line is shown only while DeathCam reports a name.
            string watching = DeathCam.WatchingName;
            _deathWatch.text = watching != null ? Loc.F("Watching {0}   ·   LMB / RMB switch", watching) : "";
            _deathWatch.style.display = watching != null ? DisplayStyle.Flex : DisplayStyle.None;
            // Class choice is filled last and only in the full view, after the recap early return.
            UpdateClassChoice(me, ms);
        }

        void UpdateCrosshair()
        {
            // Ticks are null until Build runs.
            if (_ticks[0] == null)
            {
                return;
            }
            Camera cam = Camera.main;
            // Falls back to a 75-degree field of view when there is no main camera.
            float fov = cam != null ? cam.fieldOfView : 75f;
            // the screen-space size of the current spread
            float spreadPx = (Mathf.Tan(FpsMotor.LocalSpread * Mathf.Deg2Rad) /
                Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad)) * ScreenHalfHeight;
            // For example, 1° spread at a 75° field of view gives tan 1° / tan 37.5° = 0.01746 /
            // 0.7673 ≈ 0.0228. Times 540 that is ≈ 12.3 px, plus 4 is ≈ 16.3 px. Zero spread gives
            // 4 px, and the result is clamped to 3–70 px.
            spreadPx = Mathf.Clamp(spreadPx + 4f, 3f, 70f);
            // Frame-rate independent easing: each frame covers 1 − e^(−14·dt) of the remaining
            // distance, about 21 % at 60 fps.
            _gapShown = Mathf.Lerp(_gapShown, spreadPx, 1f - Mathf.Exp(-14f * Time.deltaTime));
            for (int k = 0; k < 4; k++)
            {
                // Ticks 0 and 1 (flagged horizontal) are CrossThickness wide and CrossLength tall
                // and move along y; ticks 2 and 3 are the reverse and move along x. Even indices
                // go negative (up or left), odd ones positive.
                bool horizontal = k < 2;
                float sign = k % 2 == 0 ? -1f : 1f;
                _ticks[k].style.width = horizontal ? CrossThickness : CrossLength;
                _ticks[k].style.height = horizontal ? CrossLength : CrossThickness;
                // Each tick's centre sits gap + 4.5 px from the box centre, so its inner end is
                // exactly the gap away. With gap 6, tick 0 gets left 11 − 2 = 9 and top 11 − 4.5 −
                // 10.5 = −4.
                _ticks[k].style.left = CrossSize * 0.5f - (horizontal ? CrossThickness : CrossLength) * 0.5f
                    + (horizontal ? 0f : sign * (_gapShown + CrossLength * 0.5f));
                _ticks[k].style.top = CrossSize * 0.5f - (horizontal ? CrossLength : CrossThickness) * 0.5f
                    + (horizontal ? sign * (_gapShown + CrossLength * 0.5f) : 0f);
            }
        }

        /// <summary>
        /// Runs after the first scene loads. It does nothing in batch mode or when an instance
        /// exists, and without Resources/UI/GamePanel it logs a warning and leaves the HUD unbuilt.
        /// The object survives scene loads, and _doc is set before Start so Build can read the
        /// document root.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            if (_instance != null || Application.isBatchMode)
            {
                return;
            }
            PanelSettings panel = Resources.Load<PanelSettings>("UI/GamePanel");
            if (panel == null)
            {
                Debug.LogWarning("[DRAVOLIN] UI/GamePanel missing – new HUD disabled.");
                return;
            }
            var go = new GameObject("GunslingerHud");
            DontDestroyOnLoad(go);
            UIDocument doc = go.AddComponent<UIDocument>();
            doc.panelSettings = panel;
            _instance = go.AddComponent<GunslingerHud>();
            _instance._doc = doc;
        }

        /// <summary>
        /// Build runs here, after Create has assigned _doc.
        /// </summary>
        void Start()
        {
            Build();
        }

        // ── request wheel ──────
        const float WheelRadiusX = 110f;
        const float WheelRadiusY = 120f;
        static readonly Color WheelGold = new Color(1f, 0.84f, 0.48f);
        static readonly Color WheelText = new Color(0.95f, 0.91f, 0.82f);

        /// <summary>Small helpers that keep every panel building one way.</summary>
        static Label L(string cls, string text = "")
        {
            // The class string is split on spaces; empty pieces from doubled spaces are skipped.
            var lab = new Label(text);
            foreach (string c in cls.Split(' '))
            {
                if (c.Length > 0) lab.AddToClassList(c);
            }
            return lab;
        }

        static VisualElement E(string cls)
        {
            // Same class splitting as L, applied to a plain VisualElement.
            var v = new VisualElement();
            foreach (string c in cls.Split(' '))
            {
                if (c.Length > 0) v.AddToClassList(c);
            }
            return v;
        }

        void Build()
        {
            // Both style sheets are optional; a missing one is skipped and the elements stay
            // unstyled by it.
            VisualElement ui = _doc.rootVisualElement;
            StyleSheet hudSheet = Resources.Load<StyleSheet>("UI/Hud");
            if (hudSheet != null)
            {
                ui.styleSheets.Add(hudSheet);
            }
            StyleSheet scoreSheet = Resources.Load<StyleSheet>("UI/Score");
            if (scoreSheet != null)
            {
                ui.styleSheets.Add(scoreSheet);
            }
            // The shared root must exist before BuildHitRing, BuildHurt and BuildPosseHold, which
            // all add to it.
            _root = E("hud-root");
            _root.pickingMode = PickingMode.Ignore;
            ui.Add(_root);

            // health plate
            var plate = E("plate health");
            var icon = L("health-icon", "♥");
            plate.Add(icon);
            var col = E("health-col");
            var row = E("health-row");
            _hp = L("hud-text health-value", "100");
            _hpMax = L("health-max", "/ 100");
            row.Add(_hp);
            row.Add(_hpMax);
            col.Add(row);
            var bar = E("bar");
            _hpLag = E("bar-lag");
            bar.Add(_hpLag);
            _hpFill = E("bar-fill");
            bar.Add(_hpFill);
            for (int k = 1; k < 4; k++) // three ticks: you know where you stand at a glance
            {
                var tick = E("bar-tick");
                // Ticks at 25 %, 50 % and 75 % of the bar width.
                tick.style.left = new StyleLength(Length.Percent(k * 25f));
                bar.Add(tick);
            }
            col.Add(bar);
            plate.Add(col);
            _health = plate;
            // Hidden until Update decides from the top bar state.
            _health.style.display = DisplayStyle.None;
            ui.Add(_health);

            _hints = E("key-hints");
            _hints.pickingMode = PickingMode.Ignore;
            _root.Add(_hints);

            _kit = L("plate hud-small medkit");
            _root.Add(_kit);

            // weapon plate
            var weaponPlate = E("plate weapon");
            _weapon = L("weapon-name", "REVOLVER");
            weaponPlate.Add(_weapon);
            var ammoVisuals = E("ammo-visual-row");
            BuildAmmoVisuals(ammoVisuals);
            var ammoRow = E("ammo-row");
            _ammo = L("ammo-count", "6");
            _ammoSize = L("ammo-size", "/ 6");
            ammoRow.Add(_ammo);
            ammoRow.Add(_ammoSize);
            ammoVisuals.Add(ammoRow);
            weaponPlate.Add(ammoVisuals);
            // Starts hidden through the "hidden" class, which UpdateAmmoVisuals toggles.
            _reloadLabel = L("reload-label hidden");
            weaponPlate.Add(_reloadLabel);
            var keys = E("weapon-keys");
            for (int i = 0; i < 3; i++)
            {
                // Keys read 1–3, and Update maps index k to WeaponKind k.
                _keys[i] = L("key", (i + 1).ToString());
                keys.Add(_keys[i]);
            }
            weaponPlate.Add(keys);
            _root.Add(weaponPlate);

            var cross = E("crosshair");
            for (int i = 0; i < 4; i++)
            {
                _ticks[i] = E("cross-tick");
                cross.Add(_ticks[i]);
            }
            _root.Add(cross);
            // Hit marker starts hidden; Update toggles its hidden, kill and head classes.
            _hit = L("hitmarker hidden", "×");
            _root.Add(_hit);
            BuildHitRing();
            BuildHurt();
            _zoneWarn = L("zone-warn hidden");
            _root.Add(_zoneWarn);
            BuildPosseHold();

            // capture plate
            _capture = E("plate capture-here");
            _capture.pickingMode = PickingMode.Ignore;
            _lodeTitle = L("lode-title");
            _capture.Add(_lodeTitle);
            // The "lode" plate holds the point and district chip rows; it is added to the root
            // only after both rows are filled.
            var lode = E("plate lode");
            var lodeBar = E("lode-bar");
            // Blue fill lives in the left half and red in the right. Negative progress fills blue,
            // positive fills red.
            var leftHalf = E("lode-half lode-left");
            _lodeBlue = E("lode-blue");
            leftHalf.Add(_lodeBlue);
            var rightHalf = E("lode-half");
            _lodeRed = E("lode-red");
            rightHalf.Add(_lodeRed);
            lodeBar.Add(leftHalf);
            lodeBar.Add(rightHalf);
            lodeBar.Add(E("lode-mid"));
            _capture.Add(lodeBar);
            _root.Add(_capture);

            var points = E("point-chips");
            for (int i = 0; i < 3; i++)
            {
                _pointChips[i] = L("point-chip");
                points.Add(_pointChips[i]);
            }
            lode.Add(points);
            var districts = E("point-chips district-chips");
            for (int i = 0; i < _districtChips.Length; i++)
            {
                _districtChips[i] = L("point-chip district-chip");
                districts.Add(_districtChips[i]);
            }
            _townCount = L("town-count");
            districts.Add(_townCount);
            lode.Add(districts);
            _root.Add(lode);
            _lodePlate = lode;
            // The whole root starts hidden until the first Update decides.
            _root.style.display = DisplayStyle.None;

            // top bar
            _top = E("plate topbar");
            _top.pickingMode = PickingMode.Ignore;
            _topTitle = L("top-title");
            _top.Add(_topTitle);
            var resRow = E("res-row");
            // Four resource chips, filled by UpdateTopBar in the order wood, silver, dollars,
            // food.
            for (int k = 0; k < _resVal.Length; k++)
            {
                VisualElement chip = E("res-chip");
                _resCap[k] = L("res-cap");
                _resVal[k] = L("res-val", "0");
                chip.Add(_resCap[k]);
                chip.Add(_resVal[k]);
                resRow.Add(chip);
            }
            _top.Add(resRow);
            _resRow = resRow;
            _topWorkers = L("hud-small top-line");
            _topGate = L("hud-small top-line");
            _topNext = L("hud-small top-line");
            _top.Add(_topWorkers);
            _top.Add(_topGate);
            _top.Add(_topNext);
            _top.style.display = DisplayStyle.None;
            ui.Add(_top);

            // Added last to the document root, so the death panel and the wheel draw above the
            // earlier siblings.
            BuildDeathPanel(ui);
            BuildWheel(ui);
        }

        void BuildWheel(VisualElement ui)
        {
            // A 340 px circle centred on screen: 50 % offsets with −170 margins, and a 170 px
            // corner radius rounds it fully.
            _wheel = new VisualElement { pickingMode = PickingMode.Ignore };
            _wheel.style.position = Position.Absolute;
            _wheel.style.left = new StyleLength(Length.Percent(50f));
            _wheel.style.top = new StyleLength(Length.Percent(50f));
            _wheel.style.width = _wheel.style.height = 340f;
            _wheel.style.marginLeft = _wheel.style.marginTop = -170f;
            _wheel.style.backgroundColor = new Color(0.10f, 0.06f, 0.03f, 0.62f);
            _wheel.style.borderBottomLeftRadius = _wheel.style.borderBottomRightRadius =
                _wheel.style.borderTopLeftRadius = _wheel.style.borderTopRightRadius = 170f;
            _wheel.style.borderLeftWidth = _wheel.style.borderRightWidth =
                _wheel.style.borderTopWidth = _wheel.style.borderBottomWidth = 3f;
            _wheel.style.borderLeftColor = _wheel.style.borderRightColor =
                _wheel.style.borderTopColor = _wheel.style.borderBottomColor = new Color(0.79f, 0.63f, 0.31f, 0.9f);
            (RequestKind, float, float)[] spots =
            {
                (RequestKind.Ammo, 0f, -1f),
                (RequestKind.Medic, 1f, 0f),
                (RequestKind.Fire, 0f, 1f),
                (RequestKind.Backup, -1f, 0f),
            };
            // Each 150×40 label is centred on its spot: 95 = 170 − 75 and 150 = 170 − 20. Medic at
            // (1, 0) gets left 205, centring it 110 px right of the middle; positive dy points
            // down, so Fire sits at the bottom and Ammo at the top.
            foreach (var (kind, dx, dy) in spots)
            {
                var lab = new Label { pickingMode = PickingMode.Ignore };
                lab.style.position = Position.Absolute;
                lab.style.width = 150f;
                lab.style.height = 40f;
                lab.style.left = 95f + dx * WheelRadiusX;
                lab.style.top = 150f + dy * WheelRadiusY;
                lab.style.unityTextAlign = TextAnchor.MiddleCenter;
                lab.style.fontSize = 19f;
                lab.style.unityFontStyleAndWeight = FontStyle.Bold;
                lab.style.color = WheelText;
                // Labels are stored by RequestKind value, so the four kinds must cast to 0–3.
                // UpdateWheel maps the loop index back to a kind the same way.
                _wheelLabels[(int)kind] = lab;
                _wheel.Add(lab);
            }
            // A 14 px dot with 7 px corner radius, i.e. a circle, marking the pointer's travel.
            _wheelDot = new VisualElement { pickingMode = PickingMode.Ignore };
            _wheelDot.style.position = Position.Absolute;
            _wheelDot.style.width = _wheelDot.style.height = 14f;
            _wheelDot.style.borderBottomLeftRadius = _wheelDot.style.borderBottomRightRadius =
                _wheelDot.style.borderTopLeftRadius = _wheelDot.style.borderTopRightRadius = 7f;
            _wheelDot.style.backgroundColor = WheelGold;
            _wheel.Add(_wheelDot);
            _wheel.style.display = DisplayStyle.None;
            ui.Add(_wheel);
        }

        void UpdateWheel()
        {
            if (_wheel == null)
            {
                return;
            }
            // The wheel is open only while the root shows and the avatar reports its wheel open.
            bool open = _showing && PlayerAvatar.LocalWheelOpen;
            _wheel.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
            if (!open)
            {
                return;
            }
            RequestKind? pick = PlayerAvatar.LocalWheelPick;
            for (int k = 0; k < _wheelLabels.Length; k++)
            {
                Label lab = _wheelLabels[k];
                bool hit = pick.HasValue && (int)pick.Value == k;
                // Text, colour and size are rewritten every open frame; the picked entry turns
                // gold and grows from 19 to 23 px.
                lab.text = Loc.T(RequestWheelRules.Name((RequestKind)k)).ToUpperInvariant();
                lab.style.color = hit ? WheelGold : WheelText;
                lab.style.fontSize = hit ? 23f : 19f;
            }
            Vector2 travel = PlayerAvatar.LocalWheelTravel;
            // 163 = 170 − 7 centres the dot at rest. travel.y is subtracted because panel y grows
            // downward.
            _wheelDot.style.left = 163f + travel.x;
            _wheelDot.style.top = 163f - travel.y;
        }

        /// <summary>While the marshal HUD is up, this HUD's top bar, lode plate and health stay hidden.</summary>
        void LateUpdate()
        {
            // Runs after Update each frame, overriding only the display styles. The flags behind
            // TopBarShowing and HealthShowing keep Update's values.
            if (!MarshalHud.Showing)
            {
                return;
            }
            if (_top != null)
            {
                _top.style.display = DisplayStyle.None;
            }
            if (_lodePlate != null)
            {
                _lodePlate.style.display = DisplayStyle.None;
            }
            if (_health != null)
            {
                _health.style.display = DisplayStyle.None;
            }
        }

        /// <summary>
        /// For example, (120, 15) gives "120  +15", and a rate of 0 or below gives just "120".
        /// </summary>
        static string ResText(int amount, int perMinute) =>
            perMinute > 0 ? amount + "  +" + perMinute : amount.ToString();

        public static bool TopBarShowing => _instance != null && _instance._topShowing;

        void UpdateTopBar(PlayerAvatar me, MatchState ms)
        {
            // Unlike the root, the top bar stays up while dead. It needs an avatar and match
            // state, panels not disabled and no winner.
            _topShowing = me != null && ms != null && !Disabled && ms.Winner == Team.None;
            _top.style.display = _topShowing ? DisplayStyle.Flex : DisplayStyle.None;
            if (!_topShowing)
            {
                return;
            }
            Team team = me.Team;
            Era era = ms.EraOf(team);
            KingdomStats tk = ms.Stats(team);
            SetClass(_top, "team-red", team == Team.Red);
            SetClass(_top, "team-blue", team == Team.Blue);

            // The marshal AI/player note is left out while the draft clock runs.
            string king = ms.DraftSeconds > 0 ? "" : "  ·  " + Loc.T(ms.KingIsAI(team) ? "Marshal: AI" : "Marshal: player");
            _topTitle.text = $"{Loc.TeamName(team)}  ·  {Loc.T(me.Role == Role.Marshal ? "Marshal" : "Gunslinger")}  ·  {Loc.T(AgeRules.AgeName(era))}".ToUpperInvariant() + king;

            // the next-age line is a commander's read
            bool commander = me.Role == Role.Marshal;
            // The resource row is hidden while the marshal HUD is up.
            _resRow.style.display = MarshalHud.Showing ? DisplayStyle.None : DisplayStyle.Flex;
            _resCap[0].text = Loc.T("Wood").ToUpperInvariant();
            _resCap[1].text = Loc.T("Silver").ToUpperInvariant();
            _resCap[2].text = Loc.T("Dollars").ToUpperInvariant();
            _resCap[3].text = Loc.T("Food").ToUpperInvariant();
            _resVal[0].text = ResText(tk.Wood, tk.RateWood);
            // The silver chip reads tk.Stone and the dollar chip reads tk.Gold, each with its own
            // rate.
            _resVal[1].text = ResText(tk.Stone, tk.RateSilver);
            _resVal[2].text = ResText(tk.Gold, tk.RateGold);
            _resVal[3].text = ResText(tk.Food, tk.RateFood);
            // The upkeep note shows the population cut as a percentage. A multiplier of 0.85 shows
            // −15 %; a result of 0 or less hides the note.
            int upkeepPct = Mathf.RoundToInt((1f - Upkeep.Mul(tk.PopUsed)) * 100f);
            _topWorkers.text = Loc.F("Population {0}/{1}", tk.PopUsed, MarshalHud.CapOf(tk))
                + (upkeepPct > 0 ? $"  {Loc.F("(upkeep −{0} % $ and food)", upkeepPct)}" : "")
                + $"     {Loc.F("Deputies: {0}   Doctors: {1}", tk.Guards, tk.Healers)}";

            _topGate.text = Loc.F("Camp core: {0}", Loc.T(Roster.CoreName(Roster.CoreLevel(era))))
                + $"  ·  {Loc.T(GameHud.EraName(era))}";
            _topNext.style.display = commander ? DisplayStyle.Flex : DisplayStyle.None;
            AgeBlock block = ms.AgeCheck(team);
            // The final era shows a fixed line. Otherwise the next age and its cost are shown, and
            // the age's requirement is appended unless AgeCheck reports Ok or NoResources.
            _topNext.text = EraRules.IsFinal(era) ? Loc.T("Final stage reached")
                : Loc.F("U: advance to {0} ({1})", Loc.T(AgeRules.AgeName(EraRules.Next(era))), GameHud.CostText(EraRules.UpgradeCost(era)))
                    + (block == AgeBlock.Ok || block == AgeBlock.NoResources ? "" : "\n" + Loc.T(AgeRules.NeedsKey(era)));
        }

        // ── health plate with a lagging bar ──
        public static bool HealthShowing => _instance != null && _instance._healthShowing;

        void UpdateHealth(Unit unit)
        {
            // Non-positive max health gives an empty bar instead of dividing by zero.
            float frac = unit.MaxHealth > 0 ? Mathf.Clamp01((float)unit.Health / unit.MaxHealth) : 0f;
            _hp.text = unit.Health.ToString();
            _hpMax.text = "/ " + unit.MaxHealth;
            _hpFill.style.width = new StyleLength(Length.Percent(frac * 100f));
            // The lag bar jumps up at once on heals and drains at half a bar per second after
            // damage. From 100 % to 40 %, it meets the fill after 1.2 s.
            _lagFrac = frac > _lagFrac ? frac : Mathf.MoveTowards(_lagFrac, frac, Time.deltaTime * 0.5f);
            _hpLag.style.width = new StyleLength(Length.Percent(_lagFrac * 100f));
            // Below 30 % the fill is marked low, from 30 % to under 60 % mid, and above that
            // neither.
            SetClass(_hpFill, "low", frac < 0.3f);
            SetClass(_hpFill, "mid", frac >= 0.3f && frac < 0.6f);
        }

        // ── the zone countdown: nearing the edge, then the clock ────────────
        void UpdateZoneWarning(PlayerAvatar me)
        {
            // The zone is ticked on every shown frame with the horizontal position and frame time,
            // whether or not the warning is visible.
            Vector3 pos = me.transform.position;
            _zone.Tick(pos.x, pos.z, Time.deltaTime);
            bool show = _zone.State != ZoneState.Inside;
            SetClass(_zoneWarn, "hidden", !show);
            if (!show)
            {
                return;
            }
            SetClass(_zoneWarn, "danger", _zone.State == ZoneState.Outside);
            // Warning state shows the edge message. Outside shows either the losing-health message
            // while hurting or a countdown rounded up, e.g. 4.2 s reads 5.
            _zoneWarn.text = _zone.State == ZoneState.Warning
                ? Loc.T("You are nearing the edge of the valley.")
                : (_zone.Hurting ? Loc.T("You are outside the valley and losing health!") : Loc.F("Return to the valley! {0} s", Mathf.CeilToInt(_zone.SecondsLeft)));
        }

        // ── the dismiss hold: hold the key to send the escort home ──────────────
        void BuildPosseHold()
        {
            // An absolute plate centred horizontally, 28 px below screen centre, just under the
            // crosshair. It starts hidden through its class.
            _posseHold = E("plate hidden");
            _posseHold.pickingMode = PickingMode.Ignore;
            _posseHold.style.position = Position.Absolute;
            _posseHold.style.left = new StyleLength(Length.Percent(50f));
            _posseHold.style.top = new StyleLength(Length.Percent(50f));
            _posseHold.style.width = 200f;
            _posseHold.style.marginLeft = -100f;
            _posseHold.style.marginTop = 28f;
            _posseHold.style.alignItems = Align.Center;
            _posseHold.style.paddingTop = 4f;
            _posseHold.style.paddingBottom = 5f;
            _posseHoldLabel = L("reload-label");
            _posseHold.Add(_posseHoldLabel);
            var bar = E("queue-bar");
            bar.style.alignSelf = Align.Stretch;
            _posseHoldFill = E("queue-fill");
            bar.Add(_posseHoldFill);
            _posseHold.Add(bar);
            _root.Add(_posseHold);
        }

        void UpdatePosseHold()
        {
            // Progress counts only while an escort exists, and the plate appears from 7 %, so a
            // brief tap does not flash it.
            float progress = Posse.LocalCount > 0 ? Posse.LocalHoldProgress : 0f;
            bool show = progress >= 0.07f;
            SetClass(_posseHold, "hidden", !show);
            if (!show)
            {
                return;
            }
            _posseHoldLabel.text = Loc.T("Dismissing escort…");
            _posseHoldFill.style.width = new StyleLength(Length.Percent(progress * 100f));
        }

        // ── the ammo readout: visual first, numeral second ──────────────
        static Texture2D Icon(string name) => Resources.Load<Texture2D>("UI/Icons/" + name);

        static VisualElement Img(string cls, string icon)
        {
            // The background is set only when the icon loads; without it the element is still
            // created and styled.
            var v = E(cls);
            Texture2D t = Icon(icon);
            if (t != null)
            {
                v.style.backgroundImage = new StyleBackground(t);
            }
            return v;
        }

        /// <summary>
        /// All three displays are built once. UpdateAmmoVisuals shows the one for the weapon in
        /// hand.
        /// </summary>
        void BuildAmmoVisuals(VisualElement parent)
        {
            _cylinder = Img("ammo-cylinder", "ammo_revolver_cylinder");
            _cylRounds = new VisualElement[6];
            for (int i = 0; i < 6; i++)
            {
                var round = Img("ammo-round", "ammo_revolver_round");
                // For the top chamber (64, 30): left = 52 × 0.65625 = 34.125 and top = 18 ×
                // 0.65625 = 11.8125.
                round.style.left = (CylinderChambers[i].x - 12f) * VisualCaliber;
                round.style.top = (CylinderChambers[i].y - 12f) * VisualCaliber;
                round.style.width = 15.75f;
                round.style.height = 15.75f;
                _cylinder.Add(round);
                _cylRounds[i] = round;
            }
            parent.Add(_cylinder);
            _barrels = Img("ammo-cylinder", "ammo_shotgun_barrels");
            _shells = new VisualElement[2];
            for (int i = 0; i < 2; i++)
            {
                var shell = Img("ammo-round", "ammo_shotgun_shell");
                // For the left barrel (38, 64): left = 16 × 0.65625 = 10.5 and top = 42 × 0.65625
                // = 27.5625.
                shell.style.left = (ShotgunChambers[i].x - 22f) * VisualPellet;
                shell.style.top = (ShotgunChambers[i].y - 22f) * VisualPellet;
                shell.style.width = 28.875f;
                shell.style.height = 28.875f;
                _barrels.Add(shell);
                _shells[i] = shell;
            }
            parent.Add(_barrels);
            _rifleRow = E("ammo-rifle-row");
            _rifleRounds = new VisualElement[5];
            // Each rifle round sits inside its own slot image, so an empty slot stays visible when
            // the round is hidden.
            for (int i = 0; i < 5; i++)
            {
                var slot = Img("ammo-rifle-slot", "ammo_rifle_slot");
                var round = Img("ammo-rifle-round", "ammo_rifle_round");
                slot.Add(round);
                _rifleRow.Add(slot);
                _rifleRounds[i] = round;
            }
            parent.Add(_rifleRow);
        }

        void UpdateAmmoVisuals(FpsMotor motor)
        {
            WeaponKind weapon = motor.CurrentWeapon;
            _cylinder.style.display = weapon == WeaponKind.Revolver ? DisplayStyle.Flex : DisplayStyle.None;
            _barrels.style.display = weapon == WeaponKind.Shotgun ? DisplayStyle.Flex : DisplayStyle.None;
            _rifleRow.style.display = weapon == WeaponKind.Rifle ? DisplayStyle.Flex : DisplayStyle.None;
            // Any weapon other than shotgun or revolver uses the rifle rounds, though the rifle
            // row is displayed only for Rifle.
            VisualElement[] shown = weapon switch
            {
                WeaponKind.Shotgun => _shells,
                WeaponKind.Revolver => _cylRounds,
                _ => _rifleRounds,
            };
            int rounds = motor.ShownRounds;
            for (int i = 0; i < shown.Length; i++)
            {
                // A round shows when its index is below both ShownRounds and MagazineSize; 4 of 6
                // shows chambers 0–3. Hidden visibility keeps the layout in place.
                shown[i].style.visibility = i < rounds && i < motor.MagazineSize ? Visibility.Visible : Visibility.Hidden;
            }

            // pending actions claim the line: the bundle, reloading, a skill, then restocking
            bool sweepNow = !motor.Reloading && Time.time - motor.RestockedAt < 1.2f;
            PlayerAvatar me = PlayerAvatar.Local;
            // Healing counts only while a skill is busy, has a target and has made some progress.
            bool healing = me != null && me.SkillBusy && PlayerAvatar.LocalSkillTarget != null && me.SkillProgress01 > 0f;
            float dynamite = DynamiteBelt.LocalLastStand01;
            SetClass(_reloadLabel, "hidden", !motor.Reloading && !sweepNow && !healing && dynamite <= 0f);
            if (dynamite > 0f)
            {
                _reloadLabel.text = Loc.F("Lighting the bundle… {0} %", Mathf.RoundToInt(dynamite * 100f));
            }
            else if (motor.Reloading)
            {
                _reloadLabel.text = Loc.T("Reloading…");
            }
            else if (healing)
            {
                // A revive shows one percentage. A repair shows progress out of 100 followed by a
                // percent sign.
                _reloadLabel.text = PlayerAvatar.LocalSkillIsRevive
                    ? Loc.F("Patching up {0}… {1} %", PlayerAvatar.LocalSkillTarget, Mathf.RoundToInt(me.SkillProgress01 * 100f))
                    : $"{Loc.F("Repairing {0}: {1} / {2}", PlayerAvatar.LocalSkillTarget, Mathf.RoundToInt(me.SkillProgress01 * 100f), 100)} %";
            }
            else if (sweepNow)
            {
                _reloadLabel.text = Loc.T("Restocking ammo…");
            }
        }

        // Key hints: what the local avatar can do right now – content is rebuilt only when it changes.
        void UpdateHints(FpsMotor motor, MatchState ms, PlayerAvatar me, KingCommand king)
        {
            // The list is recomputed every frame, but the chips are rebuilt only when its
            // signature changes.
            var hints = new List<(string k, string d)>();
            if (PlayerAvatar.LocalHorseHint != null && PlayerAvatar.LocalSkillHint == null)
            {
                // Horse and gun prompts give way to a skill prompt; the horse prompt and the skill
                // prompt both use the Climb key.
                hints.Add((KeyBindings.Label(GameKey.Climb), Loc.T(PlayerAvatar.LocalHorseHint)));
            }
            // the lasso only exists for the lassoer
            if (me.Role == Role.Gunslinger && me.Class == GunslingerClass.Rider)
            {
                hints.Add((KeyBindings.Label(GameKey.Lasso), Loc.T("Lasso")));
            }
            if (PlayerAvatar.LocalGunHint != null && PlayerAvatar.LocalSkillHint == null)
            {
                // A keyless gun prompt shows "…" instead of a key.
                hints.Add((PlayerAvatar.LocalGunKeyless ? "…" : KeyBindings.Label(GameKey.Climb), Loc.T(PlayerAvatar.LocalGunHint)));
            }
            if (PlayerAvatar.LocalGunFireHint != null)
            {
                hints.Add((Loc.T("LMB"), Loc.T(PlayerAvatar.LocalGunFireHint)));
                hints.Add(($"{KeyBindings.Label(GameKey.Forward)} / {KeyBindings.Label(GameKey.Back)}", Loc.T("push the gun")));
            }
            if (PlayerAvatar.LocalSkillHint != null)
            {
                // drop the part before ':' and keep the already translated action
                hints.Add((KeyBindings.Label(GameKey.Climb), PlayerAvatar.LocalSkillHint.Substring(PlayerAvatar.LocalSkillHint.IndexOf(':') + 1).Trim()));
            }
            // Only avatars without KingCommand see this. It needs limited ammo and a reserve under
            // half the pouch, so a pouch of 30 shows it at 14 and below.
            if (king == null && motor.LimitedAmmo && motor.Reserve < motor.PouchSize / 2)
            {
                hints.Add((KeyBindings.Label(GameKey.Request), Loc.T("Ask for ammo")));
            }
            if (Posse.LocalCanRecruit)
            {
                hints.Add((KeyBindings.Label(GameKey.Posse), Loc.T("With me, boys! (escort)")));
            }
            if (DynamiteBelt.LocalCanDefuse)
            {
                hints.Add((KeyBindings.Label(GameKey.Climb), Loc.T("Stamp out the fuse")));
            }
            if (TowerClimb.Hint != null)
            {
                // Known TowerClimb hints map to their action; any other non-null hint reads "Climb
                // the tower".
                string climbHint = TowerClimb.Hint == "E climb down" ? "Climb down"
                    : TowerClimb.Hint == "E hide in the building" ? "Hide in the building"
                    : TowerClimb.Hint == "E leave the building" ? "Leave the building"
                    : "Climb the tower";
                hints.Add((KeyBindings.Label(GameKey.Climb), Loc.T(climbHint)));
            }

            // Visibility is set every frame, even when the content is unchanged.
            _hints.style.display = hints.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            var sb = new System.Text.StringBuilder();
            foreach ((string k, string d) in hints)
            {
                // The signature joins each key and description, ending each pair with '|'.
                sb.Append(k).Append(d).Append('|');
            }
            string sig = sb.ToString();
            if (sig == _hintSig)
            {
                return;
            }
            _hintSig = sig;
            // The old chips are cleared and the whole list is rebuilt in order.
            _hints.Clear();
            foreach ((string k, string d) in hints)
            {
                var chip = E("key-chip");
                chip.Add(L("key-cap", k));
                chip.Add(L("key-text", d));
                _hints.Add(chip);
            }
        }

        static void SetClass(VisualElement e, string cls, bool on)
        {
            if (on)
            {
                e.AddToClassList(cls);
            }
            else
            {
                e.RemoveFromClassList(cls);
            }
        }

        void Update()
        {
            Keyboard key = Keyboard.current;
            // F9 works even before Build. Keyboard.current is null when no keyboard is present.
            if (key != null && key.f9Key.wasPressedThisFrame) // show/hide the panels
            {
                Disabled = !Disabled;
            }
            // Nothing else runs until Build has created the root.
            if (_root == null)
            {
                return;
            }

            PlayerAvatar me = PlayerAvatar.Local;
            MatchState ms = MatchState.Instance;
            KingCommand king = me != null ? me.GetComponent<KingCommand>() : null;
            // In body means alive with no winner yet, and either no KingCommand or one that has
            // descended.
            bool inBody = me != null && ms != null && !me.Dead && ms.Winner == Team.None
                && (king == null || king.Descended);

            // The top bar updates first because _healthShowing below depends on _topShowing from
            // this frame.
            if (_top != null)
            {
                UpdateTopBar(me, ms);
            }

            _showing = inBody && !Disabled;
            _root.style.display = _showing ? DisplayStyle.Flex : DisplayStyle.None;
            // Health follows the top bar and also needs a living avatar, so it can show while the
            // root is hidden.
            _healthShowing = _topShowing && me != null && !me.Dead;
            _health.style.display = _healthShowing ? DisplayStyle.Flex : DisplayStyle.None;
            if (_healthShowing)
            {
                UpdateHealth(me.Unit);
            }
            // Hurt, death panel and wheel update even while the root is hidden; the death panel
            // and wheel are not under the root.
            UpdateHurt(me);
            if (_death != null)
            {
                UpdateDeathPanel(me, ms);
            }
            UpdateWheel();
            // Everything below needs a living avatar, a motor and match state, which inBody
            // guarantees when showing.
            if (!_showing)
            {
                return;
            }
            UpdateZoneWarning(me);
            UpdateHitRing(me);
            Unit unit = me.Unit;
            FpsMotor motor = me.Motor;
            bool hasMedkit = ms.MedkitUnlocked(me.Team);
            _kit.style.display = hasMedkit ? DisplayStyle.Flex : DisplayStyle.None;
            if (hasMedkit)
            {
                // Healing text takes priority, then the charge count when above one, then ready,
                // then empty. The heal amount is passed as 50.
                _kit.text = motor.Healing ? Loc.T("Healing…")
                    : motor.MedkitCharges > 1 ? Loc.F("4 medkit ×{1} (heals {0} HP, allies too)", 50, motor.MedkitCharges)
                    : motor.MedkitReady ? Loc.F("4 medkit (heals {0} HP)", 50) : Loc.T("No medkit left");
            }
            _weapon.text = Loc.T(KingCommand.WeaponName(motor.CurrentWeapon)).ToUpperInvariant();
            // Gunslingers other than Deputy get their class name in front of the weapon.
            if (me.Role == Role.Gunslinger && me.Class != GunslingerClass.Deputy)
            {
                _weapon.text = $"{Loc.T(ClassRules.Name(me.Class)).ToUpperInvariant()} · {_weapon.text}";
            }
            _ammo.text = motor.ShownRounds.ToString();
            // Limited ammo shows the reserve after the slash; otherwise the magazine size.
            _ammoSize.text = motor.LimitedAmmo
                ? "/ " + motor.Reserve
                : "/ " + motor.MagazineSize;
            // The empty class marks a limited reserve at zero or below.
            SetClass(_ammoSize, "empty", motor.LimitedAmmo && motor.Reserve <= 0);
            UpdateAmmoVisuals(motor);
            UpdateHints(motor, ms, me, king);

            // Keys 0–2 are cast to WeaponKind. The held weapon is lit and unusable ones are marked
            // locked.
            for (int k = 0; k < 3; k++)
            {
                var weapon = (WeaponKind)k;
                SetClass(_keys[k], "active", motor.CurrentWeapon == weapon);
                SetClass(_keys[k], "locked", !motor.CanUse(weapon));
            }

            // The marker shows until FpsMotor.HitMarkerUntil. The kill class is set independently
            // of the hit state.
            bool hit = Time.time < FpsMotor.HitMarkerUntil;
            SetClass(_hit, "hidden", !hit);
            SetClass(_hit, "kill", FpsMotor.HitMarkerKill);
            // headshots get their own mark
            SetClass(_hit, "head", FpsMotor.HitMarkerHead && !FpsMotor.HitMarkerKill);
            UpdateCrosshair();
            UpdatePosseHold();
            if (_lodePlate != null)
            {
                // The lode plate takes the under-score class while the marshal score panel shows.
                SetClass(_lodePlate, "under-score", MarshalHud.ScoreShowing);
            }

            // district, point and town ownership
            string showdown = ms.ShowdownTag();
            // A district is looked up only for a living unit, and a capture point only when no
            // district is underfoot.
            TownDistrict here = me.Unit != null && me.Unit.Alive ? TownDistrict.At(me.transform.position) : null;
            CapturePointId? point = here != null ? null : PointHere(me);
            for (int i = 0; i < 3; i++)
            {
                var id = (CapturePointId)i;
                Team owner = ms.PointOwner(id);
                // Point labels are fixed per id; the station adds the train countdown while
                // TrainIn is positive.
                string label = (id == CapturePointId.Station ? Loc.T("Station")
                    : id == CapturePointId.Ranch ? Loc.T("Ranch") : Loc.T("Lode")).ToUpperInvariant();
                if (id == CapturePointId.Station && ms.TrainIn > 0)
                {
                    label += $"  · {ms.TrainIn} s";
                }
                _pointChips[i].text = label;
                // Unowned chips use a fixed grey; owned ones take the owner's team colour.
                _pointChips[i].style.backgroundColor = owner == Team.None
                    ? new Color(0.35f, 0.32f, 0.28f, 0.9f) : Unit.TeamColor(owner);
                SetClass(_pointChips[i], "contested", ms.PointContested(id));
                SetClass(_pointChips[i], "here", point.HasValue && point.Value == id);
            }
            for (int i = 0; i < _districtChips.Length; i++) // the six districts, each in its owner's colour
            {
                var id = (DistrictId)i;
                Team owner = ms.DistrictOwner(id);
                string label = Loc.T(TownDistrictRules.ShortName(id)).ToUpperInvariant();
                if (id == DistrictId.TownHall)
                {
                    // The town hall gets a star and, when present, the showdown tag.
                    label = "★ " + label + (showdown.Length > 0 ? $"  · {showdown}" : "");
                }
                _districtChips[i].text = label;
                _districtChips[i].style.backgroundColor = owner == Team.None
                    ? new Color(0.35f, 0.32f, 0.28f, 0.9f) : Unit.TeamColor(owner);
                SetClass(_districtChips[i], "contested", ms.DistrictContested(id));
                SetClass(_districtChips[i], "here", here != null && here.Id == id);
            }
            // The town total is the fixed six districts. The rule class marks this team as town
            // ruler.
            _townCount.text = Loc.F("TOWN {0} / {1}", ms.DistrictsHeld(me.Team), 6);
            SetClass(_townCount, "rule", ms.TownRuler == me.Team);

            // the capture plate: the district under you; otherwise the point under you,
            // otherwise a territory point, the ranch or a claim
            string capName = null, cont = null;
            Team capOwner = Team.None;
            bool capContested = false;
            float capFrac = 0f;
            // The first matching source fills name, progress, owner, contest flag and idle line
            // for the shared plate code below.
            if (here != null)
            {
                DistrictId id = here.Id;
                capName = TownDistrictRules.Name(id);
                capFrac = ms.DistrictProgress(id);
                capOwner = ms.DistrictOwner(id);
                capContested = ms.DistrictContested(id);
                cont = Loc.T(TownDistrictRules.Bonus(id));
                if (id == DistrictId.TownHall && showdown.Length > 0)
                {
                    cont = showdown;
                }
            }
            else if (point.HasValue)
            {
                CapturePointId id = point.Value;
                capName = id == CapturePointId.Station ? "Station"
                    : id == CapturePointId.Ranch ? "Ranch" : "Silver lode";
                capFrac = ms.PointProgress(id);
                capOwner = ms.PointOwner(id);
                capContested = ms.PointContested(id);
                // The lode line's silver, dollars and interval are passed as fixed values 8, 4 and
                // 6.
                cont = id == CapturePointId.Lode
                    ? Loc.F("ours: +{0} silver, +{1} $ every {2} s", 8, 4, 6)
                    : Loc.T("ours");
            }
            else if (me.Unit != null && me.Unit.Alive)
            {
                TerritoryPoint territory = TerritoryHere(me.transform.position);
                if (territory != null)
                {
                    capName = TerritoryRules.Name(territory.Kind);
                    capFrac = territory.Progress;
                    capOwner = territory.Owner;
                    capContested = territory.Contested;
                    // Without a GameMap the band falls back to Middle for the income figure.
                    PointBand band = GameMap.Instance != null
                        ? GameMap.Instance.BandOf(territory.transform.position) : PointBand.Middle;
                    // a territory cut off from supply pays nothing
                    cont = territory.Supplied
                        ? Loc.F(MsgPays, GameHud.CostText(TerritoryRules.PerMinute(territory.Kind, band)))
                        : Loc.T(MsgCutOff);
                }
                else if (FarmHere(me.transform.position, out FarmPoint farm))
                {
                    capName = TerritoryRules.Name(PointKind.Ranch);
                    capFrac = farm.Progress;
                    capOwner = farm.Owner;
                    capContested = farm.Contested;
                    cont = Loc.T("ours");
                }
                else if (ClaimHere(ms, me.transform.position, out int claim))
                {
                    // The claim card handles its own bar and title and returns early, skipping the
                    // shared plate code; LocalCapture stays −1.
                    ShowClaim(ms, me.Team, claim);
                    LocalCapture = -1;
                    return;
                }
            }
            // The plate is hidden during the draft even when something is underfoot.
            bool captureShown = capName != null && ms.DraftSeconds <= 0;
            _capture.style.display = captureShown ? DisplayStyle.Flex : DisplayStyle.None;
            if (!captureShown)
            {
                LocalCapture = -1;
                return;
            }
            // For example, −0.4 fills the blue half 40 % and leaves red empty; 0.7 fills red 70 %.
            _lodeBlue.style.width = new StyleLength(Length.Percent(capFrac < 0f ? -capFrac * 100f : 0f));
            _lodeRed.style.width = new StyleLength(Length.Percent(capFrac > 0f ? capFrac * 100f : 0f));
            int lodePct = 0;
            // CaptureView.State gives the state and percentage; the state's int code is published
            // as LocalCapture.
            CaptureState lodeState = CaptureView.State(me.Team, capOwner, capContested, capFrac, out lodePct);
            LocalCapture = (int)lodeState;
            // Contested, pushing and taking get their own text; any other state shows the idle
            // line from the source.
            string lodeLabel = lodeState switch
            {
                CaptureState.Contested => Loc.T("contested!"),
                CaptureState.PushingOut => Loc.F("pushing them out: {0} %", lodePct),
                CaptureState.Taking => Loc.F("taking it: {0} %", lodePct),
                _ => cont,
            };
            _lodeTitle.text = $"{Loc.T(capName).ToUpperInvariant()}  ·  {lodeLabel}";
            SetClass(_capture, "taking", lodeState == CaptureState.Taking || lodeState == CaptureState.PushingOut);
            SetClass(_capture, "contested", lodeState == CaptureState.Contested);
        }

        /// <summary>The territory point underfoot, if any.</summary>
        static TerritoryPoint TerritoryHere(Vector3 at)
        {
            // Returns the first point within 13 m horizontally, in TerritoryPoint.All order,
            // skipping null entries; height is ignored.
            foreach (TerritoryPoint point in TerritoryPoint.All)
            {
                if (point == null)
                {
                    continue;
                }
                Vector3 delta = point.transform.position - at;
                delta.y = 0f;
                if (delta.sqrMagnitude <= 13f * 13f)
                {
                    return point;
                }
            }
            return null;
        }

        static bool ClaimHere(MatchState ms, Vector3 at, out int claim)
        {
            // Returns the first claim index within 6 m horizontally; claim is −1 and the result
            // false when none is near.
            for (int i = 0; i < ms.ClaimCount; i++)
            {
                Vector3 delta = MatchState.ClaimPosition(i) - at;
                delta.y = 0f;
                if (delta.sqrMagnitude <= 6f * 6f)
                {
                    claim = i;
                    return true;
                }
            }
            claim = -1;
            return false;
        }

        /// <summary>The claim card: a free claim fills for whoever is here; an enemy stake
        /// can be pulled back out.</summary>
        public const string MsgClaimStaking = "driving the stake in: {0} %";
        public const string MsgClaimTheyStake = "the enemy is driving a stake in: {0} %";
        public const string MsgClaimOurs = "ours: +{0} silver every {1} s";
        public const string MsgClaimLosing = "they are pulling our stake: {0} %";
        public const string MsgClaimPulling = "pulling their stake out: {0} %";
        public const string MsgClaimTheirs = "theirs – stay here to pull the stake out";
        public const string MsgClaimFree = "free – stay here to drive a stake in";
        void ShowClaim(MatchState ms, Team me, int claim)
        {
            // ClaimState reports the holder, the team currently setting a stake, and progress.
            ms.ClaimState(claim, out Team holder, out Team setting, out float progress);
            int pct = Mathf.RoundToInt(progress * 100f);
            string line; Team fills;
            if (holder == Team.None)
            {
                fills = setting;
                // On a free claim the bar fills in the setting team's colour, or stays empty when
                // nobody is staking.
                line = setting == Team.None ? Loc.T(MsgClaimFree)
                    : setting == me ? Loc.F(MsgClaimStaking, pct) : Loc.F(MsgClaimTheyStake, pct);
            }
            else if (holder == me)
            {
                // ours, but the other side may be pulling it right now
                fills = progress > 0f ? Factions.Enemy(me) : me; // the bar shows the other side climbing
                line = progress > 0f ? Loc.F(MsgClaimLosing, pct) : Loc.F(MsgClaimOurs, 3, 10);
                // An idle held claim shows a full bar in our colour.
                if (progress <= 0f) progress = 1f;
            }
            else
            {
                // On an enemy claim our colour climbs while we pull; otherwise a full bar in the
                // holder's colour.
                fills = progress > 0f ? me : holder;
                line = progress > 0f ? Loc.F(MsgClaimPulling, pct) : Loc.T(MsgClaimTheirs);
                if (progress <= 0f) progress = 1f;
            }
            // Set here because the early return skips the shared display line; hidden during the
            // draft.
            _capture.style.display = ms.DraftSeconds <= 0 ? DisplayStyle.Flex : DisplayStyle.None;
            _lodeBlue.style.width = new StyleLength(Length.Percent(fills == Team.Blue ? progress * 100f : 0f));
            _lodeRed.style.width = new StyleLength(Length.Percent(fills == Team.Red ? progress * 100f : 0f));
            _lodeTitle.text = $"{Loc.T("Mining claim").ToUpperInvariant()}  ·  {line}";
            // Fighting means someone is staking a free claim, or a held claim is below full. Idle
            // held claims were set to 1, so they never count.
            bool fighting = (holder == Team.None ? setting != Team.None : progress < 1f);
            // Taking when our colour fills and contested when the other side's does; e.g. our
            // claim at 0.3 being pulled fills the enemy colour and reads contested.
            SetClass(_capture, "taking", fighting && fills == me);
            SetClass(_capture, "contested", fighting && fills != me);
        }

        /// <summary>The ranch is its own point on its own spot.</summary>
        static bool FarmHere(Vector3 at, out FarmPoint farm)
        {
            // The ranch counts within 12 m horizontally of its single instance; no instance means
            // no ranch.
            farm = FarmPoint.Instance;
            if (farm == null)
            {
                return false;
            }
            Vector3 delta = farm.transform.position - at;
            delta.y = 0f;
            return delta.sqrMagnitude <= 12f * 12f;
        }

        static CapturePointId? PointHere(PlayerAvatar me)
        {
            // Needs a map and a living unit, and returns null otherwise.
            GameMap map = GameMap.Instance;
            if (map == null || me == null || me.Unit == null || !me.Unit.Alive)
            {
                return null;
            }
            Vector3 at = me.transform.position;
            for (int i = 0; i < 3; i++)
            {
                var id = (CapturePointId)i;
                // Points are checked in the order station, ranch, lode within 13 m horizontally; a
                // point whose map transform is missing is skipped.
                Transform t = id == CapturePointId.Station ? map.Station
                    : id == CapturePointId.Ranch ? map.Ranch : map.ContestedLode;
                if (t == null)
                {
                    continue;
                }
                Vector3 d = t.position - at;
                d.y = 0f;
                if (d.sqrMagnitude <= 13f * 13f)
                {
                    return id;
                }
            }
            return null;
        }
    }
}

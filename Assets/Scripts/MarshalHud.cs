/*
 * Runs the marshal's HUD as a single UI Toolkit panel. Create makes it once after the first scene
 * load, and Build lays out both layers on Start. Each frame, Update reads the local player, the
 * match state and the player's KingCommand, and from them decides whether the main layer and the
 * score strip are shown. While the main layer is up, the refreshes run in a fixed order.
 * UpdateArmy fills the per-slot arrays and the selection set that UpdateTags and UpdateTip then
 * read. GatherPoints fills the point list that both the medallions and UpdateScore count from.
 * Pointer callbacks only set hover flags, which UpdateTip, PointerOver and the static TagUnitAt
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace DRAVOLIN
{
    // The marshal's HUD: the resources bar, the army of his own team, the capture points with their
    // medals, the tags over the units and the players, and the score strip with the match clock.
    //
    // The main layer is only on screen while the local player holds the marshal's seat: a match is
    // running, he has not descended from it and nobody has won yet. The score strip has its own rule
    // and stays up until a menu, the death screen or the end of the match covers it.
    //
    // Everything is pooled: the tags and the medals are a handful of elements on the same UI panel as
    // every other piece of HUD, moved over the camera every frame.
    public class MarshalHud : MonoBehaviour
    {
        /// <summary>
        /// The single HUD made by Create. Every static property checks it for null first and
        /// answers false, 0 or null while there is none.
        /// </summary>
        private static MarshalHud _instance;

        /// <summary>
        /// The order of the cards in the row and the set of slots FighterSlot accepts. Each slot's
        /// byte value indexes the nine-long per-slot arrays and names one bit of the card mask.
        /// </summary>
        static readonly UnitSlot[] ArmySlots =
        {
            UnitSlot.Pistolero, UnitSlot.Shotgunner, UnitSlot.Rifleman,
            UnitSlot.Doctor, UnitSlot.Cannon, UnitSlot.Gatling,
        };

        // Team colours, shared by the unit tags, the player tags and the owner colour of the medallions.
        private static readonly Color RedTeam = new Color32(0xA8, 0x32, 0x2A, 0xFF);
        /// <summary>
        /// Where no shield texture is found, a unit tag falls back to filling its shield with one
        /// of these two colours.
        /// </summary>
        private static readonly Color BlueTeam = new Color32(0x2F, 0x5C, 0x8A, 0xFF);
        /// <summary>
        /// Height above a unit's position, in world units, where its tag or a player's star is
        /// anchored.
        /// </summary>
        public const float TagHeight = 2.5f;

        // The cannon's and the gatling's tag sits higher, over the gun.
        public const float GunTagHeight = 3.2f;
        /// <summary>
        /// A medallion is anchored this far above its point's position, so it clears the building
        /// there.
        /// </summary>
        public const float PointHeight = 8f;

        // How far away a unit keeps its marker, and how far away a territory medallion keeps its.
        public const float TagMaxDistance = 260f;
        /// <summary>
        /// Both limits are compared squared against the camera distance: a unit 300 away gives
        /// 90000 &gt; 67600, so it gets no tag.
        /// </summary>
        public const float PointMaxDistance = 520f;

        // How long a card stays marked after one of its units has been hurt.
        public const float HitSeconds = 3f;

        /// <summary>
        /// Set by Create right after AddComponent, before Start runs Build, which reads its root
        /// element.
        /// </summary>
        private UIDocument _doc;
        /// <summary>
        /// The main layer, toggled only through SetShowing. It stays null until Build has run, and
        /// Update returns early until then.
        /// </summary>
        private VisualElement _root;
        private VisualElement _points;      // territory medallions, behind the army's tags
        private VisualElement _tags;        // unit and player tags
        /// <summary>
        /// Mirrors whether _root is displayed; SetShowing compares against it so the style is only
        /// touched on a change.
        /// </summary>
        private bool _showing;
        // The mouse is over the resources bar or the army panel. PointerOver is what the rest of the
        // input reads to keep ground clicks from passing through the HUD.
        private bool _overRes;
        /// <summary>
        /// Set by the army panel's own enter and leave callbacks, the same way _overRes is set by
        /// the bar's.
        /// </summary>
        private bool _overArmy;
        /// <summary>
        /// Refreshed every Update from the local player's KingCommand, and null when there is no
        /// local player or no such component. Card clicks and the player tags read it.
        /// </summary>
        private KingCommand _king;
        /// <summary>
        /// True only after Create has made the HUD and the main layer is on screen.
        /// </summary>
        public static bool Showing => _instance != null && _instance._showing;
        /// <summary>
        /// Only counts while the main layer is showing, so stale hover flags on a hidden layer
        /// cannot block clicks.
        /// </summary>
        public static bool PointerOver => Showing && (_instance._overRes || _instance._overArmy);

        // Clears the statics so that a re-host in the same process creates a fresh HUD.
        internal static void ResetStatics()
        {
            // Dropping the instance lets the static getters read as hidden at once. Clearing _tex
            // also makes Icon load textures from Resources again.
            _instance = null;
            _tex.Clear();
        }

        // The height the army panel takes up at the bottom of the screen, with its gap; 0 when hidden.
        public static float ArmyHeight
        {
            // Reads the resolved display rather than the inline style, so a panel hidden by the
            // stylesheet also counts as 0.
            get
            {
                if (!Showing || _instance._army == null || _instance._army.resolvedStyle.display != DisplayStyle.Flex)
                    return 0f;
                // Before the first layout pass the height is NaN. With a 96 px panel the result is
                // 96 + 12 = 108.
                var h = _instance._army.layout.height;
                if (float.IsNaN(h) || h <= 0f)
                    return 0f;
                return h + 12f;
            }
        }

        /// <summary>
        /// AfterSceneLoad makes this run once the first scene is loaded, with no scene object
        /// needed to host it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            // Headless batch runs get no HUD, and a second call does nothing once an instance
            // exists.
            if (_instance != null || Application.isBatchMode)
                return;
            // Without these panel settings no HUD object is made, so every static property stays
            // false, 0 or null for the session.
            var settings = Resources.Load<PanelSettings>("UI/GamePanel");
            if (settings == null)
            {
                Debug.LogWarning("[DRAVOLIN] UI/GamePanel missing – marshal HUD disabled.");
                return;
            }
            var go = new GameObject("MarshalHud");
            // Kept across scene loads so the pools and cached textures survive level changes.
            DontDestroyOnLoad(go);
            var doc = go.AddComponent<UIDocument>();
            doc.panelSettings = settings;
            // Sorts this document above documents on the same panel settings that have a lower
            // sorting order.
            doc.sortingOrder = 1f;
            // The component is added after the UIDocument is configured. Its Start, and so Build,
            // runs on a later frame, by which point _doc is assigned.
            _instance = go.AddComponent<MarshalHud>();
            _instance._doc = doc;
        }

        private void Start()
        {
            Build();
        }

        /// <summary>
        /// Splits a space-separated class list and skips empty parts, so "hud-root mh-root" gives
        /// two classes and a doubled space adds nothing.
        /// </summary>
        private static VisualElement E(string cls)
        {
            var e = new VisualElement();
            foreach (var c in cls.Split(' '))
                if (c.Length > 0)
                    e.AddToClassList(c);
            return e;
        }

        /// <summary>
        /// Same class splitting as E, but for a Label with initial text.
        /// </summary>
        private static Label L(string cls, string text = "")
        {
            var l = new Label(text);
            foreach (var c in cls.Split(' '))
                if (c.Length > 0)
                    l.AddToClassList(c);
            return l;
        }

        /// <summary>
        /// Adds or removes one class so callers can pass a bool straight from game state.
        /// </summary>
        private static void SetClass(VisualElement e, string cls, bool on)
        {
            if (on)
                e.AddToClassList(cls);
            else
                e.RemoveFromClassList(cls);
        }

        /// <summary>
        /// Caches by name, including a null result, so a missing texture triggers only one
        /// Resources lookup. A null or empty name returns null without loading anything.
        /// </summary>
        private static Texture2D Icon(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            if (!_tex.TryGetValue(name, out var tex))
            {
                tex = Resources.Load<Texture2D>("UI/Icons/" + name);
                _tex[name] = tex;
            }
            return tex;
        }

        /// <summary>
        /// Tries the main texture, then the fallback, and clears the background when neither
        /// exists. The return value tells callers whether a picture is shown, for example to reveal
        /// the letter on a resource chip or to fill a tag shield with a colour.
        /// </summary>
        private static bool SetIcon(VisualElement e, string name, string fallback = null)
        {
            var tex = Icon(name);
            if (tex == null && fallback != null)
                tex = Icon(fallback);
            e.style.backgroundImage = tex != null ? new StyleBackground(tex) : new StyleBackground(StyleKeyword.None);
            return tex != null;
        }

        /// <summary>
        /// Both stylesheets go on the document root, so the main layer and the score strip share
        /// them. A missing shared sheet is skipped silently; only the HUD's own sheet logs a
        /// warning.
        /// </summary>
        private void Build()
        {
            var doc = _doc.rootVisualElement;
            var hud = Resources.Load<StyleSheet>("UI/Hud");
            if (hud != null)
                doc.styleSheets.Add(hud);
            var own = Resources.Load<StyleSheet>("UI/MarshalHud");
            if (own != null)
                doc.styleSheets.Add(own);
            else
                Debug.LogWarning("[DRAVOLIN] UI/MarshalHud.uss missing – the marshal HUD has no layout.");

            // The root ignores picking, so clicks pass through to the game except on children that
            // keep their own picking, such as the resource bar, the chips and the army cards.
            _root = E("hud-root mh-root");
            _root.pickingMode = PickingMode.Ignore;
            doc.Add(_root);

            // The medallion layer is added before the tag layer, so medallions draw beneath the
            // unit and player tags.
            var world = E("mh-world");
            world.pickingMode = PickingMode.Ignore;
            _points = E("mh-layer");
            _tags = E("mh-layer");
            _points.pickingMode = _tags.pickingMode = PickingMode.Ignore;
            world.Add(_points);
            world.Add(_tags);
            _root.Add(world);

            BuildResources();
            BuildArmy();
            BuildTip();
            // Starts hidden; only SetShowing(true) from Update brings it up.
            _root.style.display = DisplayStyle.None;

            // The score strip hangs off the document root, not off _root, so it can stay visible
            // while the main layer is hidden.
            _scoreRoot = E("hud-root mh-score-root");
            _scoreRoot.pickingMode = PickingMode.Ignore;
            doc.Add(_scoreRoot);
            BuildScore();
            _scoreRoot.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Tracks the strip's own visibility rule in Update, independent of Showing.
        /// </summary>
        public static bool ScoreShowing => _instance != null && _instance._scoreShowing;

        // ── Resources bar ───────────────────────────────────────────────────────────────────────
        private static readonly string[] ResIcons = { "res_drevo", "res_stribro", "res_dolar", "res_jidlo" };
        private static readonly string[] ResNames = { "Wood", "Silver", "Dollars", "Food" };
        private static readonly string[] ResLetters = { "W", "S", "$", "F" };
        private static readonly string[] ResWhere =
        {
            "Wood comes from sawmills and the base camp.",
            "Silver comes from silver mines and the silver lode.",
            "Dollars come from the town quarters, the station, the base camp and saloons.",
            "Food comes from the ranch, the farm, the base camp and houses.",
        };

        /// <summary>
        /// One chip per resource; its elements are kept so SetRes can rewrite text and classes
        /// without rebuilding.
        /// </summary>
        private sealed class ResChip
        {
            public VisualElement Root;
            public VisualElement Icon;
            public Label Value;
            public Label Rate;
            public Label Fallback;      // the letter shown when the icon is missing
        }
        /// <summary>
        /// Filled in index order by BuildResources; index 4 is not here but the separate population
        /// chip.
        /// </summary>
        private readonly ResChip[] _res = new ResChip[4];
        private VisualElement _resBar;
        private VisualElement _popChip;
        private Label _popVal;
        private Label _popCap;

        // Which bar cell the pointer is over, -1 for none; 4 is the population chip.
        private int _hoverRes = -1;

        /// <summary>
        /// Builds the four resource chips, then the population chip, and hooks hover tracking both
        /// per chip and for the whole bar.
        /// </summary>
        private void BuildResources()
        {
            _resBar = E("mh-res");
            for (var i = 0; i < 4; i++)
            {
                // Copied into a per-iteration local because the for-loop variable is shared;
                // otherwise every callback would see 4.
                var idx = i;
                var chip = new ResChip { Root = E("mh-res-chip"), Icon = E("mh-res-icon") };
                chip.Fallback = L("mh-res-letter", ResLetters[i]);
                chip.Icon.Add(chip.Fallback);
                chip.Value = L("mh-res-val", "0");
                chip.Rate = L("mh-res-rate", "+0");
                chip.Root.Add(chip.Icon);
                chip.Root.Add(chip.Value);
                chip.Root.Add(chip.Rate);
                // The letter stays visible only when the icon texture is missing, so a chip always
                // shows something.
                chip.Fallback.style.display = SetIcon(chip.Icon, ResIcons[i]) ? DisplayStyle.None : DisplayStyle.Flex;

                // Every child ignores picking, so the chip root is the picked element over its
                // whole area and its enter and leave events fire cleanly.
                foreach (var child in chip.Root.Query<VisualElement>().ToList())
                    if (child != chip.Root)
                        child.pickingMode = PickingMode.Ignore;

                // Leave only clears the hover if it still points at this chip, so a late leave
                // from one chip cannot wipe the enter already recorded for its neighbour.
                chip.Root.RegisterCallback<PointerEnterEvent>(_ => _hoverRes = idx);
                chip.Root.RegisterCallback<PointerLeaveEvent>(_ =>
                {
                    if (_hoverRes == idx)
                        _hoverRes = -1;
                });
                _res[i] = chip;
                _resBar.Add(chip.Root);
            }

            // The extra "last" class lets the stylesheet treat the population chip as the bar's
            // final cell.
            _popChip = E("mh-res-chip last");
            var popIcon = E("mh-res-icon");
            SetIcon(popIcon, "res_populace");
            _popVal = L("mh-res-val", "0");
            // Shows the default era's cap until the first UpdateResources writes the real one.
            _popCap = L("mh-res-cap", "/" + Population.Cap(default(Era)));
            popIcon.pickingMode = _popVal.pickingMode = _popCap.pickingMode = PickingMode.Ignore;
            _popChip.Add(popIcon);
            _popChip.Add(_popVal);
            _popChip.Add(_popCap);
            _popChip.RegisterCallback<PointerEnterEvent>(_ => _hoverRes = 4);
            _popChip.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                if (_hoverRes == 4)
                    _hoverRes = -1;
            });
            _resBar.Add(_popChip);

            // Leaving the bar as a whole also clears the hovered cell, so no resource tip survives
            // the pointer leaving.
            _resBar.RegisterCallback<PointerEnterEvent>(_ => _overRes = true);
            _resBar.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                _overRes = false;
                _hoverRes = -1;
            });
            _root.Add(_resBar);
        }

        /// <summary>
        /// Zero reads "+0", and negatives use the "−" character instead of the hyphen: -12 gives
        /// "−12", 5 gives "+5".
        /// </summary>
        private static string Signed(int v)
        {
            if (v > 0)
                return "+" + v;
            if (v < 0)
                return "−" + (-v);
            return "+0";
        }

        /// <summary>
        /// The compact amount text uses a comma separator when Loc.Czech is set and a dot
        /// otherwise. The "long" class lets the stylesheet make room for wide numbers. A rate of
        /// zero sets neither "up" nor "down".
        /// </summary>
        private void SetRes(int i, int amount, int perMinute)
        {
            var chip = _res[i];
            var txt = ResourceText.Compact(amount, Loc.Czech ? ',' : '.');
            chip.Value.text = txt;
            SetClass(chip.Root, "long", ResourceText.IsLong(txt));
            chip.Rate.text = Signed(perMinute);
            SetClass(chip.Rate, "up", perMinute > 0);
            SetClass(chip.Rate, "down", perMinute < 0);
        }

        /// <summary>
        /// Stone feeds the silver chip and Gold the dollars chip, in the same order as ResNames.
        /// </summary>
        private void UpdateResources(KingdomStats st)
        {
            SetRes(0, st.Wood, st.RateWood);
            SetRes(1, st.Stone, st.RateSilver);
            SetRes(2, st.Gold, st.RateGold);
            SetRes(3, st.Food, st.RateFood);
            _popVal.text = st.PopUsed.ToString();
            // Uses the default era's cap whenever the reported cap is not positive, so the chip
            // never shows "/0".
            _popCap.text = "/" + CapOf(st);
            // The "full" class is on whenever used population reaches or passes the cap, for
            // example 40/40.
            SetClass(_popChip, "full", st.PopUsed >= CapOf(st));
        }

        /// <summary>
        /// A cap of 0 or less falls back to Population.Cap of the default era; any positive cap is
        /// returned unchanged.
        /// </summary>
        internal static int CapOf(KingdomStats st) => st.PopCap <= 0 ? Population.Cap(default(Era)) : st.PopCap;

        /// <summary>
        /// Builds the hover text for chip i, where 4 is the population chip. The upkeep percentage
        /// is round((1 − Upkeep.Mul(PopUsed)) × 100): a multiplier of 0.85 gives 15 and the line
        /// "(upkeep −15 % $ and food)". When the percentage is 0 the line is left out. It is
        /// appended to the population tip and to the dollars and food tips (i ≥ 2), never to wood
        /// or silver.
        /// </summary>
        private string ResTip(KingdomStats st, int i)
        {
            var upkeep = Mathf.RoundToInt((1f - Upkeep.Mul(st.PopUsed)) * 100f);
            var upkeepLine = upkeep > 0 ? "\n" + Loc.F("(upkeep −{0} % $ and food)", upkeep) : "";
            if (i == 4)
            {
                var txt = Loc.F("Population {0}/{1}", st.PopUsed, CapOf(st));
                if (st.PopUsed >= CapOf(st))
                    txt += "\n" + Loc.T("Population full – no room for more units");
                return txt + "\n" + Loc.T("The more units you keep, the fewer dollars and less food you earn (upkeep).") + upkeepLine;
            }
            // Index 3, and any other value that reaches here, reads the food rate.
            int rate = i switch
            {
                0 => st.RateWood,
                1 => st.RateSilver,
                2 => st.RateGold,
                _ => st.RateFood,
            };
            return Loc.T(ResNames[i]) + "  ·  " + Loc.F("{0} a minute", Signed(rate))
                + "\n" + Loc.T(ResWhere[i]) + (i >= 2 ? upkeepLine : "");
        }

        // ── Army panel ──────────────────────────────────────────────────────────────────────────
        private static readonly Dictionary<string, Texture2D> _tex = new();

        // What each unit IS, drawn small on his own tag over the map.
        private static string Glyph(UnitSlot s) => s switch
        {
            UnitSlot.Shotgunner => "typ_brokovnicar",
            UnitSlot.Rifleman => "typ_puskar",
            UnitSlot.Doctor => "typ_doktor",
            UnitSlot.Cannon => "typ_delo",
            UnitSlot.Gatling => "typ_gatling",
            _ => "typ_pistolnik",
        };

        /// <summary>
        /// UI elements of one army card plus the last notch count it drew.
        /// </summary>
        private sealed class Card
        {
            public UnitSlot Slot;
            public VisualElement Root;
            public VisualElement Icon;
            public VisualElement Fill;      // width = health fraction
            public Label Count;
            public readonly VisualElement[] Stars = new VisualElement[2];
            /// <summary>
            /// -1 cannot match a notch maximum, which starts at 0 each frame, so the first
            /// UpdateArmy always draws the stars.
            /// </summary>
            public int ShownNotches = -1;
        }

        /// <summary>
        /// The live cards in ArmySlots order; replaced wholesale by RebuildCards.
        /// </summary>
        private readonly List<Card> _cards = new();
        /// <summary>
        /// Computed masks are never negative, so -1 forces the first UpdateArmy to build the cards.
        /// </summary>
        private int _cardMask = -1;

        /// <summary>
        /// Per-slot totals indexed by the slot's byte value. All of these are cleared at the start
        /// of every UpdateArmy except _hitAt, which must outlive the frame.
        /// </summary>
        private readonly int[] _cnt = new int[9];
        private readonly int[] _hp = new int[9];
        private readonly int[] _max = new int[9];
        private readonly int[] _notch = new int[9];
        private readonly bool[] _sel = new bool[9];
        private readonly float[] _hitAt = new float[9];        // Time.time of the last loss of health
        /// <summary>
        /// Health per unit ObjectId from the previous frame; a drop against it marks the unit's
        /// card as hit.
        /// </summary>
        private readonly Dictionary<int, int> _lastHp = new();
        /// <summary>
        /// ObjectIds seen this frame, used to find stale _lastHp entries.
        /// </summary>
        private readonly HashSet<int> _seen = new();
        /// <summary>
        /// Scratch list, so stale ids are removed after enumerating the dictionary rather than
        /// during it.
        /// </summary>
        private readonly List<int> _gone = new();
        /// <summary>
        /// The king's selection copied into a set for quick lookups, shared by UpdateArmy and
        /// UpdateTags in the same frame.
        /// </summary>
        private readonly HashSet<Unit> _selSet = new();

        /// <summary>
        /// The card under the pointer; cleared whenever the cards are rebuilt, since the old
        /// elements are discarded.
        /// </summary>
        private Card _hoverCard;

        // ── Score & tip ─────────────────────────────────────────────────────────────────────────
        private VisualElement _scoreRoot;
        private bool _scoreShowing;
        /// <summary>
        /// Hidden until UpdateArmy finds at least one card to show.
        /// </summary>
        private VisualElement _army;
        private VisualElement _cardsRow;
        private Label _armyTitle;
        private Label _armyHelp;

        private const float StarSize = 34f;          // width/height of the player tag's star
        private const float TagPickSlack = 3f;       // px of forgiveness around a tag

        /// <summary>
        /// Only the clock label is kept; its container is styled once in BuildScore.
        /// </summary>
        private Label _clock;
        private VisualElement _tip;
        private Label _tipText;

        /// <summary>
        /// Builds the army panel's header and an empty card row. The cards themselves are made
        /// later by RebuildCards. Leaving the panel clears both the over flag and the hovered card.
        /// </summary>
        private void BuildArmy()
        {
            _army = E("mh-army");
            var head = E("mh-army-head");
            head.pickingMode = PickingMode.Ignore;
            _armyTitle = L("mh-army-title");
            _armyHelp = L("mh-army-help");
            _armyTitle.pickingMode = _armyHelp.pickingMode = PickingMode.Ignore;
            head.Add(_armyTitle);
            head.Add(_armyHelp);
            _army.Add(head);
            _cardsRow = E("mh-cards");
            _cardsRow.pickingMode = PickingMode.Ignore;
            _army.Add(_cardsRow);
            _army.RegisterCallback<PointerEnterEvent>(_ => _overArmy = true);
            _army.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                _overArmy = false;
                _hoverCard = null;
            });
            _army.style.display = DisplayStyle.None;
            _root.Add(_army);
        }

        /// <summary>
        /// Linear search over the six army slots.
        /// </summary>
        private static bool IsArmy(UnitSlot s) => Array.IndexOf(ArmySlots, s) >= 0;

        // Which card a unit belongs to. A cannon still on the train is deliberately not counted.
        private static UnitSlot? FighterSlot(Unit u)
        {
            // Only live guards, healers and wagons can belong to a card.
            if (u == null || !u.Alive)
                return null;
            if (u.Kind != UnitKind.Guard && u.Kind != UnitKind.Healer && u.Kind != UnitKind.Wagon)
                return null;
            // A wagon counts only with a Cannon component that is not on the train; a wagon
            // without one is dropped.
            if (u.Kind == UnitKind.Wagon)
            {
                var c = u.GetComponent<Cannon>();
                if (c == null || c.OnTrain)
                    return null;
            }
            // The slot must also be one of ArmySlots, so other slots return null even for an
            // accepted kind.
            var slot = KingCommand.SlotOf(u);
            return slot.HasValue && IsArmy(slot.Value) ? slot : null;
        }

        // The picture on each card.
        private static string CardIcon(UnitSlot s) => s switch
        {
            UnitSlot.Shotgunner => "icon_shotgunner",
            UnitSlot.Rifleman => "icon_rifleman",
            UnitSlot.Doctor => "icon_doctor",
            UnitSlot.Cannon => "icon_cannon",
            UnitSlot.Gatling => "icon_gatling",
            _ => "karta_pistolnik",
        };

        /// <summary>
        /// Discards every card and makes one per set bit, in ArmySlots order. A mask with only the
        /// Pistolero and Doctor bits gives two cards, Pistolero first. A missing card picture falls
        /// back to "icon_deputy".
        /// </summary>
        private void RebuildCards(int mask)
        {
            _cardsRow.Clear();
            _cards.Clear();
            _hoverCard = null;
            for (var i = 0; i < ArmySlots.Length; i++)
            {
                if ((mask & (1 << (byte)ArmySlots[i])) == 0)
                    continue;
                var slot = ArmySlots[i];
                var c = new Card { Slot = slot, Root = E("mh-card"), Icon = E("mh-card-icon") };
                SetIcon(c.Icon, CardIcon(slot), "icon_deputy");
                c.Root.Add(c.Icon);

                c.Count = L("mh-card-count", "×0");
                c.Root.Add(c.Count);

                var stars = E("mh-card-stars");
                for (var s = 0; s < c.Stars.Length; s++)
                {
                    c.Stars[s] = E("mh-star");
                    stars.Add(c.Stars[s]);
                }
                c.Root.Add(stars);

                var track = E("mh-card-bar");
                c.Fill = E("mh-card-fill");
                track.Add(c.Fill);
                c.Root.Add(track);

                // The card root is the only picked element, so clicks and hovers land on it
                // wherever they fall on the card.
                foreach (var child in c.Root.Query<VisualElement>().ToList())
                    if (child != c.Root)
                        child.pickingMode = PickingMode.Ignore;

                // The lambdas capture this card object, so they stay correct after later rebuilds
                // replace other cards.
                c.Root.RegisterCallback<ClickEvent>(e => OnCardClick(c.Slot, e));
                c.Root.RegisterCallback<PointerEnterEvent>(_ => _hoverCard = c);
                c.Root.RegisterCallback<PointerLeaveEvent>(_ =>
                {
                    if (_hoverCard == c)
                        _hoverCard = null;
                });

                _cards.Add(c);
                _cardsRow.Add(c.Root);
            }
        }

        /// <summary>
        /// Does nothing with no KingCommand. Shift toggles the slot, reading _sel as it stood at
        /// the last UpdateArmy. A plain click replaces the selection. Any click with a count of two
        /// or more also moves the view to the selection.
        /// </summary>
        private void OnCardClick(UnitSlot slot, ClickEvent e)
        {
            var k = _king;
            if (k == null)
                return;
            if (e.shiftKey)
            {
                if (_sel[(int)slot])
                    k.DeselectSlot(slot);
                else
                    k.AddSlot(slot);
            }
            else
                k.SelectSlot(slot);
            if (e.clickCount >= 2)
                k.LookAtSelection();
        }

        /// <summary>
        /// Recounts the team's army from scratch every frame: count, summed health and max health,
        /// highest notches, whether any unit is selected, and when each slot last lost health. Then
        /// it rebuilds the cards if the set of kinds changed and refreshes each card.
        /// </summary>
        private void UpdateArmy(KingCommand king, Team team)
        {
            var now = Time.time;
            Array.Clear(_cnt, 0, _cnt.Length);
            Array.Clear(_hp, 0, _hp.Length);
            Array.Clear(_max, 0, _max.Length);
            Array.Clear(_notch, 0, _notch.Length);
            Array.Clear(_sel, 0, _sel.Length);
            _selSet.Clear();
            foreach (var u in king.Selected)
                if (u != null)
                    _selSet.Add(u);

            _seen.Clear();
            foreach (var u in Unit.All)
            {
                // Only units KingCommand considers commandable for this team are counted; enemies
                // and others are skipped here.
                if (!KingCommand.IsCommandable(u, team))
                    continue;
                var slot = FighterSlot(u);
                if (!slot.HasValue)
                    continue;
                var i = (byte)slot.Value;
                _cnt[i]++;
                _hp[i] += u.Health;
                _max[i] += u.MaxHealth;
                var g = u.GetComponent<GuardAI>();
                // A card shows the highest notch count among its units, not a sum.
                if (g != null && g.Notches > _notch[i])
                    _notch[i] = g.Notches;
                if (_selSet.Contains(u))
                    _sel[i] = true;

                var id = u.ObjectId;
                _seen.Add(id);
                // A unit only marks its card as hit once it has a recorded value from an earlier
                // frame; its first sighting just records its health.
                if (_lastHp.TryGetValue(id, out var prev) && u.Health < prev)
                    _hitAt[i] = now;
                _lastHp[id] = u.Health;
            }
            // Every seen id is in _lastHp, so Count − seen is the number of stale ids. Pruning
            // runs only when that exceeds 32: with 40 seen and 73 entries, the 33 stale ones are
            // removed.
            if (_lastHp.Count > _seen.Count + 32)
            {
                _gone.Clear();
                foreach (var id in _lastHp.Keys)
                    if (!_seen.Contains(id))
                        _gone.Add(id);
                foreach (var id in _gone)
                    _lastHp.Remove(id);
            }

            // The cards that exist are the ones the marshal HAS: a kind with none alive is
            // not shown as an empty card, it is not there at all.
            var mask = 0;
            var total = 0;
            foreach (var slot in ArmySlots)
            {
                if (_cnt[(int)slot] <= 0)
                    continue;
                mask |= 1 << (byte)slot;
                total += _cnt[(int)slot];
            }
            // Cards are only rebuilt when the set of kinds changes, not when counts change, so
            // hover and element state survive normal updates.
            if (mask != _cardMask)
            {
                _cardMask = mask;
                RebuildCards(mask);
            }

            // With no army at all the panel is hidden and the rest is skipped; ArmyHeight then
            // reports 0.
            _army.style.display = _cards.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            if (_cards.Count == 0)
                return;

            _armyTitle.text = Loc.F("ARMY · {0} units", total);
            _armyHelp.text = Loc.T("Click: select the type · Shift+click: add / drop · Double-click: look at them");
            foreach (var c in _cards)
            {
                var i = (byte)c.Slot;
                c.Count.text = "×" + _cnt[i];

                // Summed health over summed max: 150/200 gives a 75 % bar. A slot whose max sums
                // to 0 shows a full bar.
                var frac = _max[i] > 0 ? Mathf.Clamp01(_hp[i] / (float)_max[i]) : 1f;
                c.Fill.style.width = new Length(frac * 100f, LengthUnit.Percent);
                // Band 1 adds "mid" and band 0 adds "low"; any other band leaves the fill plain.
                var band = UnitPanelRules.HealthBand(_hp[i], _max[i]);
                c.Fill.EnableInClassList("mid", band == 1);
                c.Fill.EnableInClassList("low", band == 0);

                c.Root.EnableInClassList("selected", _sel[i]);
                // 0 means never hit. A hit at 10.0 s keeps the mark at 12.5 s and drops it at 13.0
                // s.
                c.Root.EnableInClassList("hit", _hitAt[i] > 0f && now - _hitAt[i] < HitSeconds);

                // Star icons are swapped only when the notch count changes. Each of the two stars
                // is filled while its index is below the count.
                if (c.ShownNotches != _notch[i])
                {
                    c.ShownNotches = _notch[i];
                    for (var s = 0; s < c.Stars.Length; s++)
                        SetIcon(c.Stars[s], s < _notch[i] ? "hvezda_veteran" : "hvezda_prazdna");
                }
            }
        }

        /// <summary>
        /// Hover text for a card: its name, unit count and rounded health percent, e.g. 150/200
        /// gives 75. One "★" is added per notch.
        /// </summary>
        private string CardTip(Card c)
        {
            var i = (byte)c.Slot;
            var pct = _max[i] > 0 ? Mathf.RoundToInt(100f * _hp[i] / _max[i]) : 100;
            var txt = Loc.F("{0}: {1} · health {2} %", Loc.T(UnitPanelRules.NameOf(c.Slot)), _cnt[i], pct);
            if (_notch[i] > 0)
                txt += "  " + new string('★', _notch[i]);
            return txt;
        }

        // ── Tags: one per fighting unit ─────────────────────────────────────────────────────────
        private sealed class Tag
        {
            public VisualElement Root;
            public VisualElement Halo;      // the plain token
            public VisualElement Shield;    // the token in the colour
            public VisualElement Glyph;
            public readonly VisualElement[] Stars = new VisualElement[2];
            public VisualElement Bar;
            public VisualElement Fill;
            /// <summary>
            /// Whether the root is displayed, so the style is written only on a change.
            /// </summary>
            public bool Shown;
            /// <summary>
            /// 255 works as "nothing shown yet", forcing the first team icon and colour to be set.
            /// </summary>
            public Team ShownTeam = (Team)255;
            /// <summary>
            /// Same marker for the slot glyph, forcing the first SetIcon.
            /// </summary>
            public UnitSlot ShownSlot = (UnitSlot)255;
            /// <summary>
            /// The unit this tag currently sits over, read by TagUnitAt; cleared when the tag is
            /// hidden.
            /// </summary>
            public Unit Unit;
        }
        /// <summary>
        /// Grows on demand and never shrinks; entries past the ones used this frame are hidden.
        /// </summary>
        private readonly List<Tag> _tagPool = new();

        /// <summary>
        /// Creates tags until index i exists, then returns it. The halo and star textures are set
        /// once here; per frame only the star visibility changes. New tags start hidden on the tag
        /// layer.
        /// </summary>
        private Tag TagAt(int i)
        {
            while (_tagPool.Count <= i)
            {
                var t = new Tag { Root = E("mh-tag"), Halo = E("mh-tag-halo"), Shield = E("mh-tag-shield"), Glyph = E("mh-tag-glyph") };
                SetIcon(t.Halo, "stitek_podklad_bily");
                t.Root.Add(t.Halo);
                t.Root.Add(t.Shield);
                t.Root.Add(t.Glyph);

                var stars = E("mh-tag-stars");
                for (var s = 0; s < t.Stars.Length; s++)
                {
                    t.Stars[s] = E("mh-tag-star");
                    SetIcon(t.Stars[s], "hvezda_veteran");
                    stars.Add(t.Stars[s]);
                }
                t.Root.Add(stars);

                t.Bar = E("mh-tag-bar");
                t.Fill = E("mh-tag-fill");
                t.Bar.Add(t.Fill);
                t.Root.Add(t.Bar);

                // Even the root ignores picking, so tags never block clicks; TagUnitAt hit-tests
                // their bounds by hand.
                foreach (var child in t.Root.Query<VisualElement>().ToList())
                    child.pickingMode = PickingMode.Ignore;
                t.Root.style.display = DisplayStyle.None;
                _tags.Add(t.Root);
                _tagPool.Add(t);
            }
            return _tagPool[i];
        }

        // A world point to panel points; false when it is behind the camera or well off screen.
        private bool ToPanel(Camera cam, Vector3 world, out Vector2 p)
        {
            // Points behind the camera (z ≤ 0) or more than 5 % of the viewport past any edge are
            // rejected before the panel conversion.
            p = default;
            var vp = cam.WorldToViewportPoint(world);
            if (vp.z <= 0f || vp.x < -0.05f || vp.x > 1.05f || vp.y < -0.05f || vp.y > 1.05f)
                return false;
            // Converts the world point into this panel's coordinates, taking the panel's scaling
            // into account.
            p = RuntimePanelUtils.CameraTransformWorldToPanel(_root.panel, world, cam);
            return true;
        }

        private static void Place(VisualElement e, Vector2 p)
        {
            // Moves the element with a translate style from its layout position.
            e.style.translate = new Translate(new Length(p.x), new Length(p.y));
        }

        /// <summary>
        /// Places one pooled tag per visible fighting unit of either team. Enemy units need to pass
        /// the fog check, and shielded units get none. Tags are handed out in Unit.All order, so a
        /// given tag can sit over a different unit each frame. Holding either Alt key is passed on
        /// to the health-bar rule.
        /// </summary>
        private void UpdateTags(Team team, Camera cam)
        {
            var kb = Keyboard.current;
            var alt = kb != null && (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed);
            var eye = cam.transform.position;
            const float maxSqr = TagMaxDistance * TagMaxDistance;
            var used = 0;
            foreach (var u in Unit.All)
            {
                var slot = FighterSlot(u);
                if (!slot.HasValue)
                    continue;
                var side = u.Team;
                if (side != Team.Red && side != Team.Blue)
                    continue;
                if (side != team && !FogView.IsVisible(u))
                    continue;
                if (u.Shielded)
                    continue;

                // Cannons and gatlings use the higher anchor, 3.2 instead of 2.5.
                var gun = slot.Value == UnitSlot.Cannon || slot.Value == UnitSlot.Gatling;
                var world = u.transform.position + Vector3.up * (gun ? GunTagHeight : TagHeight);
                if ((world - eye).sqrMagnitude > maxSqr || !ToPanel(cam, world, out var at))
                    continue;

                // Takes the next pool entry, creating it if needed, so the pool only grows to the
                // most tags ever shown at once.
                var t = TagAt(used++);
                if (!t.Shown)
                {
                    t.Shown = true;
                    t.Root.style.display = DisplayStyle.Flex;
                }
                t.Unit = u;
                Place(t.Root, at);

                // Restyles only when the team changes. With a shield texture the background is
                // made clear; without one, the shield is filled with the team colour instead.
                if (t.ShownTeam != side)
                {
                    t.ShownTeam = side;
                    var found = SetIcon(t.Shield, side == Team.Red ? "stitek_cerveny" : "stitek_modry");
                    t.Shield.style.backgroundColor = found
                        ? new StyleColor(Color.clear)
                        : new StyleColor(side == Team.Red ? RedTeam : BlueTeam);
                }
                if (t.ShownSlot != slot.Value)
                {
                    t.ShownSlot = slot.Value;
                    SetIcon(t.Glyph, Glyph(slot.Value));
                }

                // Units without a GuardAI count as having no notches. At most two stars exist, so
                // notches beyond two show as two.
                var g = u.GetComponent<GuardAI>();
                var notches = g != null ? g.Notches : 0;
                for (var s = 0; s < t.Stars.Length; s++)
                    t.Stars[s].style.display = s < notches ? DisplayStyle.Flex : DisplayStyle.None;

                // Selection only counts for the marshal's own team. _selSet was filled by
                // UpdateArmy earlier in the same Update.
                var selected = side == team && _selSet.Contains(u);
                SetClass(t.Root, "selected", selected);
                var hurt = u.Health < u.MaxHealth;
                var bar = UnitPanelRules.ShowBar(selected, hurt, false, alt);
                t.Bar.style.display = bar ? DisplayStyle.Flex : DisplayStyle.None;
                if (bar)
                {
                    // Width in percent of the track: 30/120 health gives 25 %; a max of 0 shows a
                    // full bar.
                    t.Fill.style.width = Length.Percent(u.MaxHealth > 0 ? 100f * Mathf.Clamp01(u.Health / (float)u.MaxHealth) : 100f);
                    var band = UnitPanelRules.HealthBand(u.Health, u.MaxHealth);
                    SetClass(t.Fill, "mid", band == 1);
                    SetClass(t.Fill, "low", band == 0);
                }
            }
            // Hides every pooled tag not handed out this frame.
            for (var i = used; i < _tagPool.Count; i++)
                HideTag(_tagPool[i]);
            // Player stars are placed after the unit tags and use the same Alt state.
            UpdatePlayerTags(team, cam, alt);
        }

        /// <summary>
        /// Clears the unit even on an already hidden tag, so TagUnitAt can never return a unit the
        /// tag no longer follows.
        /// </summary>
        private static void HideTag(Tag t)
        {
            t.Unit = null;
            if (!t.Shown)
                return;
            t.Shown = false;
            t.Root.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Creates player tags until index i exists; these are styled inline, except the health
        /// fill, which uses the unit tags' class. The root is 34×34 with margins −17 and −34, so
        /// the placed point is the star's bottom middle. The transform origin sits on that same
        /// spot, so the 1.2 scale for the inspected player grows upward from it.
        /// </summary>
        private PlayerTag PlayerTagAt(int i)
        {
            while (_playerPool.Count <= i)
            {
                var t = new PlayerTag { Root = new VisualElement(), Star = new VisualElement() };
                var s = t.Root.style;
                s.position = Position.Absolute;
                s.left = 0f;
                s.top = 0f;
                // Anchored on the bottom middle: the star's tip sits on its spot.
                s.width = StarSize;
                s.height = StarSize;
                s.marginLeft = -StarSize / 2f;
                s.marginTop = -StarSize;
                s.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(100), 0f);

                var star = t.Star.style;
                star.position = Position.Absolute;
                star.left = 0f;
                star.top = 0f;
                star.right = 0f;
                star.bottom = 0f;
                var star0 = t.Star; // the painter captures this tag, not an index into the pool
                // The painter is added to generateVisualContent and reads t.Fill0 and t.Picked at
                // each repaint, so changes to them need MarkDirtyRepaint.
                star0.generateVisualContent = (Action<MeshGenerationContext>)Delegate.Combine(star0.generateVisualContent, (Action<MeshGenerationContext>)(ctx => PaintStar(ctx, t)));
                t.Root.Add(t.Star);

                // The name strip spans 90 px past each side of the star and sits from 19 px to 2
                // px above its top, so a centred row keeps the name over the star even when it is
                // wider than 34 px.
                var under = new VisualElement();
                var ust = under.style;
                ust.position = Position.Absolute;
                ust.left = -90f;
                ust.right = -90f;
                ust.top = -19f;
                ust.height = 17f;
                ust.flexDirection = FlexDirection.Row;
                ust.justifyContent = Justify.Center;
                t.Name = new Label("");
                var nm = t.Name.style;
                nm.fontSize = 12f;
                nm.unityFontStyleAndWeight = FontStyle.Bold;
                nm.color = (Color)new Color32(0xF3, 0xE6, 0xC4, 0xFF);
                nm.backgroundColor = new Color(0.1f, 0.08f, 0.06f, 0.82f);
                // Padding between border edge and text: 5 px each side, 0/1 vertical.
                nm.paddingLeft = 5f;
                nm.paddingRight = 5f;
                nm.paddingTop = 0f;
                nm.paddingBottom = 1f;
                nm.marginLeft = 0f;
                nm.marginRight = 0f;
                nm.marginTop = 0f;
                nm.marginBottom = 0f;
                nm.borderBottomLeftRadius = nm.borderBottomRightRadius = nm.borderTopRightRadius = nm.borderTopLeftRadius = 3f;
                nm.borderBottomWidth = 1.5f;
                nm.unityTextAlign = TextAnchor.MiddleCenter;
                nm.whiteSpace = WhiteSpace.NoWrap;
                under.Add(t.Name);
                t.Root.Add(under);

                // The health track sits at 37 px, 3 px below the 34 px star, inset 2 px on each
                // side.
                t.Bar = new VisualElement();
                var bst = t.Bar.style;
                bst.position = Position.Absolute;
                bst.left = 2f;
                bst.right = 2f;
                bst.top = 37f;
                bst.height = 4f;
                bst.backgroundColor = new Color(0f, 0f, 0f, 0.6f);
                t.Fill = new VisualElement();
                t.Fill.AddToClassList("mh-tag-fill");
                t.Fill.style.height = Length.Percent(100f);
                t.Bar.Add(t.Fill);
                t.Root.Add(t.Bar);

                // Nothing inside a player tag is picked; TagUnitAt tests the root and name bounds
                // itself.
                foreach (var child in t.Root.Query<VisualElement>().ToList())
                    child.pickingMode = PickingMode.Ignore;
                t.Root.style.display = DisplayStyle.None;
                _tags.Add(t.Root);
                _playerPool.Add(t);
            }
            return _playerPool[i];
        }

        // A six-pointed star in the team colour with a brass rim, brass studs on its points and a
        // brass boss in the middle.
        private static void PaintStar(MeshGenerationContext ctx, PlayerTag t)
        {
            // Works in the 34 px tag's local space, with the centre at (17, 18).
            var p = ctx.painter2D;
            var c = new Vector2(17f, 18f);
            p.lineJoin = LineJoin.Round;
            p.BeginPath();
            // Twelve vertices every 30°, starting at 90° (straight up), alternate radius 14 for
            // points and 7.6 for notches. The sine is negated because panel y grows downward.
            for (var i = 0; i < 12; i++)
            {
                var a = (90f + i * 30f) * Mathf.Deg2Rad;
                var r = i % 2 == 0 ? 14f : 7.6f;
                var at = c + new Vector2(Mathf.Cos(a) * r, -Mathf.Sin(a) * r);
                if (i == 0) p.MoveTo(at); else p.LineTo(at);
            }
            p.ClosePath();
            p.fillColor = t.Fill0;
            p.Fill();
            // The inspected player's star gets a white rim 2.4 wide instead of the 1.6 brass one.
            p.strokeColor = t.Picked ? Color.white : Brass;
            p.lineWidth = t.Picked ? 2.4f : 1.6f;
            p.Stroke();
            // Six studs at the outer points, then a brass boss of radius 3.2 with a dark 1.6
            // centre.
            for (var i = 0; i < 6; i++)
            {
                var a = (90f + i * 60f) * Mathf.Deg2Rad;
                Disc(p, c + new Vector2(Mathf.Cos(a) * 14f, -Mathf.Sin(a) * 14f), 2.6f, Brass);
            }
            Disc(p, c, 3.2f, Brass);
            Disc(p, c, 1.6f, new Color(0.25f, 0.18f, 0.08f, 1f));
        }

        // A filled twelve-sided disc centred at `at`.
        private static void Disc(Painter2D p, Vector2 at, float radius, Color color)
        {
            p.BeginPath();
            for (var i = 0; i < 12; i++)
            {
                var a = i * 30f * Mathf.Deg2Rad;
                var q = at + new Vector2(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius);
                if (i == 0) p.MoveTo(q); else p.LineTo(q);
            }
            p.ClosePath();
            p.fillColor = color;
            p.Fill();
        }

        // ── Tags: one per player, nameplate over the star ───────────────────────────────────────
        private sealed class PlayerTag
        {
            public VisualElement Root;
            public VisualElement Star;      // the token: a flat star, team colour out, brass ring
            public VisualElement Bar;       // the health bar's track
            public VisualElement Fill;      // his health
            public Label Name;
            public bool Shown;
            public Unit Unit;
            public bool Picked;             // inspect cursor is on them: bigger star, white rim
            /// <summary>
            /// 255 means nothing drawn yet, so the first frame always sets colour, rim and scale.
            /// </summary>
            public Team ShownTeam = (Team)255;
            /// <summary>
            /// Gray until the first team colour is set.
            /// </summary>
            public Color Fill0 = Color.gray;
            /// <summary>
            /// Null at first, so the first name is always written; afterwards the label changes
            /// only when the name does.
            /// </summary>
            public string ShownName;
            public bool ShownPicked;
        }
        /// <summary>
        /// Grows on demand like _tagPool; unused entries are hidden each frame.
        /// </summary>
        private readonly List<PlayerTag> _playerPool = new();

        /// <summary>
        /// Places a star and nameplate over each live player avatar with a unit on red or blue.
        /// Enemies must pass the fog check, and shielded units are skipped. A player whose first
        /// child renderer has rendering forced off is skipped too. The inspected player, taken from
        /// KingCommand, is picked out with a larger star and a white rim.
        /// </summary>
        private void UpdatePlayerTags(Team team, Camera cam, bool alt)
        {
            var eye = cam.transform.position;
            const float maxSqr = TagMaxDistance * TagMaxDistance;
            var inspected = _king != null ? _king.InspectedPlayer : null;
            var used = 0;
            foreach (var pl in PlayerAvatar.All)
            {
                if (pl == null || pl.Dead)
                    continue;
                var u = pl.Unit;
                if (u == null)
                    continue;
                var side = u.Team;
                if (side != Team.Red && side != Team.Blue)
                    continue;
                if (side != team && !FogView.IsVisible(u))
                    continue;
                if (u.Shielded)
                    continue;
                var rend = u.GetComponentInChildren<Renderer>();
                if (rend != null && rend.forceRenderingOff)
                    continue;

                var world = u.transform.position + Vector3.up * TagHeight;
                if ((world - eye).sqrMagnitude > maxSqr || !ToPanel(cam, world, out var at))
                    continue;

                var t = PlayerTagAt(used++);
                if (!t.Shown)
                {
                    t.Shown = true;
                    t.Root.style.display = DisplayStyle.Flex;
                }
                t.Unit = u;
                Place(t.Root, at);

                // Compared by reference against the avatar KingCommand reports as inspected; null
                // when there is no KingCommand.
                var picked = pl == inspected;
                // Restyles and repaints only when the team or the picked state changes, not every
                // frame.
                if (t.ShownTeam != side || t.ShownPicked != picked)
                {
                    t.ShownTeam = side;
                    t.ShownPicked = picked;
                    t.Fill0 = side == Team.Red ? RedTeam : BlueTeam;
                    t.Picked = picked;
                    t.Name.style.borderBottomColor = side == Team.Red ? RedTeam : BlueTeam;
                    t.Root.style.scale = new Scale(picked ? new Vector3(1.2f, 1.2f, 1f) : Vector3.one);
                    t.Star.MarkDirtyRepaint();
                }

                var name = pl.DisplayName;
                if (t.ShownName != name)
                {
                    t.ShownName = name;
                    t.Name.text = name;
                }

                var hurt = u.Health < u.MaxHealth;
                // The picked state fills the role that selection plays for unit tags in the
                // health-bar rule.
                var bar = UnitPanelRules.ShowBar(picked, hurt, false, alt);
                t.Bar.style.display = bar ? DisplayStyle.Flex : DisplayStyle.None;
                if (bar)
                {
                    t.Fill.style.width = Length.Percent(u.MaxHealth > 0 ? 100f * Mathf.Clamp01(u.Health / (float)u.MaxHealth) : 100f);
                    var band = UnitPanelRules.HealthBand(u.Health, u.MaxHealth);
                    SetClass(t.Fill, "mid", band == 1);
                    SetClass(t.Fill, "low", band == 0);
                }
            }
            // Hides the leftover player tags and drops their units, just as HideTag does for unit
            // tags.
            for (var i = used; i < _playerPool.Count; i++)
            {
                var t = _playerPool[i];
                t.Unit = null;
                if (t.Shown)
                {
                    t.Shown = false;
                    t.Root.style.display = DisplayStyle.None;
                }
            }
        }

        // The unit whose tag a screen point is ON (for the inspect cursor). Player tags are checked
        // first, then the unit tags; hidden tags do not count.
        public static Unit TagUnitAt(Vector2 screen)
        {
            // Returns null whenever the main layer is hidden or has no panel yet, so no hidden tag
            // can be picked.
            var h = _instance;
            if (h == null || !h._showing || h._root == null || h._root.panel == null)
                return null;
            // Screen y counts up from the bottom, while ScreenToPanel is given a y counted from
            // the top: on a 1080 px screen, y 100 becomes 980.
            var p = RuntimePanelUtils.ScreenToPanel(h._root.panel, new Vector2(screen.x, Screen.height - screen.y));
            // Player tags are tested before unit tags. The name label is tested as well, because
            // the nameplate reaches outside the root's bounds.
            for (var i = h._playerPool.Count - 1; i >= 0; i--) // newest on top
            {
                var t = h._playerPool[i];
                if (t.Shown && t.Unit != null && t.Unit.Alive && (Hit(t.Root, p) || (t.Shown && Hit(t.Name, p))))
                    return t.Unit;
            }
            for (var i = h._tagPool.Count - 1; i >= 0; i--)
            {
                var t = h._tagPool[i];
                if (t.Shown && t.Unit != null && t.Unit.Alive && Hit(t.Root, p))
                    return t.Unit;
            }
            return null;
        }

        /// <summary>
        /// Uses the element's bounds in panel space. An element with NaN or zero width (not laid
        /// out, or collapsed) never hits. The 3 px slack means a tag spanning x 100–134 is hit
        /// anywhere from 97 to 137.
        /// </summary>
        private static bool Hit(VisualElement e, Vector2 p)
        {
            var r = e.worldBound;
            if (float.IsNaN(r.width) || r.width <= 0f)
                return false;
            return p.x >= r.xMin - TagPickSlack && p.x <= r.xMax + TagPickSlack
                && p.y >= r.yMin - TagPickSlack && p.y <= r.yMax + TagPickSlack;
        }

        // ── Points: territory medallions ────────────────────────────────────────────────────────
        private static readonly Color Neutral = new Color32(0xCD, 0xBB, 0x91, 0xFF);
        private static readonly Color NeutralUnder = new Color32(0x8C, 0x7A, 0x5E, 0xFF);
        private static readonly Color Brass = new Color32(0xE2, 0xB8, 0x5A, 0xFF);

        /// <summary>
        /// Kinds that map to null get no medallion at all; UpdatePoints skips them.
        /// </summary>
        private static string PointIcon(PointKind k) => k switch
        {
            PointKind.Sawmill => "bod_pila",
            PointKind.Mine => "bod_dul",
            PointKind.Lode => "bod_zila",
            PointKind.Ranch => "bod_ranc",
            PointKind.Farm => "bod_farma",
            PointKind.Quarter => "bod_ctvrt",
            PointKind.Station => "bod_stanice",
            _ => null,
        };

        // Which of the four resources a point pays out, and how much a minute — read off the income
        // itself so the medallion can never claim a different number than the economy pays.
        private static (string icon, int amount) MainIncome(PointKind k, PointBand band)
        {
            var c = TerritoryRules.PerMinute(k, band);
            if (c.Wood > 0) return ("res_drevo", c.Wood);
            if (c.Stone > 0) return ("res_stribro", c.Stone);
            if (c.Gold > 0) return ("res_dolar", c.Gold);
            if (c.Food > 0) return ("res_jidlo", c.Food);
            return (null, 0);
        }

        /// <summary>
        /// Any team other than red or blue gets the neutral colour.
        /// </summary>
        private static Color TeamColor(Team t) => t switch
        {
            Team.Blue => BlueTeam,
            Team.Red => RedTeam,
            _ => Neutral,
        };

        /// <summary>
        /// A per-frame snapshot of one capture point, gathered from several sources into one list.
        /// </summary>
        private struct PointView
        {
            public Vector3 Pos;
            public PointKind Kind;
            public PointBand Band;
            public string NameKey;
            public Team Owner;
            public float Progress;      // NaN when the point has no capture progress of its own
            public bool Contested;
            public bool CutOff;
        }
        private readonly List<PointView> _pts = new();

        /// <summary>
        /// Collects points from four sources. The map's lode, ranch and station are read through
        /// MatchState by id. The farm has an owner but no progress. Territory points get a band
        /// from the map. Town districts are read through MatchState by district id. Only territory
        /// points fill Band and CutOff; the others keep their defaults.
        /// </summary>
        private void GatherPoints(MatchState ms)
        {
            _pts.Clear();
            // Without a map, the three fixed points are skipped and territory points fall back to
            // the middle band.
            var map = GameMap.Instance;
            if (map != null)
            {
                AddOld(map.ContestedLode, PointKind.Lode, CapturePointId.Lode, ms);
                AddOld(map.Ranch, PointKind.Ranch, CapturePointId.Ranch, ms);
                AddOld(map.Station, PointKind.Station, CapturePointId.Station, ms);
            }

            var farm = FarmPoint.Instance;
            if (farm != null)
            {
                _pts.Add(new PointView
                {
                    Pos = farm.transform.position,
                    Kind = PointKind.Farm,
                    NameKey = TerritoryRules.Name(PointKind.Farm),
                    Owner = farm.Owner,
                    Progress = float.NaN,
                });
            }

            foreach (var tp in TerritoryPoint.All)
            {
                if (tp == null)
                    continue;
                _pts.Add(new PointView
                {
                    Pos = tp.transform.position,
                    Kind = tp.Kind,
                    Band = map != null ? map.BandOf(tp.transform.position) : PointBand.Middle,
                    NameKey = TerritoryRules.Name(tp.Kind),
                    Owner = tp.Owner,
                    Progress = tp.Progress,
                    Contested = tp.Contested,
                    CutOff = tp.Owner != Team.None && !tp.Supplied,
                });
            }

            foreach (var d in TownDistrict.All)
            {
                _pts.Add(new PointView
                {
                    Pos = d.transform.position,
                    Kind = PointKind.Quarter,
                    NameKey = TownDistrictRules.ShortName(d.Id),
                    Owner = ms.DistrictOwner(d.Id),
                    Progress = ms.DistrictProgress(d.Id),
                    Contested = ms.DistrictContested(d.Id),
                });
            }
        }

        /// <summary>
        /// Adds one of the map's fixed points, read by id from MatchState; a missing transform adds
        /// nothing.
        /// </summary>
        private void AddOld(Transform at, PointKind kind, CapturePointId id, MatchState ms)
        {
            if (at == null)
                return;
            _pts.Add(new PointView
            {
                Pos = at.position,
                Kind = kind,
                NameKey = TerritoryRules.Name(kind),
                Owner = ms.PointOwner(id),
                Progress = ms.PointProgress(id),
                Contested = ms.PointContested(id),
            });
        }

        /// <summary>
        /// One medallion's elements plus the values it last drew. Frac and ArcColor are read by
        /// DrawArc at repaint.
        /// </summary>
        private sealed class Medal
        {
            public VisualElement Root;
            public VisualElement Disc;
            public VisualElement Icon;
            public Label Name;
            public VisualElement Arc;
            public VisualElement Pill;
            public VisualElement PillIcon;
            public Label Income;
            /// <summary>
            /// 255 works as "nothing shown yet", forcing the first icon and income text.
            /// </summary>
            public PointKind ShownKind = (PointKind)255;
            public PointBand ShownBand;
            public string ShownName;
            public float Frac;
            public Color ArcColor;
            public bool Shown;
        }
        private readonly List<Medal> _medalPool = new();

        /// <summary>
        /// Creates medallions until index i exists. Children are added in the order name, disc,
        /// icon, arc, pill, so the arc draws over the disc and icon. New medallions start hidden on
        /// the lower layer.
        /// </summary>
        private Medal MedalAt(int i)
        {
            while (_medalPool.Count <= i)
            {
                var m = new Medal
                {
                    Root = E("mh-medal"),
                    Disc = E("mh-medal-disc"),
                    Icon = E("mh-medal-icon"),
                    Arc = E("mh-medal-arc"),
                    Pill = E("mh-medal-pill"),
                    PillIcon = E("mh-medal-pill-icon"),
                    Name = L("mh-medal-name"),
                    Income = L("mh-medal-income"),
                };
                var arc = m.Arc;
                // The arc painter captures this medal, so it keeps drawing the right progress
                // whichever point the medal is placed over.
                arc.generateVisualContent = (Action<MeshGenerationContext>)Delegate.Combine(arc.generateVisualContent, (Action<MeshGenerationContext>)(ctx => DrawArc(ctx, m)));
                m.Root.Add(m.Name);
                m.Root.Add(m.Disc);
                m.Root.Add(m.Icon);
                m.Root.Add(m.Arc);
                m.Pill.Add(m.PillIcon);
                m.Pill.Add(m.Income);
                m.Root.Add(m.Pill);

                foreach (var child in m.Root.Query<VisualElement>().ToList())
                    child.pickingMode = PickingMode.Ignore;
                m.Root.style.display = DisplayStyle.None;
                _points.Add(m.Root);
                _medalPool.Add(m);
            }
            return _medalPool[i];
        }

        // The capture arc: a ring filled clockwise from 12 o'clock over `Frac`, in the attacker's
        // colour. Always the SAME track, so the eye can compare two points at a glance.
        private static void DrawArc(MeshGenerationContext ctx, Medal m)
        {
            // Fractions of 1 % or less draw nothing.
            if (m.Frac <= 0.01f)
                return;
            var r = m.Arc.contentRect;
            if (r.width <= 0f)
                return;
            var c = new Vector2(r.width * 0.5f, r.height * 0.5f);
            // The radius is inset by 3, half the 6 px line, so the stroke stays inside the box. A
            // 60×60 arc gives centre (30, 30) and radius 27, and Frac 0.25 runs from −90° to 0°.
            var radius = Mathf.Min(r.width, r.height) * 0.5f - 3f;
            var p = ctx.painter2D;
            p.lineWidth = 6f;
            p.lineCap = LineCap.Butt;
            p.strokeColor = m.ArcColor;
            p.BeginPath();
            p.Arc(c, radius, Angle.Degrees(-90f), Angle.Degrees(-90f + 360f * Mathf.Clamp01(m.Frac)), ArcDirection.Clockwise);
            p.Stroke();
        }

        /// <summary>
        /// Sets all four border colours at once.
        /// </summary>
        private static void SetBorder(VisualElement e, Color c)
        {
            var st = e.style;
            st.borderLeftColor = st.borderRightColor = st.borderBottomColor = st.borderTopColor = c;
        }

        /// <summary>
        /// Places one medallion per known point kind within range and on screen. Each shows the
        /// kind icon, the name, the main income, a rim for ownership or contest, the capture arc,
        /// and our-or-cut-off classes for the marshal's team.
        /// </summary>
        private void UpdatePoints(MatchState ms, Team team, Camera cam)
        {
            GatherPoints(ms);
            var eye = cam.transform.position;
            const float maxSqr = PointMaxDistance * PointMaxDistance;
            // True for the first 0.4 s of each 0.8 s cycle, so contested rims blink at that rate.
            var blink = Mathf.Repeat(Time.time, 0.8f) < 0.4f;
            var used = 0;
            foreach (var pt in _pts)
            {
                var icon = PointIcon(pt.Kind);
                if (icon == null)
                    continue;
                var world = pt.Pos + Vector3.up * PointHeight;
                if ((world - eye).sqrMagnitude > maxSqr || !ToPanel(cam, world, out var at))
                    continue;

                var m = MedalAt(used++);
                if (!m.Shown)
                {
                    m.Shown = true;
                    m.Root.style.display = DisplayStyle.Flex;
                }
                Place(m.Root, at);

                // The kind icon and income pill are recomputed only when the kind or band changes,
                // since the income depends on both.
                if (m.ShownKind != pt.Kind || m.ShownBand != pt.Band)
                {
                    m.ShownKind = pt.Kind;
                    m.ShownBand = pt.Band;
                    SetIcon(m.Icon, icon);
                    var (incomeIcon, amount) = MainIncome(pt.Kind, pt.Band);
                    SetIcon(m.PillIcon, incomeIcon);
                    m.Income.text = "+" + amount;
                }
                if (m.ShownName != pt.NameKey)
                {
                    m.ShownName = pt.NameKey;
                    m.Name.text = Loc.T(pt.NameKey).ToUpperInvariant();
                }

                // Signed progress: positive towards red, negative towards blue.
                var progress = float.IsNaN(pt.Progress)
                    ? pt.Owner == Team.Red ? 1f : pt.Owner == Team.Blue ? -1f : 0f
                    : pt.Progress;
                var amountTaken = Mathf.Abs(progress);
                // Owned needs both full progress and an owner. Contested points blink brass, owned
                // ones take the owner colour, and anything else gets NeutralUnder. For example,
                // progress −0.4 with no owner gives a NeutralUnder rim and a 40 % blue arc.
                var owned = amountTaken >= 0.999f && pt.Owner != Team.None;
                var rim = pt.Contested && blink ? Brass : owned ? TeamColor(pt.Owner) : NeutralUnder;
                // A point that is unowned, barely taken and not contested drops to the plain
                // neutral rim.
                if (!owned && amountTaken <= 0.01f && !pt.Contested)
                    rim = Neutral;
                SetBorder(m.Disc, rim);

                // Owned points show no arc. The colour follows the progress sign, so progress 0
                // picks blue, but with a zero fraction nothing is drawn.
                var frac = owned ? 0f : amountTaken;
                var arcColor = progress > 0f ? RedTeam : BlueTeam;
                // Repaints only when the fraction moves by more than 0.005 or the colour changes.
                if (Mathf.Abs(frac - m.Frac) > 0.005f || arcColor != m.ArcColor)
                {
                    m.Frac = frac;
                    m.ArcColor = arcColor;
                    m.Arc.MarkDirtyRepaint();
                }

                // For the marshal's own points, a supplied point gets "ours" and a cut-off one
                // gets "cut"; points held by others or by nobody get neither.
                var ours = pt.Owner == team;
                SetClass(m.Root, "ours", ours && !pt.CutOff);
                SetClass(m.Root, "cut", ours && pt.CutOff);
                SetBorder(m.Pill, pt.Owner == Team.None ? NeutralUnder : TeamColor(pt.Owner));
            }
            // Hides every pooled medallion not used this frame.
            for (var i = used; i < _medalPool.Count; i++)
            {
                var m = _medalPool[i];
                if (m.Shown)
                {
                    m.Shown = false;
                    m.Root.style.display = DisplayStyle.None;
                }
            }
        }

        // ── Score strip ─────────────────────────────────────────────────────────────────────────
        private sealed class Side
        {
            public VisualElement Root;
            public VisualElement Fill;
            public Label Name;
            public Label You;
            public Label Sub;
            public Label Num;
        }
        /// <summary>
        /// Index 0 is red and index 1 is blue, both in BuildScore and in UpdateScore.
        /// </summary>
        private readonly Side[] _sides = new Side[2];

        /// <summary>
        /// Lays out red side, clock, blue side. Each side has a name, a "YOU" marker, a points
        /// line, a dollar number and a bar. Nothing in the strip is picked.
        /// </summary>
        private void BuildScore()
        {
            var score = E("mh-score");
            score.pickingMode = PickingMode.Ignore;
            for (var i = 0; i < 2; i++)
            {
                var side = new Side { Root = E("mh-side " + (i == 0 ? "red" : "blue")) };
                var row = E("mh-side-row");
                var nameRow = E("mh-side-row");
                side.Name = L("mh-side-name");
                side.You = L("mh-side-you", Loc.T("YOU"));
                nameRow.Add(side.Name);
                nameRow.Add(side.You);
                var text = new VisualElement();
                text.Add(nameRow);
                side.Sub = L("mh-side-sub");
                text.Add(side.Sub);
                row.Add(text);
                side.Num = L("mh-side-num", "0");
                row.Add(side.Num);
                side.Root.Add(row);

                var bar = E("mh-side-bar");
                side.Fill = E("mh-side-fill");
                bar.Add(side.Fill);
                side.Root.Add(bar);

                foreach (var child in side.Root.Query<VisualElement>().ToList())
                    child.pickingMode = PickingMode.Ignore;
                _sides[i] = side;
            }

            var clock = E("mh-clock");
            _clock = L("mh-clock-text", "0:00");
            clock.Add(_clock);
            clock.pickingMode = _clock.pickingMode = PickingMode.Ignore;
            score.Add(_sides[0].Root);
            score.Add(clock);
            score.Add(_sides[1].Root);
            _scoreRoot.Add(score);
        }

        /// <summary>
        /// The held count comes from _pts, so GatherPoints has to run earlier in the same frame.
        /// Each side shows its dollars with a bar that is full at 5000: 1250 gives 25 %.
        /// </summary>
        private void UpdateScore(MatchState ms, Team me)
        {
            _clock.text = ObjectiveText.Clock(ms.MatchSeconds);
            for (var i = 0; i < 2; i++)
            {
                var team = i == 0 ? Team.Red : Team.Blue;
                var side = _sides[i];
                var stats = ms.Stats(team);
                var held = 0;
                foreach (var pt in _pts)
                    if (pt.Owner == team)
                        held++;
                side.Name.text = Loc.TeamName(team).ToUpperInvariant();
                // The "YOU" marker is shown only on the side matching the given team.
                side.You.style.display = team == me ? DisplayStyle.Flex : DisplayStyle.None;
                side.Sub.text = Loc.F("{0} points", held);
                side.Num.text = stats.Gold + " $";
                side.Fill.style.width = Length.Percent(Mathf.Clamp01(stats.Gold / 5000f) * 100f);
            }
        }

        // ── Tip ─────────────────────────────────────────────────────────────────────────────────
        private void BuildTip()
        {
            _tip = E("mh-tip");
            _tip.pickingMode = PickingMode.Ignore;
            _tipText = L("mh-tip-text");
            _tipText.pickingMode = PickingMode.Ignore;
            _tip.Add(_tipText);
            _tip.style.display = DisplayStyle.None;
            _root.Add(_tip);
        }

        /// <summary>
        /// A hovered resource cell wins over a hovered card. The "at-res" or "at-army" class tells
        /// the stylesheet where to place the tip. With nothing hovered the tip is hidden.
        /// </summary>
        private void UpdateTip(KingdomStats st)
        {
            string txt = null;
            var atRes = false;
            if (_hoverRes >= 0)
            {
                txt = ResTip(st, _hoverRes);
                atRes = true;
            }
            else if (_hoverCard != null)
                txt = CardTip(_hoverCard);

            _tip.style.display = txt != null ? DisplayStyle.Flex : DisplayStyle.None;
            if (txt == null)
                return;
            _tipText.text = txt;
            SetClass(_tip, "at-res", atRes);
            SetClass(_tip, "at-army", !atRes);
        }

        /// <summary>
        /// Shows or hides the main layer on a change only. Hiding also clears the hover flags, so
        /// PointerOver and the tip start clean the next time the layer appears.
        /// </summary>
        private void SetShowing(bool on)
        {
            if (on == _showing)
                return;
            _showing = on;
            _root.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            if (on)
                return;
            _overRes = _overArmy = false;
            _hoverRes = -1;
            _hoverCard = null;
        }

        /// <summary>
        /// Runs each frame once Build has made the root. It decides both layers' visibility, keeps
        /// the score strip alive while the main layer is down, and otherwise refreshes everything
        /// in an order where later steps read what earlier ones filled.
        /// </summary>
        private void Update()
        {
            if (_root == null)
                return;
            var me = PlayerAvatar.Local;
            var ms = MatchState.Instance;
            var king = me != null ? me.GetComponent<KingCommand>() : null;
            _king = king;

            // The main layer needs the HUD enabled, a running match, a KingCommand on the local
            // player, the marshal role, the player not descended, and no winner yet.
            SetShowing(!GunslingerHud.Disabled && ms != null && king != null && me.Role == Role.Marshal
                && !king.Descended && ms.Winner == Team.None);

            // The strip needs only a match, a local player and no winner, and no death screen,
            // pause menu, how-to-play screen or settings screen open. It can therefore show for
            // players who are not the marshal.
            var score = !GunslingerHud.Disabled && ms != null && me != null && ms.Winner == Team.None
                && !GunslingerHud.DeathShowing && !PauseMenu.IsOpen && !HowToPlay.IsOpen && !SettingsScreen.IsOpen;
            if (score != _scoreShowing)
            {
                _scoreShowing = score;
                _scoreRoot.style.display = score ? DisplayStyle.Flex : DisplayStyle.None;
            }

            // With the main layer down, only the points are gathered so the strip's held counts
            // stay current. ms and me cannot be null here, because the strip's condition required
            // both.
            if (!_showing)
            {
                if (_scoreShowing)
                {
                    GatherPoints(ms);
                    UpdateScore(ms, me.Team);
                }
                return;
            }

            var team = me.Team;
            // The "team-blue" class lets the stylesheet recolour the whole layer for the blue
            // side.
            SetClass(_root, "team-blue", team == Team.Blue);
            var stats = ms.Stats(team);
            UpdateResources(stats);
            // Must come before UpdateTags and UpdateTip, which read the selection set and the
            // per-slot arrays it fills.
            UpdateArmy(king, team);

            var cam = Camera.main;
            // Without a main camera or an attached panel, tags and medallions are left as they
            // were, but the points are still gathered for UpdateScore.
            if (cam != null && _root.panel != null)
            {
                UpdateTags(team, cam);
                UpdatePoints(ms, team, cam);
            }
            else
                GatherPoints(ms);

            // The tip runs last, after the army arrays and the resource stats it reads are
            // current.
            UpdateScore(ms, team);
            UpdateTip(stats);
        }
    }
}

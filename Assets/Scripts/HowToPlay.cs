/*
 * Builds and runs an in-game guide book drawn with UI Toolkit: lesson pages for the Marshal and
 * Gunslinger roles, a controls reference and a rules page, all defined as static tables of Step
 * rows. Static state (the open flag, the current tab and the current lesson) is changed by Toggle,
 * Open, OpenTab, Close and the keyboard. One persistent instance, created after the first scene
 * load, owns the UIDocument. Start builds the fixed frame once; each Update then shows or hides it
 * and calls Rebuild when the tab, lesson or language differs from what was last drawn. Row text is
 * localized and formatted at draw time through Step.Render, so Func<int> arguments such as the
 * match clock are read live.
 */
using System;
using System.Collections.Generic;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace DRAVOLIN
{
    /// <summary>
    /// The guide book ("How to play", F1 from anywhere): a paper sheet with four tabs -
    /// lessons per role (each with picture area, title, intro and a list of the controls),
    /// a full controls reference and the rules.
    /// </summary>
    public class HowToPlay : MonoBehaviour
    {
        /// <summary>
        /// The member order matters: Build and Rebuild index the tab buttons by the enum's integer
        /// value, and OpenTab clamps a raw int into this range.
        /// </summary>
        private enum Tab
        {
            Marshal,
            /// <summary>
            /// The only tab that uses GunslingerLessons; it is the default tab and the one
            /// Open(int) targets.
            /// </summary>
            Gunslinger,
            /// <summary>
            /// Full-width key reference built by BuildControls; the arrow keys do nothing while it
            /// is shown.
            /// </summary>
            Controls,
            /// <summary>
            /// Scrolling rules page built by BuildRules; OpenTab with 3 or any larger number clamps
            /// to this tab.
            /// </summary>
            Rules
        }

        /// <summary>
        /// Sizes _tabs and bounds the tab loops and the OpenTab clamp, so it has to match the
        /// number of Tab members.
        /// </summary>
        private const int TabCount = 4;

        /// <summary>
        /// Every tab other than Gunslinger maps to MarshalLessons, including Controls and Rules, so
        /// on those tabs _lesson is still clamped against the 11-entry Marshal list. For example,
        /// Show(Tab.Rules, 20) leaves _lesson at 10, which OpenTab(0) later keeps.
        /// </summary>
        private static int[] TabLessons(Tab t) => t == Tab.Gunslinger ? GunslingerLessons : MarshalLessons;

        /// <summary>
        /// Six placeholders that DistanceArgs fills in this order: sawmill near, middle and far,
        /// then silver mine near, middle and far. The same text and arguments appear on the economy
        /// lesson and on the rules page.
        /// </summary>
        private const string DistanceText =
            "Sawmills and silver mines pay less near a camp and more far out: sawmill {0} / {1} / {2}, "
            + "silver mine {3} / {4} / {5} (near / middle / far).";

        /// <summary>
        /// DistanceArgs-style lookups fill {0} and {1} from Population slots in PlacesArgs, while
        /// the Gatling and field gun figures {2} and {3} are the literals 4 and 5 in that array.
        /// </summary>
        private const string PlacesText =
            "Places: a pistolero or a doctor takes 1, a rifle deputy {0}, a shotgunner {1}, a Gatling gun {2}, a field gun {3}.";

        /// <summary>
        /// Used once as the text of a keyed lesson row and once as a plain rules line; it has no
        /// placeholders, so both rows take the no-argument path of Step.Render.
        /// </summary>
        private const string CoachGuardsText =
            "Two guards ride on the stagecoach – a shotgunner on the box, a rifle deputy on the roof – and shoot at whoever comes near. "
            + "They take no places. When the coach is shot up they guard the strongbox.";

        /// <summary>
        /// Prefers the running match's clock when a MatchState instance exists, and otherwise falls
        /// back to the clock the rules define for the current GameServer mode, so times can be
        /// quoted before a match exists.
        /// </summary>
        private static MatchClock ClockNow =>
            MatchState.Instance != null ? MatchState.Instance.Clock : MatchModeRules.Clock(GameServer.Mode);

        /// <summary>
        /// These four helpers are passed to rows as Func&lt;int&gt; arguments rather than as
        /// values, so Step.Render reads the clock each time a page is drawn instead of once when
        /// the static tables are built.
        /// </summary>
        private static int ArrivalMin() => ClockNow.ArrivalMinutes;
        private static int AltFromMin() => ClockNow.AltFromMinutes;
        private static int ShowdownAtMin() => ClockNow.ShowdownAtMinutes;
        private static int EndAtMin() => ClockNow.EndAtMinutes;

        /// <summary>One row: a key or role, its text (a lookup key) and the format arguments.</summary>
        private readonly struct Step
        {
            public readonly string Key; // bound control or role (null = plain wording, "#" = heading)
            public readonly string Text; // English, lookup key (may contain {0}.. placeholders)
            /// <summary>
            /// Null for heading rows made by H, and an empty array for K or P rows given no extra
            /// arguments; both cases take the plain lookup path in Render. The entries are
            /// converted by type only at render time.
            /// </summary>
            public readonly object[] Args;

            /// <summary>
            /// Stores the references as given; the args array is not copied, so the row keeps the
            /// caller's array.
            /// </summary>
            public Step(string key, string text, object[] args)
            {
                Key = key;
                Text = text;
                Args = args;
            }

            /// <summary>
            /// Only rows built by H carry the "#" key. KeyList and BuildRules test this flag to
            /// draw a section title instead of a key and text pair; lesson pages never check it.
            /// </summary>
            public bool IsHeading => Key == "#";

            /// <summary>
            /// Produces a row's display text. With no arguments, the text is simply looked up.
            /// Otherwise a converted copy of the arguments is made, leaving the stored array
            /// untouched, and the localized format is applied.
            /// </summary>
            public string Render()
            {
                // Covers both the null Args of headings and the empty params array that K and P
                // create when called with only text.
                if (Args == null || Args.Length == 0)
                    return Loc.T(Text);
                // A fresh array on each call keeps Args unchanged. This matters because Func<int>
                // entries must stay callable for later draws instead of being replaced by the
                // number they returned once.
                var args = new object[Args.Length];
                for (int i = 0; i < Args.Length; i++)
                {
                    switch (Args[i])
                    {
                        // A string argument is treated as another lookup key and is translated
                        // before formatting.
                        case string text:
                            args[i] = Loc.T(text);
                            break;
                        // Cost values are turned into text by GameHud.CostText; the rules page's
                        // starting line, Cost(100, 0, 100, 100), goes this way.
                        case Cost cost:
                            args[i] = GameHud.CostText(cost);
                            break;
                        // Delegates are invoked here, so clock rows show the current match's or
                        // mode's minutes; a row drawn before and after a match starts can
                        // therefore show different numbers.
                        case Func<int> now:
                            args[i] = now();
                            break;
                        // Numbers and any other values pass through unchanged, and the format call
                        // turns them into text.
                        default:
                            args[i] = Args[i];
                            break;
                    }
                }

                // Formats the looked-up Text with the converted arguments. Placeholder numbers
                // refer to positions in Args, so a row such as the Law goal can use {1} before {0}
                // in its wording.
                return Loc.F(Text, args);
            }
        }

        /// <summary>
        /// One guide page: a title, a picture file name, a lead paragraph and the key rows under
        /// it. The title is used for the nav entry, the page heading and the fallback picture card.
        /// </summary>
        private sealed class Lesson
        {
            public readonly string Title;
            public readonly string Image; // Resources/Guide/<Image>, falls back to the title card
            /// <summary>
            /// Rendered only as the lead paragraph and its Key is never shown; every lesson in the
            /// table passes a P row here.
            /// </summary>
            public readonly Step Lead;
            /// <summary>
            /// Each entry becomes one key-and-text row on the page, in the order given; heading
            /// rows are not treated specially on lesson pages.
            /// </summary>
            public readonly Step[] Steps;

            /// <summary>
            /// The params array lets each lesson list its rows inline: the first Step is the lead,
            /// and all the Steps that follow fill Steps.
            /// </summary>
            public Lesson(string title, string image, Step lead, params Step[] steps)
            {
                Title = title;
                Image = image;
                Lead = lead;
                Steps = steps;
            }
        }

        /// <summary>Row shorthand for the role pages.</summary>
        private static Step K(string key, string text, params object[] args) => new Step(key, text, args);

        /// <summary>
        /// A row with no key, used for lesson leads and for every non-heading line of the rules
        /// page.
        /// </summary>
        private static Step P(string text, params object[] args) => new Step(null, text, args);

        /// <summary>
        /// Heading marker row with null Args; KeyList uppercases its text, while BuildRules shows
        /// it unchanged.
        /// </summary>
        private static Step H(string text) => new Step("#", text, null);

        // row functions shared by the tabs and the role pages
        private static int Pct(float share) => (int)Math.Round(share * 100f);
        /// <summary>
        /// Pct rounds share × 100 to an int, so Pct(0.6f) is 60. Less gives the percentage removed
        /// by a factor: Less(0.75f) is Pct(0.25f) = 25, and Less(0.4f) is 60.
        /// </summary>
        private static int Less(float factor) => Pct(1f - factor);

        /// <summary>
        /// Builds a new six-value array on each call. It runs while the static tables are
        /// initialised, once for the economy lesson and once for the rules page, so these income
        /// figures stay fixed from then on, unlike the Func&lt;int&gt; clock rows.
        /// </summary>
        private static object[] DistanceArgs() => new object[]
        {
            TerritoryRules.PerMinute(PointKind.Sawmill, PointBand.Home),
            TerritoryRules.PerMinute(PointKind.Sawmill, PointBand.Middle),
            TerritoryRules.PerMinute(PointKind.Sawmill, PointBand.Far),
            TerritoryRules.PerMinute(PointKind.Mine, PointBand.Home),
            TerritoryRules.PerMinute(PointKind.Mine, PointBand.Middle),
            TerritoryRules.PerMinute(PointKind.Mine, PointBand.Far)
        };

        /// <summary>
        /// Argument order matches PlacesText: rifle deputy slots, shotgunner slots, then the
        /// Gatling and field gun figures written here as numbers.
        /// </summary>
        private static object[] PlacesArgs() => new object[]
        {
            Population.SlotsOf(RecruitKind.RifleDeputy),
            Population.SlotsOf(RecruitKind.ShotgunMexican),
            4,
            5
        };

        /// <summary>How the tabs line them up.</summary>
        private static readonly int[] MarshalLessons = new[] { 0, 1, 2, 3, 4, 5, 6, 12, 13, 14, 15 };
        /// <summary>
        /// Both lists hold indexes into Lessons, and tab navigation moves through positions in
        /// these lists, not through Lessons directly. The two lists share lesson 0 and lessons 12
        /// to 15; lessons 1 to 6 are Marshal-only and 7 to 11 Gunslinger-only. A lesson missing
        /// from both lists is never shown.
        /// </summary>
        private static readonly int[] GunslingerLessons = new[] { 0, 7, 8, 9, 10, 11, 12, 13, 14, 15 };

        // The match's goal comes first.
        private static readonly Lesson[] Lessons = new[]
        {
            new Lesson("Goal of the match", "guide_goal",
                P("Two expeditions, Red and Blue, fight over Silver Valley. Each has one Marshal – when the Marshal falls, the expedition has lost."),
                K("Marshal", "Bring down the enemy Marshal – the match ends at once."),
                K("Law", "Rule Dusty Creek – the town hall and {1} more districts – for {0} min.",
                    ObjectiveText.LawMinutes, 3),
                K("Fort", "Destroy the enemy camp core – the match ends at once."),
                K("Wealth", "Keep at least {0} $ in the treasury for {1} min.", 5000, ObjectiveText.WealthMinutes),
                K("Outlaws", "Outlaws from the northern canyon attack both sides."),
                K("Modes", "Showdown is the full match; Skirmish is shorter, Commander Duel pits two marshals against each other and Posse is first person only with every gun.")),
            new Lesson("Marshal: the command view", "guide_marshal_view",
                P("Tick “I want to be the Marshal” in the menu. If more players want it, a draw decides; if nobody does, the AI leads."),
                K("WASD", "Pan the camera; Q / E turn it, the wheel zooms."),
                K("LMB", "Select your gunmen – drag a box for more at once."),
                K("Tab", "Tap: descend into first person and back (while down you neither build nor command). Hold: the army overview – squads, escort permits, orders to a whole squad."),
                P("The marshals arrive after {0} minutes: until then nobody can shoot them, Tab stays locked and no law or wealth clock runs.", new Func<int>(ArrivalMin)),
                P("Shot at by the desk, your marshal runs into the nearest building of yours (houses, saloon, offices, telegraph, camp) and hides there until it is quiet. On foot, E next to such a building hides you; E again comes out."),
                K("Space", "Jump to the last alarm (gunmen or a building under attack)."),
                K("R", "With gunmen selected: look through the eyes of one of them (R, Esc or RMB back)."),
                K("Enter", "Answer the oldest request of your gunslingers – ammo, a doctor, backup or a heavy gun.")),
            new Lesson("Marshal: economy", "guide_economy",
                P("Nobody gathers: the land pays. Send gunmen to take points – a point stays yours when they move on, until the enemy stands on it longer."),
                K("Camp", "Your camp pays a little by itself: {0} a minute.", TerritoryRules.PerMinute(PointKind.Base)),
                K("Points", "A minute: sawmill {0} · ranch and farm {1} · silver mine {2} · silver lode {3} · town quarter {4} · station {5}.",
                    TerritoryRules.PerMinute(PointKind.Sawmill), TerritoryRules.PerMinute(PointKind.Ranch),
                    TerritoryRules.PerMinute(PointKind.Mine), TerritoryRules.PerMinute(PointKind.Lode),
                    TerritoryRules.PerMinute(PointKind.Quarter), TerritoryRules.PerMinute(PointKind.Station)),
                new Step("Distance", DistanceText, DistanceArgs()),
                K("Supply", "The map is split into sectors, one per point (M: big map). A point pays only while a chain of your neighbouring sectors links it to your camp. Cut the enemy's chain and his far points earn nothing (stripes on the map)."),
                K("Upkeep", "At most {0} / {1} / {2} men by age – only a new age makes room. Every 10 men cost {3} % of your dollar and food income (never more than {4} %).",
                    Population.Cap(Era.Camp), Population.Cap(Era.Wood), Population.Cap(Era.Stone), Mathf.RoundToInt(12f), Pct(0.6f)),
                new Step("Places", PlacesText, PlacesArgs()),
                K("Spend", "Wood builds, dollars and food hire men; silver buys the ages, the upgrades and the better gunmen (shotgunners, rifle deputies). The wells heal {0} health once a minute.", 30)),
            new Lesson("Marshal: buildings and ages", "guide_building",
                P("Buildings stand only inside your light-blue build area and rise behind scaffolding before they work."),
                K("1", "Fence: press, drag and release – the line fills with pieces; its start joins the end of your wall. A plain click sets one piece."),
                K("Shift+G", "Fence gate: put it on a fence piece; it opens for your people and stays shut for the enemy."),
                K("2 / Shift+1", "Watchtower (from the frontier town) / barbed wire."),
                K("V", "House: its garden grows {0} a minute; the saloon earns {1}, the telegraph {2}.", TerritoryRules.BuildingPerMinute(BuildingType.House), TerritoryRules.BuildingPerMinute(BuildingType.Saloon), TerritoryRules.BuildingPerMinute(BuildingType.Telegraph)),
                K("R / Alt", "Rotate the building / place it freely; RMB or Esc cancels."),
                K("U", "Next age: {0} → {1} → {2}, paid in silver only. Each unlocks new buildings, units and abilities – and room for more men.", AgeRules.AgeName(Era.Camp), AgeRules.AgeName(Era.Wood), AgeRules.AgeName(Era.Stone))),
            new Lesson("Marshal: gunmen and orders", "guide_gunmen",
                P("Gunmen are trained in town buildings: Saloon (F) pistoleros, Cantina (Y) shotgunners, Sheriff's office (O) rifle deputies."),
                K("4 / J / L", "Hire a pistolero, a shotgunner or a rifle deputy; Backspace cancels the last one."),
                K("RMB", "Move or attack. On your own tower or an old-town building: they take position in it."),
                K("F", "Stance of the selected gunmen: Hold → Pursue → Take cover."),
                K("M / N / B", "Attack, defend or rally mark for your gunslingers (under the cursor)."),
                K("★", "An attack or defend mark on a point of the map is an order: when your gunslingers take or defend that point, they are resupplied on the spot, the camp gets {0} $ and {1} silver, and a deputy rides out to hold what they took.",
                    MarshalOrderRules.Reward.Gold, MarshalOrderRules.Reward.Stone),
                K("Shift+L / Shift+J", "Field gun and Gatling wagon from the sheriff's office: RMB drives them, they set up where they stop.")),
            new Lesson("Marshal: abilities", "guide_abilities",
                P("The Abilities tab of the command bar: each one recharges on its own and costs resources."),
                K("Shift+V", "Scout: lifts the fog of war around the spot for a while."),
                K("Shift+B", "Supply crate: ammo for the gunslingers where you click."),
                K("Shift+Y", "Armored train ({0}): it holds the station with a Gatling for a while; three rifle deputies get off.", AgeRules.AgeName(Era.Stone)),
                K("Shift+M", "Wanted poster on an enemy – a bounty for whoever brings him down.")),
            new Lesson("Charter and telegram", "guide_charter",
                P("At the start the Marshal picks one charter on the command bar – a lasting bonus plus a telegram that recharges every {0} s.", 210),
                K("1", "{0}: {1}", DoctrineRules.NameOf(Doctrine.Sheriff), DoctrineRules.DescriptionOf(Doctrine.Sheriff)),
                K("2", "{0}: {1}", DoctrineRules.NameOf(Doctrine.Baron), DoctrineRules.DescriptionOf(Doctrine.Baron)),
                K("3", "{0}: {1}", DoctrineRules.NameOf(Doctrine.Desperado), DoctrineRules.DescriptionOf(Doctrine.Desperado)),
                K("Shift+T", "Wire the telegram when it is ready (the button shows the countdown).")),
            new Lesson("Gunslinger: moving and shooting", "guide_gunslinger",
                P("Everyone except the Marshal is a gunslinger in first person – after dying you are back in {0} s.", 15),
                K("WASD", "Move; Shift sprints, Space jumps, Ctrl crouches, Q / E lean round a corner."),
                K("LMB", "Shoot; R reloads. Walls, terrain and your own men stop bullets."),
                K("1 / 2 / 3", "Revolver, rifle (the sharpshooter's), shotgun (the shotgunner's) – every class carries its own gun; 4 uses the medkit."),
                K("MMB / Z", "Spot the enemy you aim at – your whole team sees it on the map."),
                K("★", "The Marshal's order: a tall beam and a waypoint with the time left. Take or defend that point and you are patched up and resupplied on the spot – and the camp is paid."),
                K("Ammo", "Your pouch is not endless: it fills in the settlement, at the forward camp and its wagon, by a supply crate, at the general store and the stagecoach.")),
            new Lesson("Gunslinger: classes", "guide_classes",
                P("On the death screen keys 4–8 choose your class for the next life; each is opened by one of the Marshal's buildings (locked ones are grey)."),
                K("4", "{0}: {1}", ClassRules.Name(ClassRules.Playable[0]), ClassRules.Gear(ClassRules.Playable[0])),
                K("5", "{0}: {1} ({2})", ClassRules.Name(ClassRules.Playable[1]), ClassRules.Gear(ClassRules.Playable[1]), ClassRules.Needs(ClassRules.Playable[1])),
                K("6", "{0}: {1} ({2})", ClassRules.Name(ClassRules.Playable[2]), ClassRules.Gear(ClassRules.Playable[2]), ClassRules.Needs(ClassRules.Playable[2])),
                K("7", "{0}: {1} ({2})", ClassRules.Name(ClassRules.Playable[3]), ClassRules.Gear(ClassRules.Playable[3]), ClassRules.Needs(ClassRules.Playable[3])),
                K("8", "{0}: {1} ({2})", ClassRules.Name(ClassRules.Playable[4]), ClassRules.Gear(ClassRules.Playable[4]), ClassRules.Needs(ClassRules.Playable[4]))),
            new Lesson("Gunslinger: squads and requests", "guide_squads",
                P("Gunslingers fight in squads of up to {0}; the first in the squad is its leader.", 5),
                K("B", "The leader lights the squad's campfire – the squad can come back to life there (a new one {0} min after the last).", 5),
                K("1 / 2 / 3", "On the death screen: come back in the settlement, at the forward camp or at the campfire; 0 changes the squad."),
                K("T", "Tap: ask the Marshal for ammo. Hold: the request wheel – up ammo, right a doctor, down a heavy gun (field gun or Gatling), left backup ({0} gunmen).", 3),
                K("F", "Doc: revive a fallen friend.")),
            new Lesson("Gunslinger: escort, towers, dynamite", "guide_posse",
                P("Gunslingers and the Marshal's deputies are strongest together."),
                K("V", "A squad leader with the marshal's permit: with me, boys! Free deputies within {1} m join your escort (up to {0}); hold V for {2} s to dismiss them.", 4, 14, 3),
                K("G", "Escort: fire at the spot under your crosshair."),
                K("Tab", "Hold Tab: the squads – 1–4 joins one; a leader calls the marshal with 6 / 7 / 8."),
                K("F", "Climb your own watchtower; F again climbs down."),
                K("5", "Lay a stick of dynamite (once the Marshal has it; Desperado sooner). F next to an enemy stick stamps out its fuse.")),
            new Lesson("Horses and the stagecoach", "guide_horses",
                P("Deploying in the settlement you come in the saddle: much faster, the horse takes some of the hits, but the aim is shakier while it moves."),
                K("Shift+K", "The Marshal's stables: you then come in the saddle at the forward camp too, and horses wait at the stables."),
                K("F", "At your stables: take a horse; F again gets off."),
                K("F", "At your own stagecoach: take the reins – W/S/A/D drive, Shift cracks the whip; you cannot shoot meanwhile.")),
            new Lesson("Capture points and claims", "guide_points",
                P("Stand at a point to push its bar to your side; while both sides are there, nothing moves. A pennant shows who holds it."),
                K("Lode", "The silver lode in the middle pays the most silver: {0} a minute.", TerritoryRules.PerMinute(PointKind.Lode)),
                K("Ranch", "Ranch and farm feed your men: {0} a minute each; the ranch's watchtower gives sight.", TerritoryRules.PerMinute(PointKind.Ranch)),
                K("Town", "Dusty Creek has six quarters, {0} a minute each: town hall, saloon (respawn {1} s sooner), bank, general store (medkit and dynamite), church (sight over the town), sheriff's office (enemies who fall there wait {2} s longer). Town hall + {3} quarters = rule over the town.", TerritoryRules.PerMinute(PointKind.Quarter), 3, 5, 3),
                K("Station", "{0} a minute; the supply train unloads for its holder, and the holder's stagecoach earns ×{1}.", TerritoryRules.PerMinute(PointKind.Station), 1.5f),
                K("Hunting", "Shoot game and hold the use key {0} s at the carcass: deer {1} food + {2} $, a cow {3} food, a grizzly {4} food + {5} $.", 1.5f, AnimalRules.LootOf(AnimalKind.Deer).Food, AnimalRules.LootOf(AnimalKind.Deer).Dollars, AnimalRules.LootOf(AnimalKind.Cow).Food, AnimalRules.LootOf(AnimalKind.Grizzly).Food, AnimalRules.LootOf(AnimalKind.Grizzly).Dollars),
                K("Militia", "With the {0} research ({1}, telegraph office) every lode, ranch, station and town quarter you hold raises an armed townsman.", ResearchRules.NameOf(Tech.TownMilitia), ResearchRules.CostOf(Tech.TownMilitia))),
            new Lesson("Stagecoach, shipments, wanted posters", "guide_convoys",
                P("Money and goods travel the roads – and anything on the road can be robbed."),
                K("Shift+C", "Stagecoach (from the frontier town): it drives to the station and brings back +{0} $. Shot up, it drops the strongbox.", 140),
                K("Guards", CoachGuardsText),
                K("I", "Telegraph office: order research from the East; the train leaves the crate at the station and a cart drives it home."),
                K("Loot", "Walk over a dropped crate or strongbox to pick it up and carry it to your settlement – even the enemy's."),
                K("Shift+M", "Wanted poster: click an enemy; your gunslingers see it, and whoever brings it down collects {0}–{1} $.",
                    WantedRules.PriceOf(WantedTarget.Npc), WantedRules.PriceOf(WantedTarget.Marshal))),
            new Lesson("Tips", "guide_tips",
                P("A few things the veterans of the valley know."),
                K("Marshal", "Stay at the desk: there you heal and command. A Marshal in the fight risks the whole match."),
                K("Points", "Take the near sawmill, ranch and mine first – they pay at once. A point far from your chain earns nothing until you link it."),
                K("C", "A forward camp lets your gunslingers respawn close to the front: C orders a caravan, drive it out, C sets it up."),
                K("Shift+L", "Bullets hardly scratch a building. A field gun (fort, sheriff's office) shells it from {0} m: a house falls in {1} shells. Up close the gun is helpless – keep gunmen by it.", 45, CannonRules.ShellsFor(Balance.HealthOf(BuildingType.House))),
                K("F1", "This guide opens anywhere with F1; the Controls tab lists every key.")),
            new Lesson("The valley fights back", "guide_world",
                P("Not everything in the valley belongs to anyone – and not everything stays standing."),
                K("Barrels", "Red kerosene barrels explode after two hits and hurt everyone around – friend or foe."),
                K("Towers", "Dynamite or the field gun's shells bring a water tower down on whoever stands under it."),
                K("Barricades", "Wooden barricades in town give cover to both sides until something blows them apart."),
                K("Train", "From the showdown an armored train halts at the station for good: its Gatling fights for whoever holds the station."),
                K("F6", "Gunslingers can vote out a player Marshal ({0} % yes); F7 yes, F8 no. After the match F7 / F8 rate the Marshal.", Pct(0.6f))),
        };

        // Pictures: Resources/Guide/<image> (Texture2D). A missing one falls back to a
        // card with the lesson title; the picture is looked up every time the page is drawn.

        private static readonly Step[] MarshalKeysA = new[]
        {
            H("Camera"),
            K("WASD", "Pan the camera"),
            K("Wheel", "Zoom"),
            K("Q / E", "Turn the camera"),
            K("Space", "Jump to the last alarm"),
            K("Tab", "Tap: first person / back to the desk · hold: army overview"),
            K("F2", "How to win panel: fold / hide / show"),
            H("Selection and orders"),
            K("LMB", "Select (drag a box)"),
            K("Double-click", "All of that kind on screen"),
            K("Ctrl+click", "Add / remove one unit"),
            K("Z", "Whole army (gunmen, field guns, Gatling)"),
            K("RMB", "Move, attack, take position"),
            K("Shift+RMB", "Queue an order after the current one"),
            K("RMB", "With nothing selected: rally point for new units"),
            K("Ctrl+RMB", "Attack-move"),
            K("H", "Back to their posts"),
            K("F", "Stance of the selected gunmen"),
            K("R", "Look through a selected gunman's eyes"),
            K("Enter", "Answer the oldest request"),
            K("Ctrl+1–0", "Store a group"),
            K("1–0", "Recall a group (twice: look at it)"),
            K("Del", "Dismiss the selected units / demolish the selected building"),
            K("Esc", "Drop the selection, then the menu"),
            K("Alt", "Hold: health bars over everything you see"),
            H("Marks"),
            K("X / N / B", "Attack / defend / rally mark"),
            K("M", "Big map with the sectors on / off (click: look there)"),
            K("Shift+M", "Wanted poster (then click an enemy)")
        };

        /// <summary>
        /// The Marshal's keys are split between MarshalKeysA and this list so that BuildControls
        /// can show them as two scrolling sub-columns; the H rows inside become section titles.
        /// </summary>
        private static readonly Step[] MarshalKeysB = new[]
        {
            H("Construction"),
            K("1", "Fence / fort wall (drag a line)"),
            K("Shift+G", "Fence gate"),
            K("Shift+1", "Barbed wire"),
            K("2", "Tower"),
            K("Shift+K", "Stables"),
            K("Shift+O", "Market: sell wood, food and silver for dollars"),
            K("C", "Caravan: order it / select it / set up camp where it stands"),
            K("V", "House"),
            K("F", "Saloon (with no gunmen selected)"),
            K("Y", "Cantina"),
            K("O", "Sheriff's office"),
            K("P", "Doctor's office"),
            K("I", "Telegraph office / research orders"),
            K("R", "Rotate the building"),
            K("Alt", "Place freely (no snapping)"),
            K("RMB / Esc", "Cancel placing"),
            H("Hiring"),
            K("4", "Pistolero"),
            K("J", "Shotgunner"),
            K("L", "Rifle deputy"),
            K("Shift+L", "Field gun (sheriff's office)"),
            K("Shift+J", "Gatling wagon (sheriff's office)"),
            K("6", "Doctor"),
            K("Backspace", "Cancel the last one in the queue"),
            H("Settlement"),
            K("U", "Next age"),
            K("K", "Armory: medkit"),
            K("Shift+C", "Stagecoach"),
            K("Shift+T", "Telegram"),
            K("1 / 2 / 3", "Choose the charter (during the countdown)"),
            H("Abilities"),
            K("Shift+V", "Scout"),
            K("Shift+B", "Supply crate"),
            K("Shift+Y", "Armored train")
        };

        /// <summary>
        /// Shown alone in the Gunslinger column of the Controls tab. Its only row with an argument
        /// is the escort dismiss hold time, rendered as 3.
        /// </summary>
        private static readonly Step[] GunslingerKeys = new[]
        {
            H("Movement"),
            K("WASD", "Move"),
            K("Mouse", "Look around"),
            K("Shift", "Sprint"),
            K("Space", "Jump"),
            K("Ctrl", "Crouch (hold): slower, smaller, steadier aim"),
            K("Q / E", "Lean left / right (hold) – peek round a corner"),
            K("F", "Climb your own watchtower / climb down"),
            K("F", "At the stables: take a horse / get off"),
            K("F", "At your stagecoach: take the reins"),
            H("Combat"),
            K("LMB", "Shoot"),
            K("RMB", "Aim"),
            K("R", "Reload"),
            K("1 / 2 / 3", "Revolver / rifle / shotgun"),
            K("4", "Medkit"),
            K("5", "Dynamite"),
            K("H", "Dynamiter: hold to blow yourself up"),
            K("F", "Stamp out an enemy fuse · revive (Doc)"),
            H("Team play"),
            K("MMB / Z", "Spot the enemy you aim at"),
            K("T", "Tap: ask for ammo · hold: request wheel"),
            K("B", "Light the squad's campfire (leader)"),
            K("V", "Escort: tap – with me, boys! · hold {0} s – dismiss", 3),
            K("G", "Escort: fire there"),
            K("M", "Big map on / off"),
            K("Tab", "Scoreboard · with 1–4: join a squad · leader 6 / 7 / 8: call the marshal"),
            H("Death screen"),
            K("1 / 2 / 3", "Come back: settlement / forward camp / campfire"),
            K("4–8", "Class for the next life"),
            K("0", "Another squad"),
            H("Votes"),
            K("F6", "Vote out the Marshal"),
            K("F7 / F8", "Yes / no (and the Marshal's rating after the match)"),
            H("Other"),
            K("Tab", "Back to the command view (Marshal)"),
            K("F", "Marshal on foot: hide in your building / come out"),
            K("F2", "How to win panel: fold / hide / show"),
            K("Esc", "Game menu"),
            K("F1", "This guide")
        };

        /// <summary>
        /// Rendered top to bottom as one scrolling page by BuildRules: H rows become headings and
        /// every other row becomes a bulleted line. Most numbers are fixed when the array is built,
        /// but the two clock rows take Func&lt;int&gt; arguments and are read on each draw.
        /// </summary>
        private static readonly Step[] RulesPage = new[]
        {
            H("Winning"),
            P("The match ends when a Marshal falls – the other expedition wins."),
            P("Law: rule Dusty Creek – the town hall and {1} more districts – for {0} min.", ObjectiveText.LawMinutes, 3),
            P("Fort: destroying the enemy camp core ends the match at once."),
            P("Surrender: the Marshal can offer it in the pause menu (Esc) from minute {1}; it passes when most of his gunslingers vote yes (F7, no = F8) within {0} s.", 30, 10),
            P("Wealth: keep at least {0} $ for {1} min.", 5000, ObjectiveText.WealthMinutes),
            P("Everybody is warned {0} s before a law or wealth victory.", 30),
            P("Law and wealth count from minute {0}. At minute {1} the showdown starts: whoever holds the town hall for {2} min wins.", new Func<int>(AltFromMin), new Func<int>(ShowdownAtMin), ObjectiveText.ShowdownMinutes),
            P("At minute {0} the match ends: the town hall decides, then more districts, then more points, then more dollars.", new Func<int>(EndAtMin)),
            P("A new match starts {0} s after the end.", 20),
            H("Marshal"),
            P("At the start each team has {0} s for the Marshal draw; with no candidate the AI leads.", 8),
            P("The Marshal has {0} health and heals {1} per second at the desk after {2} s without a hit.", 400, 8, 5),
            P("A charter not chosen within {0} s after the draw is drawn by lot.", 30),
            P("The telegram recharges every {0} s.", 210),
            H("Resources"),
            P("Start: {0}.", new Cost(100, 0, 100, 100)),
            P("Income is paid every {0} s; each point earns only while a chain of your neighbouring sectors links it to your camp.", 6),
            P("Camp {0} · sawmill {1} · ranch / farm {2} · silver mine {3} · lode {4} · town quarter {5} · station {6} (a minute).", TerritoryRules.PerMinute(PointKind.Base), TerritoryRules.PerMinute(PointKind.Sawmill), TerritoryRules.PerMinute(PointKind.Ranch), TerritoryRules.PerMinute(PointKind.Mine), TerritoryRules.PerMinute(PointKind.Lode), TerritoryRules.PerMinute(PointKind.Quarter), TerritoryRules.PerMinute(PointKind.Station)),
            new Step("Distance", DistanceText, DistanceArgs()),
            P("Demolishing your own building (Del) gives back {0} % of its cost.", 50),
            H("Population and ages"),
            P("Men by age: {0} {1} · {2} {3} · {4} {5}. Upkeep: every man takes {6} ‰ of your dollar and food income, at most {7} %.",
                AgeRules.AgeName(Era.Camp), Population.Cap(Era.Camp), AgeRules.AgeName(Era.Wood), Population.Cap(Era.Wood), AgeRules.AgeName(Era.Stone), Population.Cap(Era.Stone), Mathf.RoundToInt(12f), Pct(0.6f)),
            new Step("Places", PlacesText, PlacesArgs()),
            P("Each training building has its own queue of up to {0}; you pay when you queue.", 5),
            P("Wagon camp → frontier town: {0}.", EraRules.UpgradeCost(Era.Camp)),
            P("Frontier town → fort: {0}.", EraRules.UpgradeCost(Era.Wood)),
            P("Ages: watchtowers, cantina, doctor's office and telegraph from the frontier town; fort walls, fort towers and the sheriff's office in the fort."),
            H("Units"),
            P("{0}: {1}, trained in {2} s.", Roster.NameOf(RecruitKind.Pistolero), Roster.Pistolero.Cost, (int)Roster.Pistolero.TrainSeconds),
            P("{0}: {1}, trained in {2} s.", Roster.NameOf(RecruitKind.ShotgunMexican), Roster.ShotgunMexican.Cost, (int)Roster.ShotgunMexican.TrainSeconds),
            P("{0}: {1}, trained in {2} s.", Roster.NameOf(RecruitKind.RifleDeputy), Roster.RifleDeputy.Cost, (int)Roster.RifleDeputy.TrainSeconds),
            P("{0}: {1}, trained in {2} s.", Roster.NameOf(RecruitKind.Doctor), Roster.Doctor.Cost, (int)Roster.Doctor.TrainSeconds),
            P("Gunmen holding an old-town building (up to {0}) shoot {1} % farther and take {2} % less damage.", 4, Pct(1.2f - 1f), Less(0.4f)),
            P("Take cover: gunmen standing still take {0} % less damage.", Less(0.75f)),
            P("A gunman cuts a notch on his stock at {0} and at {1} kills – each one improves his aim and toughness.", 3, 8),
            H("Gunslingers"),
            P("Health {0}; after dying you are back in {1} s at the forward camp if no enemy is within {2} m of it, otherwise in the settlement.", 100, 15, 14),
            P("Revolver: {0} damage, {1} m, {2} rounds, reload {3} s.", WeaponStats.Revolver.Damage, (int)WeaponStats.Revolver.Range, WeaponStats.Revolver.MagazineSize, WeaponStats.Revolver.ReloadSeconds),
            P("Rifle (the sharpshooter's): {0} damage, {1} m, {2} rounds, reload {3} s.", WeaponStats.Rifle.Damage, (int)WeaponStats.Rifle.Range, WeaponStats.Rifle.MagazineSize, WeaponStats.Rifle.ReloadSeconds),
            P("Shotgun (the shotgunner's): {0} pellets × {1}, {2} m, {3} rounds, reload {4} s.", WeaponStats.Shotgun.Pellets, WeaponStats.Shotgun.Damage, (int)WeaponStats.Shotgun.Range, WeaponStats.Shotgun.MagazineSize, WeaponStats.Shotgun.ReloadSeconds),
            P("Each gun has its own ammunition: the revolver's rounds, the rifle's cartridges and the shotgun's shells are carried apart."),
            P("Medkit: one per life, heals {0} health over {1} s; a hit interrupts it – armory {2} (frontier town).", 50, 3, MedkitRules.UnlockCost),
            P("Bullets do only {0} % of their damage to buildings; dynamite does {1} to buildings and {2} to people within {3} m.", Pct(0.1f), 420, 90, 7),
            P("Leaving the valley hurts: after {1} s outside you lose {0} health a second.", 10, 5),
            H("The valley"),
            P("Points: stand within {0} m to take one (a pennant shows the holder); the bar moves only while one side alone is there.", 13),
            P("Dusty Creek: six quarters, each taken by standing in its ring ({0} m). Saloon: respawn {1} s sooner (never below {2} s). General store: medkit and dynamite back, once per {3} s. Church: the tower sees {4} m around the town. Sheriff's office: an enemy who falls within {5} m of it waits {6} s longer. Town hall + {7} more quarters = rule over the town.", 5, 3, 3, 90, 110, 25, 5, 3),
            P("Station: the supply train brings {0} $ and {1} silver every {2} s to whoever holds it; the first one comes after {3} s.", 200, 100, 600, 240),
            P("Outlaw camp in the north: when its last outlaw falls, the team that killed more of them gets {0} $ and {1} silver; the camp fills up again after {2} s.", 80, 40, 120),
            P("Fog of war: you see enemies only where someone of your team sees them – towers see farthest."),
            H("Roads and trade"),
            P("Stagecoach: {0}, from the frontier town; brings {1} $ from the station (×{2} while you hold it). Shot up, it drops the strongbox.", Stagecoach.SendCost, 140, 1.5f),
            P(CoachGuardsText),
            P("Telegraph office: {0}, from the frontier town; at most {1} orders on the way at once.", ResearchRules.TelegraphCost, 2),
            P("{0}: {1}. Militia: one armed townsman ({2} health) at each held lode, ranch, station and town quarter, {3} s after the capture; a fallen one is replaced after {4} s.", ResearchRules.NameOf(Tech.TownMilitia), ResearchRules.CostOf(Tech.TownMilitia), 90, 20, 75),
            P("Carrying a crate or a strongbox slows you to {0} % speed.", Pct(0.7f)),
            P("A crate nobody picks up goes back on a new cart for its owner after {0} s.", 40),
            P("Wanted poster: {0} $ enemy · {1} $ gunslinger · {2} $ building · {3} $ marshal (once per match); at most {4} at a time, each hangs {5} s.", WantedRules.PriceOf(WantedTarget.Npc), WantedRules.PriceOf(WantedTarget.Gunslinger), WantedRules.PriceOf(WantedTarget.Building), WantedRules.PriceOf(WantedTarget.Marshal), 2, 150),
            H("Buildings"),
            P("Forward camp: {0}, at most {1} per team, at least {2} m from your settlement and {3} m from the enemy's.", OutpostRules.BuildCost, 3, 45, 90),
            P("It comes as a caravan: trained at the camp core in {0} s, driven by the Marshal and set up where it stands in {1} s. It gives no build area.", 20, 8),
            P("Towers and old-town buildings: gunmen walk to the door first; a small building holds {0}, a middle one {1}, a big one {2} (wooden tower {3}, stone tower {4}).", TownHoldRules.CapacityFor(0f), TownHoldRules.CapacityFor(110f), TownHoldRules.CapacityFor(220f), Garrison.Capacity(BuildingType.WoodTower), Garrison.Capacity(BuildingType.StoneTower)),
            P("Barbed wire: {0}, from the frontier town; enemies in it move at {1} % speed and lose {2} health a second.", BarbedWireRules.BuildCost, Pct(0.5f), 2),
            P("A building under construction has only part of its strength and does nothing until it stands."),
            P("Fence gate: {0}, {1} health; it opens while one of yours is within {2} m and shuts {3} s after the last one passed.", WallGateRules.BuildCost, 360, 5, 1.2f),
            P("At your gun the use key takes it: it turns where you look and LMB fires where you aim – faster and {0} % farther; the use key lets go. Two gunners crew every gun; when both fall, men of either side who stand at it for 3 s take it.", Pct(0.25f))
        };

        // ---------- display ----------

        private static HowToPlay _instance;
        /// <summary>
        /// True from Show until Close. It is shared through the static API, and Update uses it to
        /// show or hide the book.
        /// </summary>
        private static bool _open;
        /// <summary>
        /// Frame number in which Close last ran, or -1 before any close; IsOpen compares it with
        /// Time.frameCount.
        /// </summary>
        private static int _closedFrame = -1;
        /// <summary>
        /// Position within the current tab's lesson list, not an index into Lessons. It survives
        /// closing, so reopening returns to the same page.
        /// </summary>
        private static int _lesson;
        /// <summary>
        /// Default when nothing has chosen a tab yet; the first opening through Toggle replaces it.
        /// </summary>
        private static Tab _tab = Tab.Gunslinger;
        /// <summary>
        /// Set by the first Toggle that opens the book, so the role-based tab choice happens only
        /// once; Show leaves this flag alone.
        /// </summary>
        private static bool _tabChosen;

        /// <summary>
        /// False whenever no instance exists, for example in batch mode or when the panel settings
        /// failed to load, even if _open is set. The frame check keeps it true for the rest of the
        /// frame in which Close ran, so code checking later in that frame still sees the book as
        /// open.
        /// </summary>
        public static bool IsOpen => _instance != null && (_open || _closedFrame == Time.frameCount);

        /// <summary>
        /// Puts every static back to its initial value and forgets the instance, which also lets
        /// Create make a new host the next time it runs.
        /// </summary>
        public static void ResetStatics()
        {
            _instance = null;
            _open = false;
            _closedFrame = -1;
            _lesson = 0;
            _tab = Tab.Gunslinger;
            _tabChosen = false;
        }

        /// <summary>Opens on the tab matching the local role; pressing again closes (as F1 does).</summary>
        public static void Toggle()
        {
            // A call while open closes the book, whichever tab is showing.
            if (_open)
                Close();
            else
            {
                // Only the first opening picks a tab by role; after that, reopening keeps the last
                // tab even if the local role has changed.
                if (!_tabChosen)
                {
                    // the first opening picks the tab of the local role
                    _tabChosen = true;
                    PlayerAvatar avatar = PlayerAvatar.Local;
                    // With no local avatar yet, or with any role other than Marshal, the
                    // Gunslinger tab is chosen. The flag is set either way, so a role assigned
                    // later does not change the tab. Because Show leaves the flag alone, a first
                    // Toggle after Open or OpenTab still applies this choice.
                    _tab = avatar != null && avatar.Role == Role.Marshal ? Tab.Marshal : Tab.Gunslinger;
                }

                // Reopens at the saved lesson; Show clamps that lesson against the chosen tab's
                // list.
                Show(_tab, _lesson);
            }
        }

        /// <summary>
        /// The lesson number is a position in GunslingerLessons and is clamped, so Open(12) opens
        /// position 9, the last of that list's 10 entries.
        /// </summary>
        public static void Open(int lesson) => Show(Tab.Gunslinger, lesson);

        /// <summary>
        /// Out-of-range values are clamped to a real tab: OpenTab(5) opens Rules and OpenTab(-2)
        /// opens Marshal. The current lesson is kept.
        /// </summary>
        public static void OpenTab(int tab) => Show((Tab)Mathf.Clamp(tab, 0, TabCount - 1), _lesson);

        public static void Close()
        {
            // Closing an already closed book returns early, so _closedFrame keeps the frame of the
            // real close.
            if (!_open)
                return;
            _open = false;
            _closedFrame = Time.frameCount; // IsOpen still answers true for the rest of this frame
        }

        /// <summary>
        /// Counts every entry of Lessons (16), not the length of either tab's list, which are 11
        /// and 10.
        /// </summary>
        public static int LessonCount => Lessons.Length;

        /// <summary>
        /// Sets the tab, clamps the lesson into that tab's list and raises _open. Drawing waits for
        /// the next Update, which notices the change and rebuilds.
        /// </summary>
        private static void Show(Tab tab, int lesson)
        {
            _tab = tab;
            // Example: the Gunslinger list has 10 entries, so a lesson of 10 or more becomes 9 and
            // a negative lesson becomes 0.
            _lesson = Mathf.Clamp(lesson, 0, TabLessons(tab).Length - 1);
            _open = true;
        }

        /// <summary>
        /// Unity calls this once after the first scene has loaded, so no scene object has to carry
        /// the component.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            // Skips when a host already exists, and in batch mode. Without a host, Update never
            // runs and IsOpen stays false.
            if (_instance != null || Application.isBatchMode)
                return;
            // Without this panel asset the guide is never created; the static calls still change
            // _open, but nothing is drawn.
            PanelSettings panel = Resources.Load<PanelSettings>("UI/GamePanel");
            if (panel == null)
                return;

            // DontDestroyOnLoad keeps this host and its document alive across scene changes, so
            // creating it once is enough.
            GameObject host = new("HowToPlay");
            DontDestroyOnLoad(host);
            UIDocument doc = host.AddComponent<UIDocument>();
            doc.panelSettings = panel;
            // A sort order of 50 draws this document above panel documents with a lower order.
            doc.sortingOrder = 50;
            // AddComponent runs Awake at once but runs Start only later, before the first Update,
            // so assigning _doc right after is early enough for Build.
            _instance = host.AddComponent<HowToPlay>();
            _instance._doc = doc;
        }

        /// <summary>
        /// Builds the fixed frame once; the page content waits for Rebuild.
        /// </summary>
        private void Start() => Build();

        // ---------- layout ----------

        private readonly Button[] _tabs = new Button[TabCount];

        /// <summary>
        /// Set by Create; Build reads its root element.
        /// </summary>
        private UIDocument _doc;
        /// <summary>
        /// _root is the full-screen veil whose display Update toggles; _body is emptied and
        /// refilled by each Rebuild.
        /// </summary>
        private VisualElement _root, _body;
        /// <summary>
        /// Header labels whose text Rebuild sets, so a language switch updates them.
        /// </summary>
        private Label _title, _hint;
        /// <summary>
        /// Starts true so the first visible frame always builds; Rebuild clears it.
        /// </summary>
        private bool _dirty = true;
        /// <summary>
        /// Snapshot of the language, tab and lesson last drawn. Update compares these with the
        /// current values to decide on a rebuild, and the -1 lesson forces a mismatch before the
        /// first build.
        /// </summary>
        private bool _builtCzech;
        private Tab _builtTab;
        private int _builtLesson = -1;

        /// <summary>
        /// Adds one or more space-separated classes and returns the same element for chaining.
        /// Empty pieces from doubled or trailing spaces are skipped, so "guide-nav-item" + " on"
        /// yields two classes.
        /// </summary>
        private static T C<T>(T e, string cls) where T : VisualElement
        {
            foreach (string c in cls.Split(' '))
                if (c.Length > 0)
                    e.AddToClassList(c);
            return e;
        }

        /// <summary>
        /// These labels ignore pointer picking, so clicks on a nav entry's number or title reach
        /// the button that contains them.
        /// </summary>
        private static Label Text(string cls, string text)
        {
            Label l = C(new Label(text), cls);
            l.pickingMode = PickingMode.Ignore;
            return l;
        }

        /// <summary>
        /// Wood-textured button used for close, back and next; the tab and nav buttons are plain
        /// Buttons styled by classes alone.
        /// </summary>
        private static Button Plank(Action click, string cls)
        {
            Button b = C(new Button(click), cls);
            b.style.backgroundImage = new StyleBackground(UiTextures.WoodHover);
            return b;
        }

        /// <summary>
        /// Builds the persistent frame: veil, shadow, paper card, a header with title, tab buttons,
        /// hint and close button, a rule line and the empty body. It ends hidden, and Update shows
        /// it once _open is set.
        /// </summary>
        private void Build()
        {
            VisualElement ui = _doc.rootVisualElement;
            UiSounds.Attach(ui, true);

            // The style sheet is optional; without it, the elements are built the same way but
            // carry only their class names.
            StyleSheet sheet = Resources.Load<StyleSheet>("UI/Guide");
            if (sheet != null)
                ui.styleSheets.Add(sheet);

            _root = C(new VisualElement(), "guide-root"); // full-screen veil, centres the book
            ui.Add(_root);

            VisualElement wrap = C(new VisualElement(), "guide-wrap");
            _root.Add(wrap);
            wrap.Add(C(new VisualElement(), "guide-shadow"));
            VisualElement card = C(new VisualElement(), "guide-card");
            // Set inline, so the paper shows even without the style sheet.
            card.style.backgroundImage = new StyleBackground(UiTextures.Paper);
            wrap.Add(card);
            VisualElement inner = C(new VisualElement(), "guide-inner");
            card.Add(inner);

            // header: title, the four tabs, hint, close (✕)
            VisualElement header = C(new VisualElement(), "guide-header");
            inner.Add(header);
            _title = Text("guide-title", "");
            header.Add(_title);
            VisualElement tabs = C(new VisualElement(), "guide-tabs");
            header.Add(tabs);
            // One button per Tab member in enum order, so _tabs[t] lines up with (Tab)t for the
            // labels and the "on" class set in Rebuild.
            for (int t = 0; t < TabCount; t++)
            {
                // A copy per iteration gives each click handler its own tab; capturing the loop
                // counter directly would leave every handler with the value at which the loop
                // ended.
                Tab tab = (Tab)t;
                _tabs[t] = C(new Button(() =>
                {
                    // Switching to another tab restarts at its first page, while clicking the
                    // active tab keeps the current page. The handler only changes state; the next
                    // Update rebuilds.
                    if (_tab != tab)
                        _lesson = 0; // a new tab opens at its first page
                    _tab = tab;
                }), "guide-tab");
                tabs.Add(_tabs[t]);
            }

            _hint = Text("guide-hint", "");
            header.Add(_hint);
            // The close button calls the static Close, the same path that Esc takes.
            Button close = Plank(Close, "guide-close");
            close.text = "✕";
            header.Add(close);
            inner.Add(C(new VisualElement(), "guide-rule"));

            // body: lessons (nav + page) or a full-width tab page
            _body = C(new VisualElement(), "guide-body");
            inner.Add(_body);

            // Hidden until Update sees _open; Update then sets the display every frame.
            _root.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Redraws everything that depends on language, tab or lesson. The snapshot is taken first,
        /// so Update stops requesting rebuilds until one of these values changes again.
        /// </summary>
        private void Rebuild()
        {
            _dirty = false;
            _builtCzech = Loc.Czech;
            _builtTab = _tab;
            _builtLesson = _lesson;

            // Header texts are translated again on every rebuild, which is how a language switch
            // made while the book is open reaches the header.
            _title.text = Loc.T("How to play").ToUpperInvariant();
            _tabs[0].text = Loc.T("Marshal");
            _tabs[1].text = Loc.T("Gunslinger");
            _tabs[2].text = Loc.T("Controls");
            _tabs[3].text = Loc.T("Rules");
            // Only the button whose index equals the current tab carries the "on" class.
            for (int t = 0; t < TabCount; t++)
                if ((int)_tab == t)
                    _tabs[t].AddToClassList("on");
                else
                    _tabs[t].RemoveFromClassList("on");
            _hint.text = Loc.T("F1 opens and closes this guide · Esc closes it");

            // The body is cleared before the new page is built, so the old page's buttons and
            // their handlers go away with their elements.
            _body.Clear();
            switch (_tab)
            {
                case Tab.Controls:
                    BuildControls();
                    break;
                case Tab.Rules:
                    BuildRules();
                    break;
                // Marshal and Gunslinger both land here; BuildLessons picks the right list by
                // _tab.
                default:
                    BuildLessons();
                    break;
            }
        }

        /// <summary>
        /// Moves within the current tab's list and clamps. On the 11-page Marshal list, Turn(1)
        /// from position 10 stays at 10, and Turn(-1) from 0 stays at 0.
        /// </summary>
        private static void Turn(int delta) => _lesson = Mathf.Clamp(_lesson + delta, 0, TabLessons(_tab).Length - 1);

        /// <summary>
        /// Lays out a chapter list and the current lesson page. Every nav entry and footer button
        /// only changes _lesson or closes the book, and that change makes Update rebuild the whole
        /// view.
        /// </summary>
        private void BuildLessons()
        {
            VisualElement lessons = C(new VisualElement(), "guide-lessons");
            _body.Add(lessons);

            // The tab's list of indexes into Lessons; _lesson, the nav numbers and the page count
            // all refer to positions in it.
            int[] set = TabLessons(_tab);

            // nav: tap a chapter to open it
            VisualElement nav = C(new VisualElement(), "guide-nav");
            lessons.Add(nav);
            for (int i = 0; i < set.Length; i++)
            {
                // Per-iteration copy for the click handler, as with the tab buttons in Build.
                int idx = i;
                // The entry at the current position gets the extra "on" class.
                Button item = C(new Button(() => _lesson = idx), "guide-nav-item" + (i == _lesson ? " on" : ""));
                // Numbers start at 1 for the reader, while positions start at 0.
                item.Add(Text("guide-nav-num", (i + 1).ToString()));
                item.Add(Text("guide-nav-text", Loc.T(Lessons[set[i]].Title)));
                nav.Add(item);
            }

            // page: picture (Guide/<lesson.Image>, or a card with the title), title, lead, steps
            Lesson lesson = Lessons[set[Mathf.Clamp(_lesson, 0, set.Length - 1)]];
            VisualElement page = C(new VisualElement(), "guide-page");
            lessons.Add(page);

            VisualElement image = C(new VisualElement(), "guide-image");
            image.pickingMode = PickingMode.Ignore;
            // Loaded from Resources on every rebuild of a page. A missing picture leaves the area
            // with an "empty" class and shows the lesson title in capitals.
            Texture2D pic = Resources.Load<Texture2D>("Guide/" + lesson.Image);
            if (pic != null)
                image.style.backgroundImage = new StyleBackground(pic);
            else
            {
                image.AddToClassList("empty");
                image.Add(Text("guide-image-title", Loc.T(lesson.Title).ToUpperInvariant()));
            }

            page.Add(image);
            page.Add(Text("guide-page-title", Loc.T(lesson.Title)));
            // The lead is rendered like any other row, so its placeholders, such as the Marshal
            // arrival minutes, are filled at this moment.
            page.Add(Text("guide-lead", lesson.Lead.Render()));

            VisualElement steps = C(new VisualElement(), "guide-steps");
            foreach (Step step in lesson.Steps)
            {
                VisualElement row = C(new VisualElement(), "guide-step");
                // The key cell also goes through Loc.T, so word keys such as "Camp" or "Ammo" can
                // be translated; key names like "WASD" pass through the same lookup.
                row.Add(Text("guide-key", Loc.T(step.Key)));
                row.Add(Text("guide-step-text", step.Render()));
                steps.Add(row);
            }

            page.Add(steps);
            page.Add(C(new VisualElement(), "guide-spacer"));

            VisualElement footer = C(new VisualElement(), "guide-footer");
            Button back = Plank(() => Turn(-1), "guide-btn");
            back.text = "◀  " + Loc.T("Back");
            // Disabled on the first page, so Back does not fire there; Turn would clamp anyway.
            back.SetEnabled(_lesson > 0);
            footer.Add(back);
            // Shows the position and the list length, for example "1 / 10" on the first Gunslinger
            // page.
            footer.Add(Text("guide-count", (_lesson + 1) + " / " + set.Length));
            // Evaluated at build time, so the Next handler's choice is fixed for this page. A
            // rebuild follows every page change, which keeps the value current.
            bool last = _lesson >= set.Length - 1;
            Button next = Plank(() =>
            {
                // On the last page the button closes the book instead of turning. The position is
                // kept, so reopening shows that last page.
                if (last)
                    Close();
                else
                    Turn(1);
            }, "guide-btn");
            next.text = last ? Loc.T("Close") : Loc.T("Next") + "  ▶";
            footer.Add(next);
            page.Add(footer);
        }

        /// <summary>Marshal and gunslinger keys side by side; each list scrolls.</summary>
        private void BuildControls()
        {
            // Two columns: the Marshal column holds two scrolling lists side by side, and the
            // Gunslinger column holds one.
            VisualElement cols = C(new VisualElement(), "guide-columns");
            _body.Add(cols);

            VisualElement marshal = C(new VisualElement(), "guide-col marshal");
            marshal.Add(Text("guide-col-title", Loc.T("Marshal").ToUpperInvariant()));
            VisualElement marshalCols = C(new VisualElement(), "guide-subcols");
            marshalCols.Add(KeyList(MarshalKeysA));
            marshalCols.Add(KeyList(MarshalKeysB));
            marshal.Add(marshalCols);
            cols.Add(marshal);

            VisualElement gun = C(new VisualElement(), "guide-col gunslinger");
            gun.Add(Text("guide-col-title", Loc.T("Gunslinger").ToUpperInvariant()));
            gun.Add(KeyList(GunslingerKeys));
            cols.Add(gun);
        }

        /// <summary>
        /// Turns a key table into a vertical scroll list: heading rows become uppercase section
        /// titles, and every other row becomes a small key label beside its rendered text.
        /// </summary>
        private static ScrollView KeyList(Step[] rows)
        {
            ScrollView scroll = C(new ScrollView(), "guide-scroll");
            // Only vertical scrolling is offered.
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            foreach (Step row in rows)
            {
                if (row.IsHeading)
                {
                    scroll.Add(Text("guide-section", Loc.T(row.Text).ToUpperInvariant()));
                    continue;
                }

                VisualElement line = C(new VisualElement(), "guide-row");
                line.Add(Text("guide-key small", Loc.T(row.Key)));
                line.Add(Text("guide-row-text", row.Render()));
                scroll.Add(line);
            }

            return scroll;
        }

        /// <summary>
        /// Walks RulesPage the same way KeyList walks a key table, but headings keep their case and
        /// each line gets a bullet instead of a key.
        /// </summary>
        private void BuildRules()
        {
            ScrollView rules = C(new ScrollView(), "guide-rules");
            rules.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            _body.Add(rules);
            foreach (Step row in RulesPage)
            {
                if (row.IsHeading)
                {
                    rules.Add(Text("guide-rules-head", Loc.T(row.Text)));
                    continue;
                }

                VisualElement line = C(new VisualElement(), "guide-rules-line");
                line.Add(Text("guide-bullet", "•"));
                line.Add(Text("guide-rules-text", row.Render()));
                rules.Add(line);
            }
        }

        // ---------- input ----------

        private void Update()
        {
            // Keyboard.current can be null when no keyboard is present. The key checks are then
            // skipped, but showing, hiding and rebuilding still run.
            Keyboard kb = Keyboard.current;
            if (kb != null)
            {
                // The checks form an else-if chain: F1 wins over Esc in the same frame, and Esc or
                // the arrows act only while the book is open. F1 works whether or not the book is
                // open.
                if (kb.f1Key.wasPressedThisFrame)
                    Toggle();
                else if (_open && kb.escapeKey.wasPressedThisFrame)
                    Close();
                else if (_open && (_tab == Tab.Marshal || _tab == Tab.Gunslinger))
                {
                    // Pressing both arrows in one frame turns back and then forward; the two Turn
                    // calls cancel out unless the first one was clamped at position 0.
                    if (kb.leftArrowKey.wasPressedThisFrame)
                        Turn(-1);
                    if (kb.rightArrowKey.wasPressedThisFrame)
                        Turn(1);
                }
            }

            // _root stays null until Start has run Build, so nothing is shown on the frames before
            // that.
            if (_root == null)
                return;
            // Applied every frame, so Show or Close calls made from anywhere take effect here.
            _root.style.display = _open ? DisplayStyle.Flex : DisplayStyle.None;
            if (!_open)
                return;

            // Rebuilds only while open, and only when something drawn has changed: the first
            // build, a language switch, another tab or another page.
            if (_dirty || _builtCzech != Loc.Czech || _builtTab != _tab || _builtLesson != _lesson)
                Rebuild();
        }

        /// <summary>
        /// LateUpdate runs after every script's Update in the frame, so while the book is open this
        /// overrides any cursor lock set earlier in that frame.
        /// </summary>
        private void LateUpdate()
        {
            // When the book is closed, the cursor is left however other code sets it.
            if (!_open)
                return;

            // while the book is open the cursor stays free and visible
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
}

/*
 * Turns a snapshot of a town (AiState) and a per-difficulty AiPlan into one decision at a time.
 * Next walks a fixed priority ladder. It leans on Spare to hold back the next age's cost and on
 * PickGunman to choose which fighter to hire. Separate helpers decide wave launches, retreats,
 * research and how to score territory points, while Plan, IncomeMul, HomeGuard and
 * ExtraStartGunmen turn a difficulty into numbers. Simulate and SimulatePistoleroSpam step an
 * economy in half-second ticks and spend on whatever Next or a fixed rule returns, so a match can
 * be read without running the game.
 */
using System;
using System.Collections.Generic;

namespace DRAVOLIN.Core {
    // The home town's decisions. A pure function from what the town can see to one decision at a time, so the
    // play can be tuned with a headless run instead of a daylong watch.
    public static class AiStrategy {
        // The first home fighters it buys before houses and trainers.
        public const int FirstGunmen = 2;

        // Dollars in the hire budget above this are spent on more men.
        public const int ExcessDollars = 300;

        // The income bonus of the harder difficulties, and what each human past the first adds to it.
        public const float NormalIncomeBonus = 0.2f;
        public const float HardIncomeBonus = 0.45f;
        /// <summary>
        /// The per-human values are multiplied by the number of humans beyond the first and added
        /// on top of the base bonus; see IncomeMul(d, humans).
        /// </summary>
        public const float NormalPerHuman = 0.1f;
        public const float HardPerHuman = 0.2f;

        // Below these stocks a point that produces the resource weighs more.
        public const int ShortWood = 150;
        /// <summary>
        /// PointWeight compares the silver stock with ShortSilver and then adds the point's Stone
        /// yield; ShortDollars likewise pairs with the Gold yield.
        /// </summary>
        public const int ShortSilver = 350;
        public const int ShortDollars = 200;
        public const int ShortFood = 120;
        /// <summary>
        /// Added to a Quarter point's weight in PointWeight on top of the base 1, whether or not
        /// any stock is short.
        /// </summary>
        public const float QuarterBonus = 2f;

        // A point with this many defenders counts as strongly held.
        public const int StrongPointDefenders = 3;

        // True when its own armed men are enough to send.
        public static bool StrongEnough(int ownGunmen, int enemyGunmen, AiPlan p) {
            // A WaveMinRatio of zero or below turns the check off. Otherwise, with ratio 0.9
            // against 10 enemy gunmen, 12 of its own pass and 8 fail.
            return p.WaveMinRatio <= 0f || ownGunmen >= p.WaveMinRatio * enemyGunmen;
        }

        // What the AI holds, by age, and how it plays, per difficulty.
        public static AiPlan Plan(AiDifficulty d) {
            // Each plan's three-entry arrays are read through p.Target with the current era. Easy
            // sets no Houses, StormWaves, RaidWagons or FocusWeakPoints, so those keep AiPlan's
            // defaults.
            switch (d) {
                case AiDifficulty.Easy:
                // Easy is the only plan that sets WaveMinRatio. Its RetreatBelow of 0 makes
                // ShouldRetreat return false for every health value.
                return new AiPlan {
                    ThinkSeconds = 3f,
                    SpendsExcess = true,
                    Army = new[] { 7, 16, 30 },
                    Towers = new[] { 0, 2, 3 },
                    Walls = new[] { 0, 18, 24 },
                    Doctors = 2,
                    WaveSize = 8,
                    FirstWaveSeconds = 450f,
                    WaveEverySeconds = 210f,
                    QueueDepth = 2,
                    RetreatBelow = 0f,
                    EmergencyGunmen = 3,
                    WaveMinRatio = 0.9f,
                    EliteWeight = 1,
                    AgeSaveRoom = 8,
                    AgeBySeconds = new[] { 0f, 540f },
                    TakeEverySeconds = 10f,
                    TakeSquad = 2,
                    BlobSize = 6,
                    RetakeBias = 0f,
                    Tactics = true,
                    GuardSize = 1,
                    GuardPerHuman = 1,
                    RaidSquad = 2,
                    GatherSeconds = 70f,
                };
                // Hard differs from Normal in faster thinking (0.75 s), a queue depth of 4, a
                // larger army and emergency margin, 10-man blobs, two guards per extra human, one
                // more tower in the last entry and an earlier age deadline at 330 s.
                case AiDifficulty.Hard:
                return new AiPlan {
                    ThinkSeconds = 0.75f,
                    Houses = new[] { 2, 3, 4 },
                    SpendsExcess = true,
                    Army = new[] { 18, 40, 56 },
                    Towers = new[] { 0, 3, 5 },
                    Walls = new[] { 0, 24, 30 },
                    Doctors = 3,
                    WaveSize = 12,
                    FirstWaveSeconds = 210f,
                    WaveEverySeconds = 90f,
                    QueueDepth = 4,
                    RetreatBelow = 0.3f,
                    EmergencyGunmen = 10,
                    StormWaves = true,
                    RaidWagons = true,
                    EliteWeight = 2,
                    AgeSaveRoom = 18,
                    AgeBySeconds = new[] { 0f, 330f },
                    TakeEverySeconds = 5f,
                    TakeSquad = 3,
                    FocusWeakPoints = true,
                    BlobSize = 10,
                    RetakeBias = -60f,
                    Tactics = true,
                    GuardSize = 2,
                    GuardPerHuman = 2,
                    RaidSquad = 3,
                    GatherSeconds = 35f,
                };
                // Normal shares Hard's wave timing, walls, doctors and retake bias. It thinks
                // every 1.5 s and gathers for 45 s.
                case AiDifficulty.Normal:
                return new AiPlan {
                    ThinkSeconds = 1.5f,
                    Houses = new[] { 2, 3, 4 },
                    SpendsExcess = true,
                    Army = new[] { 14, 32, 50 },
                    Towers = new[] { 0, 3, 4 },
                    Walls = new[] { 0, 24, 30 },
                    Doctors = 3,
                    WaveSize = 12,
                    FirstWaveSeconds = 210f,
                    WaveEverySeconds = 90f,
                    QueueDepth = 3,
                    RetreatBelow = 0.3f,
                    EmergencyGunmen = 8,
                    StormWaves = true,
                    RaidWagons = true,
                    EliteWeight = 2,
                    AgeSaveRoom = 18,
                    AgeBySeconds = new[] { 0f, 360f },
                    TakeEverySeconds = 6f,
                    TakeSquad = 3,
                    FocusWeakPoints = true,
                    BlobSize = 8,
                    RetakeBias = -60f,
                    Tactics = true,
                    GuardSize = 2,
                    GuardPerHuman = 1,
                    RaidSquad = 3,
                    GatherSeconds = 45f,
                };
                default:
                // Any other enum value, such as an integer cast outside the defined ones, throws
                // instead of yielding a plan.
                throw new ArgumentOutOfRangeException("d");
            }
        }

        // Its income carries the difficulty.
        public static float IncomeMul(AiDifficulty d) {
            // Hard gives 1.45, Normal 1.2, and Easy or any other value 1, which means no bonus.
            return d == AiDifficulty.Hard ? 1f + HardIncomeBonus
                 : d == AiDifficulty.Normal ? 1f + NormalIncomeBonus : 1f;
        }

        // The same, with a bonus for each human past the first.
        public static float IncomeMul(AiDifficulty d, int humans) {
            // A humans count of one or less adds nothing. Hard with 3 humans has 2 extras, giving
            // 1 + 0.45 + 0.2 × 2 = 1.85, while Easy stays at 1 however many humans there are.
            int extras = humans > 1 ? humans - 1 : 0;
            return d == AiDifficulty.Hard ? 1f + HardIncomeBonus + HardPerHuman * extras
                 : d == AiDifficulty.Normal ? 1f + NormalIncomeBonus + NormalPerHuman * extras
                                            : 1f;
        }

        // Defenders kept at home, more for each extra human.
        public static int HomeGuard(AiDifficulty d, int humans) {
            // With 3 humans, Hard keeps 4 + 2 × 2 = 8 at home and Normal 2 + 2 = 4. Easy keeps
            // none, whatever the count.
            int extras = humans > 1 ? humans - 1 : 0;
            return d == AiDifficulty.Hard ? 4 + 2 * extras
                 : d == AiDifficulty.Normal ? 2 + extras : 0;
        }

        // Fighters an AI starts with beyond the shared opening, by how many humans it is meeting.
        public static int ExtraStartGunmen(AiDifficulty d, int humans) {
            // Unlike HomeGuard, Easy is not zero here: it gets one extra per human past the first.
            // With 3 humans that is 2, against 8 for Hard and 4 for Normal.
            int extras = humans > 1 ? humans - 1 : 0;
            return d == AiDifficulty.Hard ? 4 + 2 * extras
                 : d == AiDifficulty.Normal ? 2 + extras : extras;
        }

        // What the AI may spend once the next age's cost is held back.
        public static Treasury Spare(in AiState s) {
            // With a null plan, Spare skips the SavesForAge test. The age cost is then held back
            // whenever the era is not final and nothing but resources blocks the age-up.
            return Spare(in s, null);
        }

        public static Treasury Spare(in AiState s, AiPlan p) {
            // Nothing is held back in the final age, or while the age-up is blocked by something other than resources.
            bool ageBlocked = s.AgeCheck != AgeBlock.Ok && s.AgeCheck != AgeBlock.NoResources;
            if (EraRules.IsFinal(s.Era) || ageBlocked) return s.Purse;
            // Nor while the plan is not yet saving for the next age.
            if (p != null && !SavesForAge(in s, p)) return s.Purse;
            var age = EraRules.UpgradeCost(s.Era);
            // Each resource is reduced separately and floored at zero, so a shortfall in one still
            // leaves the others spare. For example, 200 wood against a 300-wood age cost leaves 0
            // wood, not −100.
            return new Treasury(Math.Max(0, s.Wood - age.Wood), Math.Max(0, s.Gold - age.Gold), Math.Max(0, s.Stone - age.Stone), Math.Max(0, s.Food - age.Food));
        }

        // True when the AI is putting away for its next age, or cannot tell.
        public static bool SavesForAge(in AiState s, AiPlan p) {
            // A null plan is treated as saving.
            if (p == null) return true;
            if (EraRules.IsFinal(s.Era)) return false;
            // Saving starts early when population room is nearly gone. With a cap of 30, PopUsed
            // 14 and AgeSaveRoom 18, the room of 16 is at most 18, so it saves even before the
            // deadline.
            if (Cap(in s) - s.PopUsed <= p.AgeSaveRoom) return true;
            // Otherwise saving begins once the match clock reaches the plan's deadline for the
            // current era.
            return s.Seconds >= p.AgeBy(s.Era);
        }

        public static int Cap(in AiState s) {
            int era = Population.Cap(s.Era);
            // A PopCap of zero or less falls back to the era's cap. Otherwise the smaller of the
            // two applies, so PopCap 20 under an era cap of 30 gives 20.
            return s.PopCap <= 0 ? era : Math.Min(s.PopCap, era);
        }

        static bool PopRoom(in AiState s) {
            // This is a strict comparison, so a town exactly at its cap has no room.
            return s.PopUsed < Cap(in s);
        }

        static bool CanQueue(in AiState s, TrainerSlot slot, AiPlan p) {
            // This compares what is already queued at that trainer slot with QueueDepth. Under
            // Easy's depth of 2, a slot already holding 2 is refused.
            return s.Queued(slot) < p.QueueDepth;
        }

        /// <summary>
        /// Next returns the first rung that applies, so the order is the policy: emergency hires,
        /// age-up, saloon, opening gunmen, houses, trainers, army, doctors, and then, only when not
        /// under attack, towers, walls and excess men. The emergency hires, age-up, saloon and
        /// opening gunmen read the full purse. Houses, trainers, towers and walls read spare, and
        /// the army, doctor and excess hires read a budget cut further from it. So the saved age
        /// cost is protected only from houses down. AiDecision.None means nothing is ordered this
        /// think.
        /// </summary>
        public static AiDecision Next(in AiState s, AiPlan p) {
            var purse = s.Purse;
            var spare = Spare(in s, p);
            bool hasRoom = PopRoom(in s);

            // Under attack it hires from the whole purse, up to its army target plus an emergency margin.
            if (s.UnderAttack && hasRoom && s.Gunmen < p.Target(p.Army, s.Era) + p.EmergencyGunmen) {
                var emergency = PickGunman(in s, p, purse);
                if (emergency.HasValue) return new AiDecision(AiStep.HireGunman, BuildingType.Palisade, emergency.Value);
            }

            // The age-up is allowed while resources are the only blocker, and CanUpgrade then
            // checks the full purse. This puts upgrading ahead of everything except emergency
            // hiring.
            bool ageAllowed = s.AgeCheck == AgeBlock.Ok || s.AgeCheck == AgeBlock.NoResources;
            if (ageAllowed && EraRules.CanUpgrade(s.Era, purse))
                return new AiDecision(AiStep.Upgrade, BuildingType.Palisade, RecruitKind.Pistolero);

            // The saloon comes first: without it there is no one to hire.
            if (s.Saloons == 0 && purse.CanAfford(Balance.CostOf(BuildingType.Saloon)) && !s.Skips(BuildingType.Saloon))
                return new AiDecision(AiStep.Build, BuildingType.Saloon, RecruitKind.Pistolero);

            // The opening gunmen.
            if (hasRoom && s.Gunmen < FirstGunmen) {
                // The first two gunmen also come from the full purse. If PickGunman finds nothing
                // affordable or queueable, the ladder moves on.
                var opener = PickGunman(in s, p, purse);
                if (opener.HasValue) return new AiDecision(AiStep.HireGunman, BuildingType.Palisade, opener.Value);
            }

            // Houses and trainers come before walls and more men.
            if (s.Houses < p.Target(p.Houses, s.Era) && spare.CanAfford(Balance.CostOf(BuildingType.House))
                && !s.Skips(BuildingType.House))
                return new AiDecision(AiStep.Build, BuildingType.House, RecruitKind.Pistolero);
            // Trainers are tried in array order. A missing trainer that is skipped, unavailable or
            // unaffordable from spare lets a later one be built instead.
            foreach (var building in Trainers)
                if (s.Count(building) == 0 && EraRules.IsAvailable(building, s.Era)
                    && spare.CanAfford(Balance.CostOf(building)) && !s.Skips(building))
                    return new AiDecision(AiStep.Build, building, RecruitKind.Pistolero);

            // Men hire only out of what is left over once the wanted trainer's cost is held back.
            var neededTrainer = WantedTrainer(in s);
            // Minus floors each resource at zero. With 150 dollars spare and a trainer costing 200
            // dollars, hireBudget holds 0 dollars, so no hire needing dollars passes until that
            // trainer is bought.
            var hireBudget = neededTrainer.HasValue ? Minus(spare, Balance.CostOf(neededTrainer.Value)) : spare;
            // This is the only call that passes waitForTurn as true, so opening, emergency and
            // excess hires never hold the purse for the rota's choice.
            if (hasRoom && s.Gunmen < p.Target(p.Army, s.Era)) {
                bool waiting;
                var recruit = PickGunman(in s, p, hireBudget, true, out waiting);
                if (recruit.HasValue) return new AiDecision(AiStep.HireGunman, BuildingType.Palisade, recruit.Value);
                // Returning None here also skips doctors, towers and walls for this think.
                if (waiting) return AiDecision.None;  // saving for the fighter whose turn it is
            }
            // A doctor needs an office, population room, a free queue slot and its cost from
            // hireBudget. The count stops at 2 under Easy and at 3 under Normal and Hard.
            if (hasRoom && s.DoctorOffices > 0 && s.Doctors < p.Doctors
                && CanQueue(in s, TrainerSlot.Doctor, p) && hireBudget.CanAfford(Roster.Doctor.Cost))
                return new AiDecision(AiStep.HireDoctor, BuildingType.Palisade, RecruitKind.Doctor);

            // Under attack, with no emergency or army hire taken, the ladder ends here, so no
            // towers, walls or excess men are ordered mid-attack.
            if (s.UnderAttack) return AiDecision.None;  // everyone home is fighting

            // TowerFor may return no tower for an era, and then towers are skipped. Every plan's
            // first Towers entry is 0.
            var tower = EraRules.TowerFor(s.Era);
            if (tower.HasValue && s.Towers < p.Target(p.Towers, s.Era) && spare.CanAfford(Balance.CostOf(tower.Value))
                && !s.Skips(tower.Value))
                return new AiDecision(AiStep.Build, tower.Value, RecruitKind.Pistolero);

            var wall = EraRules.WallFor(s.Era);
            // The wall count is compared with the plan's Walls entry. Simulate counts every build
            // that is not a house, saloon, trainer or tower as a wall.
            if (s.Walls < p.Target(p.Walls, s.Era) && spare.CanAfford(Balance.CostOf(wall)) && !s.Skips(wall))
                return new AiDecision(AiStep.Build, wall, RecruitKind.Pistolero);

            // Dollars piling up past the targets are spent on more men.
            if (p.SpendsExcess && hasRoom && hireBudget.Gold >= ExcessDollars) {
                var guard = PickGunman(in s, p, hireBudget);
                if (guard.HasValue) return new AiDecision(AiStep.HireGunman, BuildingType.Palisade, guard.Value);
            }

            return AiDecision.None;
        }

        // The next fighter to hire, by the rota the plan's elite weight sets.
        public static RecruitKind? PickGunman(in AiState s, AiPlan p, Treasury purse) {
            bool unused;
            // This passes waitForTurn as false, so the discarded waiting flag stays false.
            return PickGunman(in s, p, purse, false, out unused);
        }

        // With waitForTurn, a first choice it cannot afford yet but has the silver for holds the purse.
        public static RecruitKind? PickGunman(in AiState s, AiPlan p, Treasury purse, bool waitForTurn, out bool waiting) {
            // The rota's period is elite kinds × EliteWeight, plus 1 when there is a saloon, and
            // the gunmen count picks the slot. With both elites, weight 2 and a saloon, the period
            // is 5: gunmen counts 0 to 3 give first[slot % 2], which is rifle, shotgun, rifle,
            // shotgun, and count 4 gives the pistolero.
            waiting = false;
            // Elite fighters take the weighted turns of the rota; the pistolero takes the last one.
            var first = new List<RecruitKind>(2);
            // Riflemen need a sheriff office and Camp or later; shotgunners need a cantina and
            // Wood or later. Riflemen are listed first, so they take even slots.
            if (s.Sheriffs > 0 && s.Era >= Era.Camp) first.Add(RecruitKind.RifleDeputy);
            if (s.Cantinas > 0 && s.Era >= Era.Wood) first.Add(RecruitKind.ShotgunMexican);
            bool pistolero = s.Saloons > 0;
            // With no saloon and no eligible elite, nothing can be hired.
            if (first.Count == 0 && !pistolero) return null;

            var plan = new List<RecruitKind>(3);
            // Math.Max keeps the period positive when EliteWeight is 0 or negative. With only a
            // saloon, the period is 1 and every slot is the pistolero.
            int period = first.Count * Math.Max(1, p.EliteWeight) + (pistolero ? 1 : 0);
            int slot = s.Gunmen % period;
            if (pistolero && slot == period - 1) plan.Add(RecruitKind.Pistolero);
            else plan.Add(first[slot % first.Count]);

            // After the rota's pick, the other kinds are appended as fallbacks, elites before the
            // pistolero, with no duplicates.
            foreach (var k in first)
                if (!plan.Contains(k)) plan.Add(k);
            if (pistolero && !plan.Contains(RecruitKind.Pistolero)) plan.Add(RecruitKind.Pistolero);

            if (purse == null) return null;
            for (int i = 0; i < plan.Count; i++) {
                var kind = plan[i];
                // A kind is skipped rather than waited for when its slot's queue is full or its
                // population slots would pass the cap. A larger unit can therefore be refused
                // where a smaller one still fits.
                var trainer = ProductionRules.SlotOf(Roster.ToProduction(kind));
                if (!CanQueue(in s, trainer, p)
                    || s.PopUsed + Population.SlotsOf(kind) > Cap(in s)) continue;
                var cost = Roster.StatsOf(kind).Cost;
                if (purse.CanAfford(cost)) return kind;
                // Only the first choice can hold the purse. If a fighter costs 50 silver, 60
                // silver on hand with too few dollars sets waiting and stops the search, while 40
                // silver lets the loop fall through to the next kind.
                if (i == 0 && waitForTurn && purse.Stone >= cost.Stone) { waiting = true; return null; }
            }
            return null;
        }

        // The first trainer it still lacks and may build in its age.
        public static BuildingType? WantedTrainer(in AiState s) {
            // WantedTrainer follows the same Trainers order as Next's build step but ignores cost,
            // so it names the trainer being saved for even when spare cannot pay for it yet.
            foreach (var building in Trainers)
                if (s.Count(building) == 0 && EraRules.IsAvailable(building, s.Era) && !s.Skips(building))
                    return building;
            return null;
        }

        public static Treasury Minus(Treasury t, Cost c) {
            // Each resource is subtracted separately and clamped at zero. For example, 200 wood
            // minus a cost of 250 wood gives 0, not −50.
            return new Treasury(Math.Max(0, t.Wood - c.Wood), Math.Max(0, t.Gold - c.Gold), Math.Max(0, t.Stone - c.Stone), Math.Max(0, t.Food - c.Food));
        }

        // The research the AI reaches for once it has a telegraph, if its spare purse allows it.
        public static Tech? NextResearch(in AiState s, AiPlan p, bool hasTelegraph, byte owned, byte onTheWay, int militiaPointsHeld) {
            // Without a telegraph nothing is researched. The candidate from NextForAi is then
            // checked against Spare with the plan, so research cannot eat into the age cost while
            // the plan is saving.
            if (!hasTelegraph) return null;
            var tech = ResearchRules.NextForAi(s.Era, owned, onTheWay, militiaPointsHeld);
            if (!tech.HasValue) return null;
            if (!ResearchRules.Check(tech.Value, s.Era, true, owned, onTheWay, Spare(in s, p)).IsOk) return null;
            return tech;
        }

        public static bool LaunchWave(int gunmenAtHome, bool underAttack, float seconds, float lastWaveAt, AiPlan p) {
            // A wave needs no attack in progress, at least WaveSize men at home, FirstWaveSeconds
            // passed and WaveEverySeconds since the last wave. Under Normal at 300 s, with the
            // last wave at 200 s, the gap of 100 is at least 90, so 12 men at home launch.
            return !underAttack && gunmenAtHome >= p.WaveSize && seconds >= p.FirstWaveSeconds
                && seconds - lastWaveAt >= p.WaveEverySeconds;
        }

        // Storm waves come twice as often as ordinary ones.
        public static bool LaunchStormWave(int gunmenAtHome, bool underAttack, float seconds, float lastWaveAt, AiPlan p) {
            return p.StormWaves && !underAttack && gunmenAtHome >= p.WaveSize && seconds >= p.FirstWaveSeconds
                && seconds - lastWaveAt >= p.WaveEverySeconds * 0.5f;
        }

        public static bool ShouldRetreat(float healthFraction, AiPlan p) {
            // A RetreatBelow of 0 disables retreat. With 0.3, a unit at 25% health retreats and
            // one at exactly 30% does not.
            return p.RetreatBelow > 0f && healthFraction < p.RetreatBelow;
        }

        // How much a point is worth to a team, higher for what it is short of.
        public static float PointWeight(PointKind kind, int wood, int silver, int dollars, int food) {
            // This overload scores the point as if it were in the middle band.
            return PointWeight(kind, PointBand.Middle, wood, silver, dollars, food);
        }

        public static float PointWeight(PointKind kind, PointBand band, int wood, int silver, int dollars, int food) {
            // The weight starts at 1, adds QuarterBonus for a Quarter point, and then for each
            // stock under its threshold adds that resource's per-minute yield divided by 50. A
            // point yielding 100 food a minute weighs 1 + 2 = 3 when food is 80, and 1 when food
            // is 200.
            var yield = TerritoryRules.PerMinute(kind, band);
            float weight = 1f;
            if (kind == PointKind.Quarter) weight += QuarterBonus;
            if (wood < ShortWood) weight += yield.Wood / 50f;
            if (silver < ShortSilver) weight += yield.Stone / 50f;
            if (dollars < ShortDollars) weight += yield.Gold / 50f;
            if (food < ShortFood) weight += yield.Food / 50f;
            return weight;
        }

        // Lower is better: distance, doubled off the supply line, with the retake bias and the defenders priced in.
        public static float PointScore(float distance, bool joinsSupply, bool enemyHeld, int defenders, float weight, AiPlan p) {
            // The score is distance, doubled off the supply line, plus a retake term for enemy
            // points. That term is RetakeBias when there is a plan (−60 for Normal and Hard, which
            // pulls them toward enemy points) or 60 without one. Being enemy-held, 100 away and on
            // the line, under Normal gives 100 − 60 = 40. The floor of 1 keeps the later
            // multiplications and division working on a positive value.
            float score = (joinsSupply ? distance : distance * 2f) + (enemyHeld ? (p != null ? p.RetakeBias : 60f) : 0f);
            if (score < 1f) score = 1f;
            // With FocusWeakPoints, an undefended enemy point drops to 60%. Three or more
            // defenders multiply the score by 1.5, or by 4 when BlobSize is 0 or less, and one or
            // two add 20% each, or 50%. For example, 40 with two defenders and BlobSize 8 becomes
            // 40 × 1.4 = 56.
            if (p != null && p.FocusWeakPoints) {
                if (enemyHeld && defenders <= 0) score *= 0.6f;
                else if (defenders >= StrongPointDefenders) score *= p.BlobSize > 0 ? 1.5f : 4f;
                else if (defenders > 0) score *= 1f + (p.BlobSize > 0 ? 0.2f : 0.5f) * defenders;
            }
            // Dividing by weight makes valuable points cheaper, and Math.Max guards against zero
            // or tiny weights. For example, 56 with weight 3 gives about 18.7.
            return score / Math.Max(0.01f, weight);
        }

        // The trainers it wants one of each, in order.
        static readonly BuildingType[] Trainers = {
            BuildingType.Cantina, BuildingType.SheriffOffice, BuildingType.DoctorOffice
        };

        // ── Simulation harness ────────────────────────────────────────────────────────────
        //
        // Steps the same decisions against the same economy rules, so a difficulty's match can be
        // read in milliseconds, e.g.
        //
        //     var e = AiStrategy.Simulate(AiDifficulty.Easy, 480);

        // The points the simulated town takes, and when.
        public static readonly (PointKind Kind, float At)[] SimCaptures = {
            (PointKind.Lode, 0), (PointKind.Ranch, 40), (PointKind.Quarter, 70), (PointKind.Sawmill, 100),
            (PointKind.Farm, 160), (PointKind.Ranch, 220), (PointKind.Mine, 260), (PointKind.Station, 320),
            (PointKind.Farm, 400),
        };

        // The points the militia research counts.
        public static bool IsMilitiaPoint(PointKind k) {
            // These four kinds count toward the militia research. Simulate tallies captured points
            // of these kinds and hands the count to NextResearch.
            return k == PointKind.Lode || k == PointKind.Ranch || k == PointKind.Station || k == PointKind.Quarter;
        }

        /// <summary>
        /// SimResult collects one simulated match. In EraAt, the first age starts at 0 and
        /// unreached ages stay at −1, and the simulations write the time into the new era's index.
        /// </summary>
        public sealed class SimResult {
            public AiState Final;
            public int PeakPop;
            // The peak population while still in the first age.
            public int PeakPopFrontier;
            public float[] EraAt = { 0f, -1f, -1f };
            // Fighters hired, by kind.
            public int Pistoleros;
            public int Shotgunners;
            public int Riflemen;
            /// <summary>
            /// Techs is copied from Simulate's owned byte at the end.
            /// </summary>
            public byte Techs;
            // Silver the AI put into units.
            public int SilverOnUnits;
            /// <summary>
            /// Each log line starts with the whole second of its event.
            /// </summary>
            public readonly List<string> Log = new List<string>();
            /// <summary>
            /// MilitiaAt stays at −1 unless TownMilitia is delivered.
            /// </summary>
            public float MilitiaAt = -1f;
        }

        // The match as the given difficulty plays it, in 0.5s steps.
        public static SimResult Simulate(AiDifficulty difficulty, float seconds) {
            // Each 0.5 s tick lands scheduled captures, pays income once per
            // TerritoryRules.TickSeconds, delivers due research and advances the yard. Once per
            // ThinkSeconds it spends on at most one of telegraph, research or Next's decision.
            var plan = Plan(difficulty);
            // The one-argument IncomeMul is used, so no per-human bonus applies.
            float income = IncomeMul(difficulty);
            var result = new SimResult();

            // The match starts with 100 wood, 100 dollars, no silver and 100 food, in Camp with
            // two gunmen filling two population slots.
            var purse = new Treasury(100, 100, 0, 100);
            var era = Era.Camp; int gunmen = 2, doctors = 0, slots = 2; int houses = 0, saloons = 0, cantinas = 0, sheriffs = 0, docOffices = 0, towers = 0, walls = 0;
            // deliverAt is indexed by the Tech value. owned and onTheWay are bytes managed through
            // ResearchRules.With, Without and Has.
            var telegraphBuilt = false; byte owned = 0, onTheWay = 0; var deliverAt = new float[8];
            var yard = new ProductionYard();

            // Units still in the yard's gunman and doctor slots are counted as gunmen and doctors,
            // and queued slots as used population, so Next does not over-hire while training is
            // under way. PopCap is the era cap.
            AiState Snapshot(float t) => new AiState {
                Era = era, Wood = purse.Wood, Stone = purse.Stone, Gold = purse.Gold, Food = purse.Food,
                Gunmen = gunmen + yard.Count(TrainerSlot.Saloon) + yard.Count(TrainerSlot.Cantina) + yard.Count(TrainerSlot.Sheriff),
                Doctors = doctors + yard.Count(TrainerSlot.Doctor), PopUsed = slots + yard.QueuedSlots, PopCap = Population.Cap(era),
                Houses = houses, Saloons = saloons, Cantinas = cantinas, Sheriffs = sheriffs, DoctorOffices = docOffices, Towers = towers, Walls = walls,
                QCore = yard.Count(TrainerSlot.Core), QSaloon = yard.Count(TrainerSlot.Saloon), QCantina = yard.Count(TrainerSlot.Cantina), QSheriff = yard.Count(TrainerSlot.Sheriff), QDoctor = yard.Count(TrainerSlot.Doctor),
                Seconds = t,
            };

            var completed = new List<ProductionKind>();
            var incomeCarry = new IncomeCarry();
            float step = 0.5f, perMinTimer = 0f, thinkTimer = 0f;

            var kind = new List<PointKind>();
            var pointAt = new List<(float X, float Z)>();
            var ownerList = new List<Team>();
            var placed = new List<BuildingType>();
            for (float t = 0; t < seconds; t += step) {
                // Points land on the schedule above.
                while (kind.Count < SimCaptures.Length && SimCaptures[kind.Count].At <= t) {
                    kind.Add(SimCaptures[kind.Count].Kind);
                    // Each new point sits 150 units further along X, owned by Red.
                    // SupplyNet.Connected with LinkRange decides which points reach the supply
                    // line.
                    pointAt.Add((150 * pointAt.Count, 0));
                    ownerList.Add(Team.Red);
                }

                perMinTimer += step;
                // Income is paid in whole ticks. Subtracting instead of resetting carries leftover
                // time forward, and IncomeCarry.Pay is given the per-minute rate and the tick
                // length.
                if (perMinTimer >= TerritoryRules.TickSeconds) {
                    perMinTimer -= TerritoryRules.TickSeconds;
                    var reach = SupplyNet.Connected(kind, pointAt, ownerList, Team.Red, SupplyNet.LinkRange);
                    var pm = TeamIncome.PerMinute(kind, reach, placed, slots + yard.QueuedSlots, owned, income);
                    purse.Add(incomeCarry.Pay(pm, TerritoryRules.TickSeconds));
                }

                for (int i = 0; i < ResearchRules.Count; i++) {
                    var tech = (Tech)i;
                    // A tech is delivered once it is on the way and its time has come; it then
                    // moves from onTheWay to owned.
                    if (!ResearchRules.Has(onTheWay, tech) || t < deliverAt[i]) continue;
                    onTheWay = ResearchRules.Without(onTheWay, tech);
                    owned = ResearchRules.With(owned, tech);
                    result.Log.Add($"{t:0}s delivered {tech}");
                    if (tech == Tech.TownMilitia) result.MilitiaAt = t;
                }

                completed.Clear();
                yard.Tick(step, completed, null);
                foreach (var k in completed) {
                    // A completed settler adds no gunman, doctor or population here.
                    if (k == ProductionKind.Settler) continue;
                    // Anything other than a doctor counts as a gunman, and population grows by the
                    // kind's slot count.
                    if (k == ProductionKind.Doctor) doctors++; else gunmen++;
                    slots += Population.SlotsOf(k);
                }

                // popNow includes queued units, matching what Snapshot reports as PopUsed.
                int popNow = slots + yard.QueuedSlots;
                if (popNow > result.PeakPop) result.PeakPop = popNow;
                // PeakPopFrontier is updated only while still in Camp.
                if (era == Era.Camp && popNow > result.PeakPopFrontier) result.PeakPopFrontier = popNow;

                thinkTimer += step;
                // The timer resets to zero instead of subtracting, so leftover time is dropped.
                // With 0.5 s steps, Hard's 0.75 s works out to a think every 1 s, and Easy's 3 s
                // to every sixth step.
                if (thinkTimer < plan.ThinkSeconds) continue;
                thinkTimer = 0f;
                var state = Snapshot(t);

                // Telegraph first: research needs it.
                if (!telegraphBuilt && era >= Era.Wood && saloons > 0
                    && AiStrategy.Spare(in state, plan).CanAfford(ResearchRules.TelegraphCost)
                    && purse.TrySpend(ResearchRules.TelegraphCost)) {
                    // placed is the building list handed to TeamIncome, so the telegraph is
                    // included from the next income tick.
                    telegraphBuilt = true;
                    placed.Add(BuildingType.Telegraph);
                    result.Log.Add($"{t:0}s build Telegraph");
                    // continue ends this think, so the telegraph, research and Next's decision
                    // never all spend in one think.
                    continue;
                }

                int militiaPoints = 0;
                // Captured militia-kind points are counted whether or not they are connected to
                // supply.
                foreach (var k in kind) if (IsMilitiaPoint(k)) militiaPoints++;
                var pick = NextResearch(in state, plan, telegraphBuilt, owned, onTheWay, militiaPoints);
                // If TrySpend cannot pay for the research pick, the same think falls through to
                // Next.
                if (pick.HasValue && purse.TrySpend(ResearchRules.CostOf(pick.Value))) {
                    onTheWay = ResearchRules.With(onTheWay, pick.Value);
                    deliverAt[(int)pick.Value] = t + ResearchRules.DeliverySeconds(pick.Value);
                    result.Log.Add($"{t:0}s research {pick.Value}");
                    continue;
                }

                // The next order; one it cannot pay for is dropped.
                var decision = Next(in state, plan);
                switch (decision.Step) {
                    case AiStep.Upgrade:
                        // Once paid, the upgrade moves to the next era and records the time at
                        // that era's index in EraAt.
                        if (purse.TrySpend(EraRules.UpgradeCost(era))) {
                            era = EraRules.Next(era);
                            result.EraAt[(int)era] = t;
                            result.Log.Add($"{t:0}s age {era} (pop {state.PopUsed})");
                        }
                        break;
                    case AiStep.HireGunman:
                    case AiStep.HireDoctor:
                        var hireCost = Roster.StatsOf(decision.Recruit).Cost;
                        // A hire is counted only when both payment and enqueueing succeed.
                        if (!purse.TrySpend(hireCost) || !yard.TryEnqueue(Roster.ToProduction(decision.Recruit))) break;
                        // The silver total grows by the Stone part of each counted hire's cost.
                        result.SilverOnUnits += hireCost.Stone;
                        // Doctors add to none of these three tallies.
                        if (decision.Recruit == RecruitKind.Pistolero) result.Pistoleros++; else if (decision.Recruit == RecruitKind.ShotgunMexican) result.Shotgunners++; else if (decision.Recruit == RecruitKind.RifleDeputy) result.Riflemen++;
                        break;
                    case AiStep.Build:
                        if (purse.TrySpend(Balance.CostOf(decision.Building))) {
                            result.Log.Add($"{t:0}s build {decision.Building}");
                            placed.Add(decision.Building);
                            switch (decision.Building) {
                                case BuildingType.House: houses++; break;     case BuildingType.Saloon: saloons++; break;
                                case BuildingType.Cantina: cantinas++; break; case BuildingType.SheriffOffice: sheriffs++; break; case BuildingType.DoctorOffice: docOffices++; break;
                                // Both tower types add to the same count. Any building type not
                                // named here lands in walls.
                                case BuildingType.WoodTower: case BuildingType.StoneTower: towers++; break;
                                default: walls++; break;
                            }
                        }
                        break;
                }
            }

            // The final snapshot carries the end time, not the time of the last tick.
            result.Final = Snapshot(seconds);
            result.Techs = owned;
            return result;
        }

        // One home that builds a saloon and hires nothing but pistoleros, optionally buying ages.
        public static AiStrategy.SimResult SimulatePistoleroSpam(float seconds, bool buyAges) {
            var r = new AiStrategy.SimResult();
            var purse = new Treasury(100, 100, 0, 100);
            var era = Era.Camp; int men = 2; bool saloon = false;
            var yard = new ProductionYard(); var done = new List<ProductionKind>();
            var incomeCarry = new IncomeCarry();
            const float step = 0.5f; float perMin = 0f;
            var kinds = new List<PointKind>();
            var at = new List<(float X, float Z)>();
            var team = new List<Team>();
            var buildings = new List<BuildingType>();

            for (float t = 0; t < seconds; t += step) {
                while (kinds.Count < SimCaptures.Length && SimCaptures[kinds.Count].At <= t) {
                    kinds.Add(SimCaptures[kinds.Count].Kind); at.Add((150 * at.Count, 0)); team.Add(Team.Red);
                }
                perMin += step;
                if (perMin >= TerritoryRules.TickSeconds) {
                    perMin -= TerritoryRules.TickSeconds;
                    // This TeamIncome overload takes positions and teams directly, and population
                    // is men plus everything in the yard.
                    var pm = TeamIncome.PerMinute(kinds, at, team, Team.Red, buildings, men + yard.TotalCount);
                    purse.Add(incomeCarry.Pay(pm, TerritoryRules.TickSeconds));
                }
                done.Clear(); yard.Tick(step, done, null);
                // Every completed item counts as a man, whatever its kind.
                men += done.Count;

                // The saloon is tried before the age, so the age purchase sees the purse after any
                // saloon payment.
                if (!saloon && purse.TrySpend(Balance.CostOf(BuildingType.Saloon))) { saloon = true; buildings.Add(BuildingType.Saloon); }
                if (buyAges && EraRules.CanUpgrade(era, purse) && purse.TrySpend(EraRules.UpgradeCost(era))) {
                    era = EraRules.Next(era); r.EraAt[(int)era] = t;
                    r.Log.Add($"{t:0}s age {era} (pop {men + yard.TotalCount})");
                }

                var verdict = Population.HireCheck(RecruitKind.Pistolero, era, men + yard.TotalCount, 0, saloon, yard.Count(TrainerSlot.Saloon), purse);
                // A pistolero hire enqueues ProductionKind.Deputy, and the tally counts it only
                // when payment and enqueueing both succeed.
                if (verdict.IsOk && purse.TrySpend(Roster.Pistolero.Cost) && yard.TryEnqueue(ProductionKind.Deputy))
                    r.Pistoleros++;
                int popNow = men + yard.TotalCount;
                if (popNow > r.PeakPop) r.PeakPop = popNow;
                if (era == Era.Camp && popNow > r.PeakPopFrontier) r.PeakPopFrontier = popNow;
            }

            // As in Simulate's snapshot, queued men count as both gunmen and used population.
            r.Final = new AiState {
                Era = era, Wood = purse.Wood, Stone = purse.Stone, Gold = purse.Gold, Food = purse.Food,
                Gunmen = men + yard.TotalCount, PopUsed = men + yard.TotalCount, PopCap = Population.Cap(era),
                Saloons = saloon ? 1 : 0, Seconds = seconds,
            };
            return r;
        }
    }
}

/*
 * Holds one player's resources, rates, population and tech counters, with the training queues
 * packed into the single long Queues. The queue helpers treat the five trainer slots, taken in
 * order 0 to 4, as one joined list and leave decoding to ProductionYard. The static packer builds
 * the older single-queue int format.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DRAVOLIN.Core;

namespace DRAVOLIN
{
    public struct KingdomStats
    {
        public int Wood, Stone, Gold, Food;
        public short RateWood, RateSilver, RateGold, RateFood;
        public byte Era;
        public int Guards, Healers;
        public bool KingIsAI;
        [Obsolete("Use Queues (one queue per training building, ProductionYard.Pack).")]
        public int Queue;
        public long Queues;    // ProductionYard.Pack: одна очередь на каждую тренировочную постройку
        public bool Railway;
        public int PopUsed, PopCap;
        public byte Techs, TechsOnTheWay, Doctrine;
        public short TelegramLeft, LawLeft, WealthLeft;

        public int SlotCount(TrainerSlot slot) => ProductionYard.PackedCount(Queues, slot);
        public float SlotProgress(TrainerSlot slot) => ProductionYard.PackedProgress(Queues, slot);

        /// <summary>Всего юнитов во всех очередях.</summary>
        public int QueueCount => ProductionYard.PackedTotal(Queues);

        /// <summary>Предмет по индексу во всех очередях подряд.</summary>
        public ProductionKind QueueItem(int i)
        {
            // Index i runs across the joined slot queues: with counts 2, 0, 3 and i = 3, slot 0
            // leaves i = 1, slot 1 leaves it at 1, and slot 2 answers.
            for (int s = 0; s < 5; s++)
            {
                int n = SlotCount((TrainerSlot)s);
                if (i < n) return ProductionRules.KindOf((TrainerSlot)s);
                i -= n;
            }
            // An index past the total gives the zero ProductionKind.
            return 0;
        }

        /// <summary>Прогресс «головы» — первой непустой очереди.</summary>
        public float QueueProgress
        {
            get
            {
                // Only the first non-empty slot counts as the head; progress in later slots is
                // ignored.
                for (int s = 0; s < 5; s++)
                    if (SlotCount((TrainerSlot)s) > 0) return SlotProgress((TrainerSlot)s);
                return 0f;
            }
        }

        #region Очередь — одна на игрока (УСТАРЕЛО)

        /// <summary>[Obsolete] Старый формат одной общей очереди: 3 бита = тип.</summary>
        [Obsolete("ProductionYard.Pack.")]
        public static int PackQueue(IReadOnlyList<ProductionKind> items, float progress01)
        {
            // The count sits in bits 0–2 and each kind, masked to 3 bits, sits from bit 3 upward.
            // Progress is scaled to 0–255 and placed at bit 20, so 0.5 gives 127.
            int n = Math.Min(items.Count, 5);
            int v = n;
            for (int i = 0; i < n; i++)
                v |= ((int)items[i] & 0x7) << (3 + i * 3);
            v |= (int)(Mathf.Clamp01(progress01) * 255f) << 20;
            return v;
        }

        #endregion
    }
}

/*
 * Trains units in five parallel queues, one per trainer slot. ProductionYard sends each kind to
 * the queue named by ProductionRules.SlotOf and ticks all queues together. It can also pack every
 * queue's count and front progress into one long. Each ProductionQueue works only on its front
 * item, and leftover time carries into the next item when one finishes.
 */
using System;
using System.Collections.Generic;

namespace DRAVOLIN.Core
{
    public sealed class ProductionYard
    {
        /// <summary>
        /// Each slot holds 3 bits of count and 7 bits of progress, so five slots fill the low 50
        /// bits.
        /// </summary>
        private const int BitsPerSlot = 10;
        private readonly ProductionQueue[] _queues = new ProductionQueue[5];

        public ProductionYard()
        {
            for (int i = 0; i < _queues.Length; i++) _queues[i] = new ProductionQueue();
        }

        /// <summary>
        /// Indexes the array by the slot's byte value, so a slot value of 5 or more throws from the
        /// array access.
        /// </summary>
        public ProductionQueue this[TrainerSlot slot] => _queues[(byte)slot];
        public int Count(TrainerSlot slot) => _queues[(byte)slot].Count;
        public bool IsFull(TrainerSlot slot) => _queues[(byte)slot].IsFull;

        public int TotalCount
        {
            get
            {
                int n = 0;
                foreach (var q in _queues) n += q.Count;
                return n;
            }
        }

        /// <summary>
        /// Counts population places, not items. One cannon and two settlers queued give 5+1+1 = 7.
        /// </summary>
        public int QueuedSlots
        {
            get
            {
                int n = 0;
                foreach (var q in _queues)
                    foreach (var kind in q.Items) n += Population.SlotsOf(kind);
                return n;
            }
        }

        /// <summary>
        /// Looks only in the kind's own slot queue, which is the only queue TryEnqueue puts that
        /// kind in.
        /// </summary>
        public int Queued(ProductionKind kind)
        {
            int n = 0;
            foreach (var item in _queues[(byte)ProductionRules.SlotOf(kind)].Items)
                if (item == kind) n++;
            return n;
        }

        public bool TryEnqueue(ProductionKind kind)
            => ProductionRules.IsValid(kind) && _queues[(byte)ProductionRules.SlotOf(kind)].TryEnqueue(kind);

        /// <summary>
        /// Tries the preferred queue first, then scans from the highest slot down. from reports
        /// which queue gave up its newest item. On failure, kind is Settler and from is left as
        /// preferred.
        /// </summary>
        public bool CancelLast(TrainerSlot preferred, out ProductionKind kind, out TrainerSlot from)
        {
            from = preferred;
            if ((byte)preferred < _queues.Length && _queues[(byte)preferred].CancelLast(out kind)) return true;
            for (int s = _queues.Length - 1; s >= 0; s--)
                if (_queues[s].CancelLast(out kind)) { from = (TrainerSlot)s; return true; }
            kind = ProductionKind.Settler;
            return false;
        }

        /// <summary>
        /// A slot is skipped only when running has an entry for it that is false, so null or a
        /// short array lets the other slots run. Each queue finishes at most one item per call, and
        /// the count is returned even when finished is null.
        /// </summary>
        public int Tick(float dt, List<ProductionKind> finished, bool[] running = null)
        {
            int done = 0;
            for (int s = 0; s < _queues.Length; s++)
            {
                if (running != null && s < running.Length && !running[s]) continue;
                var f = _queues[s].Tick(dt);
                if (f.HasValue) { finished?.Add(f.Value); done++; }
            }
            return done;
        }

        public void Clear()
        {
            foreach (var q in _queues) q.Clear();
        }

        /// <summary>
        /// Count is capped at 7, which fits the queue limit of 5. Progress is rounded to 0..127. A
        /// slot 1 queue with 2 items at half progress gives prog 64 and stores (2 | 64&lt;&lt;3) =
        /// 514 shifted left 10 bits.
        /// </summary>
        public long Pack()
        {
            long bits = 0;
            for (int s = 0; s < _queues.Length; s++)
            {
                var q = _queues[s];
                long count = Math.Min(q.Count, 7);
                long prog = (long)Math.Round(q.Progress01 * 127f);
                if (prog < 0) prog = 0; else if (prog > 127) prog = 127;
                bits |= (count | (prog << 3)) << (s * BitsPerSlot);
            }
            return bits;
        }

        public static int PackedCount(long packed, TrainerSlot slot)
            => (int)((packed >> ((byte)slot * BitsPerSlot)) & 0x7);

        /// <summary>
        /// Restores progress only to 1/127 steps. A stored 64 reads back as about 0.504.
        /// </summary>
        public static float PackedProgress(long packed, TrainerSlot slot)
            => ((packed >> ((byte)slot * BitsPerSlot + 3)) & 0x7F) / 127f;

        public static int PackedTotal(long packed)
        {
            int n = 0;
            for (int s = 0; s < 5; s++) n += PackedCount(packed, (TrainerSlot)s);
            return n;
        }
    }

    public sealed class ProductionQueue
    {
        private readonly List<ProductionKind> _items = new List<ProductionKind>(ProductionRules.MaxQueue);
        /// <summary>
        /// Seconds spent on the front item. It is reset only when the queue empties.
        /// </summary>
        private float _elapsed;

        public int Count => _items.Count;
        public bool IsFull => _items.Count >= ProductionRules.MaxQueue;
        public IReadOnlyList<ProductionKind> Items => _items;
        public ProductionKind? Peek => _items.Count > 0 ? _items[0] : (ProductionKind?)null;

        public float Progress01
        {
            get
            {
                if (_items.Count == 0) return 0f;
                float p = _elapsed / ProductionRules.Seconds(_items[0]);
                return p < 0f ? 0f : p > 1f ? 1f : p;
            }
        }

        /// <summary>
        /// Total remaining time for the whole queue. Two deputies (12 s each) with 5 s elapsed give
        /// 24-5 = 19.
        /// </summary>
        public float SecondsLeft
        {
            get
            {
                float left = 0f;
                for (int i = 0; i < _items.Count; i++) left += ProductionRules.Seconds(_items[i]);
                left -= _elapsed;
                return left < 0f ? 0f : left;
            }
        }

        public bool TryEnqueue(ProductionKind kind)
        {
            if (IsFull || !ProductionRules.IsValid(kind)) return false;
            _items.Add(kind);
            return true;
        }

        /// <summary>
        /// With canComplete false, elapsed is pinned at the front item's time, so the item finishes
        /// on the first later tick that allows it. On completion the surplus carries over. A 12 s
        /// deputy at 11.5 s ticked by 1 s finishes, and the next item starts at 0.5 s. A large dt
        /// still finishes only one item per call.
        /// </summary>
        public ProductionKind? Tick(float dt, bool canComplete = true)
        {
            if (_items.Count == 0) return null;
            if (dt > 0) _elapsed += dt;
            float need = ProductionRules.Seconds(_items[0]);
            if (_elapsed < need) return null;
            if (!canComplete) { _elapsed = need; return null; }

            ProductionKind done = _items[0];
            _items.RemoveAt(0);
            _elapsed = _items.Count > 0 ? _elapsed - need : 0f;
            return done;
        }

        /// <summary>
        /// Removes the newest item, so the front item keeps its progress unless it was the only
        /// item, in which case elapsed resets.
        /// </summary>
        public bool CancelLast(out ProductionKind kind)
        {
            if (_items.Count == 0) { kind = ProductionKind.Settler; return false; }
            kind = _items[_items.Count - 1];
            _items.RemoveAt(_items.Count - 1);
            if (_items.Count == 0) _elapsed = 0f;
            return true;
        }

        public void Clear()
        {
            _items.Clear();
            _elapsed = 0f;
        }
    }
}

using System;
using System.Collections.Generic;

namespace DRAVOLIN.Core
{
    /// <summary>
    /// The kind of one queued order step.
    /// </summary>
    public enum StepKind : byte
    {
        /// <summary>
        /// These values travel as bytes, and IsValid accepts 0 to 7. Renumbering them changes the
        /// wire format.
        /// </summary>
        Move = 0,
        AttackMove = 1,
        Return = 2,
        Attack = 3,
        Work = 4,
        Repair = 5,
        Tower = 6,
        Hold = 7,
        // Escort: ride along with a unit; not a queueable step (IsValid stops at Hold), only a plan colour.
        Escort = 8
    }

    public struct OrderStep
    {
        public StepKind Kind;
        public float X, Y, Z;
        public float FaceX, FaceZ;
        public int Target;

        public OrderStep(StepKind kind, float x, float y, float z, int target = -1,
            float faceX = 0f, float faceZ = 0f)
        {
            Kind = kind; X = x; Y = y; Z = z; Target = target; FaceX = faceX; FaceZ = faceZ;
        }
    }

    /// <summary>
    /// What adding an order to the queue said about it.
    /// </summary>
    public enum QueueVerdict { Queued, Now, Full, AfterJob }

    /// <summary>The order queue of one horse – it takes what is next when the work is over or without a job at all.</summary>
    public sealed class OrderQueue
    {
        /// <summary>The most orders a horse holds in its queue.</summary>
        public const int MaxLength = 8;

        private readonly List<OrderStep> _steps = new List<OrderStep>(MaxLength);
        public int Count { get { return _steps.Count; } }
        public OrderStep this[int i] { get { return _steps[i]; } }

        /// <summary>Whether the last queued order is one the horse cannot move on from – a
        /// second order behind it would never be answered.</summary>
        public bool EndsWithJob { get { return _steps.Count > 0 && OrderQueueRules.EndsQueue(_steps[_steps.Count - 1].Kind); } }

        /// <summary>
        /// A plain order takes the horse's full attention: the queue is emptied and the step applies at once.
        /// A shift order is held, but only while the horse has something going on – without a job (or
        /// a queued next step) the answer is immediate, the shift key has nothing to queue for.
        /// </summary>
        public QueueVerdict Give(OrderStep step, bool shift, bool busy)
        {
            if (!shift)
            {
                // A plain order drops every queued step and is not itself stored. The caller
                // applies it at once.
                _steps.Clear();
                return QueueVerdict.Now;
            }
            if (!busy && _steps.Count == 0) return QueueVerdict.Now;
            // Fullness is checked before the job test, so a full queue reports Full even when it
            // ends in a job.
            if (_steps.Count >= MaxLength) return QueueVerdict.Full;
            // Work, repairing, a tower and holding all end the queue, so an order given past one could never be reached.
            if (EndsWithJob) return QueueVerdict.AfterJob;
            _steps.Add(step);
            return QueueVerdict.Queued;
        }

        /// <summary>Takes the next step that is not stale; a step that ends the queue drops the rest.</summary>
        public bool TryNext(Predicate<OrderStep> isStale, out OrderStep step)
        {
            while (_steps.Count > 0)
            {
                step = _steps[0];
                // Steps come off the front in order. Stale ones are thrown away, not put back.
                _steps.RemoveAt(0);
                // A null predicate treats every step as live.
                if (isStale == null || !isStale(step))
                {
                    // A step that ends the queue leaves nothing behind it.
                    if (OrderQueueRules.EndsQueue(step.Kind)) _steps.Clear();
                    return true;
                }
            }
            // On false the out value is the default step, whose Kind is Move and Target is 0. It
            // is not a real order.
            step = default(OrderStep); return false;
        }

        public void Clear() { _steps.Clear(); }
    }

    /// <summary>The rules behind the queue, so the game can test them.</summary>
    public static class OrderQueueRules
    {
        /// <summary>What a queue-full order says – the farthest a horse looks ahead, not an error.</summary>
        public const string MsgFull = "The order queue is full ({0} orders)";
        /// <summary>What adding a move order past a job says.</summary>
        public const string MsgAfterJob = "Work, repairs and posts end the queue – nothing can follow them";

        /// <summary>What the marshal hears when <paramref name="count"/> of the ordered men could not queue past a job.</summary>
        public static string AfterTheJobFleetText(int count) { return count + " × " + MsgAfterJob; }

        /// <summary>What the marshal hears when <paramref name="count"/> of the ordered men have a full queue.</summary>
        public static string FleetFullText(int count) { return count + " × " + string.Format(MsgFull, OrderQueue.MaxLength); }

        /// <summary>The steps that hand the horse a job: nothing can follow them in the queue.</summary>
        public static bool EndsQueue(StepKind kind)
        {
            return kind == StepKind.Work || kind == StepKind.Repair || kind == StepKind.Tower || kind == StepKind.Hold;
        }

        /// <summary>The steps that follow a target and die with it.</summary>
        public static bool NeedsTarget(StepKind kind)
        {
            // Repair and Tower both need a target and end the queue, so they can go stale and also
            // cut off whatever is queued behind them.
            return kind == StepKind.Attack || kind == StepKind.Repair || kind == StepKind.Tower;
        }

        /// <summary>Whether the goal is gone (only the steps that follow a target can be gone) – then the horse moves on.</summary>
        public static bool IsStale(StepKind kind, bool targetAlive)
        {
            // Steps that need no target never go stale, whatever targetAlive says.
            return NeedsTarget(kind) && !targetAlive;
        }

        /// <summary>Whether a byte off the wire is the kind the game knows.</summary>
        public static bool IsValid(byte kind) { return kind <= (byte)StepKind.Hold; }

        /// <summary>A player order's step.</summary>
        public static StepKind StepOf(OrderKind order)
        {
            switch (order)
            {
                case OrderKind.Attack: return StepKind.Attack;
                case OrderKind.AttackMove: return StepKind.AttackMove;
                case OrderKind.Return: return StepKind.Return;
                // Every other player order becomes a plain move.
                default: return StepKind.Move;
            }
        }
    }
}

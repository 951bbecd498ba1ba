using System;
using System.Collections.Generic;

namespace DRAVOLIN.Core
{
    /// <summary>The notification stack, newest first (pure; pool-style reuse).</summary>
    public sealed class MessageBoard
    {
        public const int MaxMessages = 4;          // shown at once, top of the screen
        public const float LifeSeconds = 7f;       // 7 s on screen
        public const float FadeSeconds = 0.6f;     // the last 0.6 s fade out
        /// <summary>
        /// A repeat of the same text within this window reuses the old message instead of stacking
        /// a copy.
        /// </summary>
        public const float RefreshSeconds = 2f;    // 2 s - repeated messages extend

        private readonly List<Message> _items = new List<Message>();
        private int _nextId = 1;

        public IReadOnlyList<Message> Items { get { return _items; } }
        public int Count { get { return _items.Count; } }
        /// <summary>
        /// Bumped on every change to the list, so readers can tell when to redraw.
        /// </summary>
        public int Version { get; private set; }

        // Returns the live message (reused under refresh). 2 s refresh window between identical texts.
        public Message Add(string text, MessageKind kind, float now)
        {
            return Add(text, kind, now, false, 0f, 0f, 0f);
        }

        public Message Add(string text, MessageKind kind, float now, bool hasPoint, float x, float y, float z)
        {
            // Null or empty text adds nothing and returns null.
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            Expire(now);

            Message message = null;
            for (int i = 0; i < _items.Count; i++)
            {
                // Matches only exact text inside the window; Kind may differ and is overwritten.
                if (_items[i].Text == text && now - _items[i].At < RefreshSeconds)
                {
                    message = _items[i];
                    // Taken out here and inserted at the top below, so a refreshed message moves
                    // to the front.
                    _items.RemoveAt(i);
                    break;
                }
            }
            if (message == null)
            {
                // Only a new message takes an id; a refreshed one keeps its Id and Text.
                message = new Message { Id = _nextId++, Text = text };
            }
            message.Kind = kind;
            message.At = now;
            // A point is set but never cleared, so a refresh without a point keeps the earlier
            // one.
            if (hasPoint)
            {
                message.HasPoint = true;
                message.X = x;
                message.Y = y;
                message.Z = z;
            }
            _items.Insert(0, message);
            while (_items.Count > MaxMessages)
            {
                // Newest first, so the overflow drops the oldest, from the end.
                _items.RemoveAt(_items.Count - 1);
            }
            Version++;
            return message;
        }

        public void Expire(float now)
        {
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                if (now - _items[i].At >= LifeSeconds)
                {
                    _items.RemoveAt(i);
                    Version++;
                }
            }
        }

        public static float Alpha(Message m, float now)
        {
            if (m == null)
            {
                return 0f;
            }
            float left = LifeSeconds - (now - m.At);
            if (left <= 0f)
            {
                return 0f;
            }
            // Fades linearly over the last FadeSeconds: 0.3 s left gives 0.5.
            return left >= FadeSeconds ? 1f : left / FadeSeconds;
        }

        public void Clear()
        {
            if (_items.Count > 0)
            {
                // No version bump when there was nothing to clear.
                Version++;
            }
            _items.Clear();
        }

        public sealed class Message
        {
            public int Id;
            public string Text;
            public MessageKind Kind;
            public float At;
            // The point the message is WORTH GOING TO, so a player who missed the moment still
            // gets the same map tie as one who caught it.
            public bool HasPoint;
            public float X;
            public float Y;
            public float Z;
        }
    }
}

/*
 * Tracks casts by id and delivers each numbered request (index 0 to 2) at most once per registered
 * cast, queuing requests that arrive before their cast begins. Begin registers a cast and flushes
 * matching queued requests. Submit delivers at once when the cast is known and queues the request
 * otherwise. Cancel blocks every index, and Expire, run at the start of the other calls, drops old
 * entries using caller-supplied times.
 */
using System;
using System.Collections.Generic;

namespace SvenMod
{
    public sealed class SvenCastLedger<T>
    {
        sealed class Cast
        {
            /// <summary>
            /// mask has one bit per index already delivered; 7 sets all three bits.
            /// </summary>
            public int kind, count, mask;
            public float expires;
        }
        struct Request
        {
            public uint cast;
            public int kind, index;
            public float expires;
            public T payload;
        }

        readonly Dictionary<uint, Cast> casts = new Dictionary<uint, Cast>();
        readonly List<Request> pending = new List<Request>();
        public int PendingCount => pending.Count;

        public void Begin(uint id, int kind, int count, float now, float duration, Action<T> deliver)
        {
            Expire(now);
            if (id == 0 || casts.ContainsKey(id)) return;
            // The entry lives three seconds past the cast duration so late requests still match;
            // an id already present, including a Cancel placeholder, is ignored.
            casts[id] = new Cast { kind = kind, count = count, expires = now + duration + 3f };
            for (var i = 0; i < pending.Count;)
            {
                var request = pending[i];
                if (request.cast != id) { ++i; continue; }
                pending.RemoveAt(i); Dispatch(request, deliver);
            }
        }

        public void Submit(uint id, int kind, int index, float now, T payload, Action<T> deliver)
        {
            Expire(now); if (id == 0 || index < 0 || index >= 3) return;
            var request = new Request { cast = id, kind = kind, index = index, expires = now + 3f, payload = payload };
            if (casts.ContainsKey(id)) { Dispatch(request, deliver); return; }
            // The queue holds at most twelve requests, skips duplicates of the same id, kind and
            // index, and keeps each request for three seconds.
            if (pending.Count >= 12 || pending.Exists(p => p.cast == id && p.kind == kind && p.index == index)) return;
            pending.Add(request);
        }

        void Dispatch(Request request, Action<T> deliver)
        {
            var cast = casts[request.cast];
            // A request is dropped when its kind differs, its index is at or beyond the cast's
            // count, or that index was already delivered; for example, count 2 rejects index 2.
            if (request.kind != cast.kind || request.index >= cast.count || (cast.mask & (1 << request.index)) != 0) return;
            cast.mask |= 1 << request.index;
            deliver(request.payload);
        }

        public void Cancel(uint id, float now)
        {
            if (id == 0) return; Expire(now);
            if (casts.TryGetValue(id, out var cast)) cast.mask = 7;
            else casts[id] = new Cast { mask = 7, count = 0, expires = now + 3f };
            pending.RemoveAll(p => p.cast == id);
        }

        public void Expire(float now)
        {
            pending.RemoveAll(p => p.expires < now);
            // Keys are collected first because removing entries while enumerating the dictionary
            // would throw.
            var expired = new List<uint>();
            foreach (var pair in casts) if (pair.Value.expires < now) expired.Add(pair.Key);
            foreach (var identifier in expired) casts.Remove(identifier);
        }
    }
}

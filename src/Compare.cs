/*
 * Compares the first layout of two documents and sorts their entities into unchanged, changed,
 * deleted (only in A) and added (only in B). Matching runs in two passes: first by a shared
 * non-empty handle with equal type, then the leftovers by a content key of type plus optional
 * geometry. The flags choose which properties enter the comparison strings, and a disabled
 * property adds an empty segment, so it can never cause a difference.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CadView
{
    public static class Compare
    {
        public class Result
        {
            public int Same;
            public HashSet<Entity> DelA = new HashSet<Entity>();
            public HashSet<Entity> ChgA = new HashSet<Entity>();
            public HashSet<Entity> AddB = new HashSet<Entity>();
            public HashSet<Entity> ChgB = new HashSet<Entity>();
        }

        public static Result Run(CadDoc a, CadDoc b, bool layer, bool color, bool ltype, bool lw, bool geom)
        {
            // Segments keep fixed positions through the "|" separators; with only layer on, an
            // entity on layer L1 gives "L1|||".
            Func<Entity, string> props = e => (layer ? e.Layer : "") + "|" +
                (color ? e.Color + "/" + e.TrueColor : "") + "|" +
                (ltype ? e.LineType : "") + "|" + (lw ? e.LineWeight.ToString() : "");
            Func<Entity, string> key = e => e.Type + "|" + (geom ? e.Geom() : "");

            var r = new Result();
            var ea = a.Layouts[0].Entities;
            var eb = b.Layouts[0].Entities;

            // Сначала — по дескриптору (DXF-handle): может, объект просто переместили,
            // — это изменённый, не удалённый/добавленный
            var byHandle = new Dictionary<string, Entity>();
            // For a duplicate handle in B, the first entity wins.
            foreach (var e in eb)
                if (!string.IsNullOrEmpty(e.Handle) && !byHandle.ContainsKey(e.Handle))
                    byHandle[e.Handle] = e;

            var matched = new HashSet<Entity>();
            var afterA = new List<Entity>();
            foreach (var e in ea)
            {
                Entity m;
                // A handle hit counts only with equal type and an unclaimed B entity; anything
                // else drops to the content pass.
                if (!string.IsNullOrEmpty(e.Handle) && byHandle.TryGetValue(e.Handle, out m)
                    && m.Type == e.Type && !matched.Contains(m))
                {
                    matched.Add(m);
                    // A handle match with a different key or properties counts as changed, not as
                    // a delete plus an add.
                    if (key(e) == key(m) && props(e) == props(m)) r.Same++;
                    else { r.ChgA.Add(e); r.ChgB.Add(m); }
                }
                else afterA.Add(e);
            }
            // остальные — по содержанию
            var mapB = new Dictionary<string, List<Entity>>();
            foreach (var e in eb)
            {
                if (matched.Contains(e)) continue;
                string k = key(e);
                List<Entity> l;
                if (!mapB.TryGetValue(k, out l)) mapB[k] = l = new List<Entity>();
                l.Add(e);
            }
            foreach (var e in afterA)
            {
                List<Entity> l;
                if (mapB.TryGetValue(key(e), out l) && l.Count > 0)
                {
                    // Prefers a candidate with identical properties; otherwise it takes the first
                    // one, which then counts as changed.
                    Entity m = l.FirstOrDefault(x => props(x) == props(e)) ?? l[0];
                    l.Remove(m);
                    matched.Add(m);
                    if (props(m) == props(e)) r.Same++;
                    else { r.ChgA.Add(e); r.ChgB.Add(m); }
                }
                else r.DelA.Add(e);
            }
            // Every B entity left unclaimed by either pass is added.
            foreach (var e in eb) if (!matched.Contains(e)) r.AddB.Add(e);
            return r;
        }
    }
}

using System;
using System.Collections.Generic;

namespace RhinoAIRender.Agent.Cad
{
    /// <summary>
    /// The writer half of build_from_cad, free of host types: BuildSolids turns the pending
    /// writes into host solids off the main thread (through <see cref="ICadSolidFactory"/>),
    /// WriteAll puts them into the document on the main thread (through
    /// <see cref="ICadDocWriter"/>), inside the caller's undo record. Either one reports a
    /// failure through Code and Error; the caller rolls back.
    /// </summary>
    public static class CadWriteOrchestrator
    {
        /// <summary>
        /// Builds every planned solid, grouped by layer path in plan order, and tallies the
        /// opening cuts the factory recorded on each spec. Stops with "cad_budget" once the
        /// time budget is spent or the build is cancelled.
        /// </summary>
        public static CadSolidBuildOutcome BuildSolids(List<CadPendingWrite> writes, ICadSolidFactory factory,
            double originX, double originY, int timeoutMs, Func<long> elapsedMs, Func<bool> abort)
        {
            var res = new CadSolidBuildOutcome();
            long start = elapsedMs();
            if (writes == null) return res;
            for (int w = 0; w < writes.Count; w++)
            {
                CadPendingWrite write = writes[w];
                var batch = new List<KeyValuePair<CadSolidSpec, object>>();
                for (int i = 0; i < write.Solids.Count; i++)
                {
                    CadSolidSpec spec = write.Solids[i];
                    // Checked before each solid: a solid already started runs to its end (the
                    // factory checks its own deadline between cut batches).
                    string why = timeoutMs > 0 && elapsedMs() > timeoutMs
                        ? "building the solids took longer than the " + timeoutMs + "ms budget"
                        : abort != null && abort() ? "the build was cancelled" : null;
                    if (why != null)
                    {
                        // Cuts of the solids never reached are planned but not run.
                        for (int k = w; k < writes.Count; k++)
                            for (int j = k == w ? i : 0; j < writes[k].Solids.Count; j++)
                                NotRun(res, writes[k].Solids[j], "budget");
                        res.Code = "cad_budget";
                        res.Error = why;
                        res.Ms = elapsedMs() - start;
                        return res;
                    }
                    object handle = factory.Build(spec, originX, originY);
                    if (handle == null)
                    {
                        res.Failed++;
                        // A wall that was not made had none of its cuts run.
                        NotRun(res, spec, "build_failed");
                        continue;
                    }
                    res.Made++;
                    batch.Add(new KeyValuePair<CadSolidSpec, object>(spec, handle));
                    Tally(res, spec);
                }
                // A layer whose solids all failed gets no batch, so no empty layer is made for it.
                if (batch.Count > 0)
                    res.Batches.Add(new KeyValuePair<string, List<KeyValuePair<CadSolidSpec, object>>>(write.LayerPath, batch));
            }
            res.Ms = elapsedMs() - start;
            return res;
        }

        /// <summary>The specs that got a solid, in build order.</summary>
        public static List<CadSolidSpec> BuiltSpecs(CadSolidBuildOutcome built)
        {
            var specs = new List<CadSolidSpec>();
            if (built == null) return specs;
            foreach (var batch in built.Batches)
                foreach (var kv in batch.Value)
                    specs.Add(kv.Key);
            return specs;
        }

        /// <summary>Footprint area and perimeter the specs would write (the dry-run numbers).</summary>
        public static void Expected(IEnumerable<CadSolidSpec> specs, out double area, out double perimeter)
        {
            area = 0;
            perimeter = 0;
            if (specs == null) return;
            foreach (CadSolidSpec s in specs)
            {
                if (s == null) continue;
                area += s.FootprintArea;
                perimeter += s.Perimeter;
            }
        }

        /// <summary>
        /// Replaces the previous build of the import when asked, then adds every built solid under
        /// its layer path, stamped with the import and build ids. The delete and the layer lookups
        /// scan the document and are each bounded by replaceBudgetMs; the adds are not.
        /// </summary>
        public static CadWriteOutcome WriteAll(CadSolidBuildOutcome built, ICadDocWriter writer, string importId,
            string buildId, bool replacePrevious, int replaceBudgetMs, Func<long> elapsedMs)
        {
            var res = new CadWriteOutcome();
            long start = elapsedMs();
            if (replacePrevious)
            {
                CadDeleteOutcome del = writer.DeletePrevious(importId, Budget(replaceBudgetMs, elapsedMs));
                res.ReplacedPrevious = del.Deleted;
                if (del.Result == CadDeleteResult.TimedOut)
                    return Fail(res, "cad_budget", "removing the previous build of this import took longer than the "
                        + replaceBudgetMs + "ms budget", start, elapsedMs);
                if (del.Result != CadDeleteResult.Ok)
                    return Fail(res, "cad_build_failed", "the previous build of this import could not be removed", start, elapsedMs);
            }

            Func<bool> layersExpired = Budget(replaceBudgetMs, elapsedMs);
            int planned = 0;
            foreach (var batch in built.Batches)
            {
                string path = batch.Key;
                int layer = writer.EnsureLayerPath(path, layersExpired);
                if (layer == -2)
                    return Fail(res, "cad_budget", "creating the output layers took longer than the "
                        + replaceBudgetMs + "ms budget", start, elapsedMs);
                if (layer < 0)
                    return Fail(res, "cad_layer_failed", "the output layer \"" + path + "\" could not be created", start, elapsedMs);
                foreach (var kv in batch.Value)
                {
                    planned++;
                    CadSolidSpec spec = kv.Key;
                    double[] bbox;
                    string id = writer.AddSolid(kv.Value, layer, spec.Tag, importId, buildId, out bbox);
                    if (id == null)
                    {
                        res.Failed++;
                        continue;
                    }
                    res.Made++;
                    res.Ids.Add(id);
                    int n;
                    res.ByLayer.TryGetValue(path, out n);
                    res.ByLayer[path] = n + 1;
                    res.FootprintArea += spec.FootprintArea;
                    res.Perimeter += spec.Perimeter;
                    if (bbox != null && bbox.Length == 6) res.SolidBoxes.Add(bbox);
                }
            }
            // Solids were built but the document took none of them: nothing to keep.
            if (planned > 0 && res.Made == 0)
                return Fail(res, "cad_build_failed", "none of the " + planned + " built solid(s) could be added to the document", start, elapsedMs);
            res.Ms = elapsedMs() - start;
            return res;
        }

        // A budget clock that starts when it is made; a non-positive budget never expires.
        private static Func<bool> Budget(int budgetMs, Func<long> elapsedMs)
        {
            long from = elapsedMs();
            return () => budgetMs > 0 && elapsedMs() - from > budgetMs;
        }

        private static CadWriteOutcome Fail(CadWriteOutcome res, string code, string error, long start, Func<long> elapsedMs)
        {
            res.Code = code;
            res.Error = error;
            res.Ms = elapsedMs() - start;
            return res;
        }

        // A built wall: its cuts as the factory recorded them. "ok" counts what was applied,
        // any other outcome is a fallback to the uncut wall with that reason, and cuts the
        // factory left unrecorded are not run.
        private static void Tally(CadSolidBuildOutcome res, CadSolidSpec s)
        {
            int n = s.Cuts.Count;
            if (n == 0) return;
            res.CutPlanned += n;
            res.CutPlannedWalls++;
            int ok = Math.Max(0, Math.Min(n, s.CutsApplied));
            int fallback = Math.Max(0, Math.Min(n - ok, s.CutsFailed));
            res.CutOk += ok;
            res.CutFallback += fallback;
            res.CutNotRun += n - ok - fallback;
            if (s.CutOutcome == "ok") res.CutOkWalls++;
            else if (s.CutOutcome != null) { res.CutFallbackWalls++; Note(res.CutReasons, s.CutOutcome); }
            else { res.CutNotRunWalls++; Note(res.CutReasons, "not_run"); }
        }

        private static void NotRun(CadSolidBuildOutcome res, CadSolidSpec s, string reason)
        {
            int n = s.Cuts.Count;
            if (n == 0) return;
            res.CutPlanned += n;
            res.CutPlannedWalls++;
            res.CutNotRun += n;
            res.CutNotRunWalls++;
            Note(res.CutReasons, reason);
        }

        private static void Note(Dictionary<string, int> map, string key)
        {
            int n;
            map.TryGetValue(key, out n);
            map[key] = n + 1;
        }
    }
}

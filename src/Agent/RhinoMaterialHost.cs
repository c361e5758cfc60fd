/*
 * Applies a material request to a Rhino document in two main-thread phases, Preflight and then
 * Apply. Preflight re-enters the document by serial, records its revision, and resolves target
 * objects from a layer (optionally with its sublayers) and from explicit ids. Apply re-enters the
 * document and rejects the request if the revision or the resolved id set differs from what
 * Preflight recorded. Otherwise, inside one undo record, it finds or creates a physically based
 * render material, assigns it, sets the material source and the texture mapping on each target,
 * and embeds the bound texture files. A failure after the record opens is rolled back through
 * UndoGuard and reported as "rolled_back" or "rollback_failed". Reuse is remembered in the
 * document string table: the reuse key maps to the material id, and the key plus "/fp" holds a
 * fingerprint that MaterialDrift compares with the live copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using RhinoAIRender.Agent.Materials;

namespace RhinoAIRender.Agent
{
    /// <summary>
    /// The only class that sees both RhinoCommon and the executor contracts. Preflight and the mutation
    /// run on the main thread against a re-entered document.
    /// </summary>
    internal sealed class RhinoMaterialHost : IMaterialHost
    {
        /// <summary>
        /// Prefix for string-table keys that map a reuse key to the id of the render material
        /// created for it.
        /// </summary>
        private const string ReuseKeyPrefix = "DesignToolbox.Material/";
        /// <summary>
        /// Appended to a reuse key to store the fingerprint taken from the material right after it
        /// was added.
        /// </summary>
        private const string FingerprintSuffix = "/fp";

        /// <summary>
        /// Adapts a Rhino Material to IMaterialReadback so MaterialDrift.Extract can fingerprint
        /// it; each getter reads the legacy fields or the physically based fields depending on
        /// IsPhysicallyBased.
        /// </summary>
        private sealed class RhinoMaterialReadback : IMaterialReadback
        {
            private readonly Material _m;

            public RhinoMaterialReadback(Material m)
            {
                _m = m;
            }

            public bool IsPhysicallyBased => _m.IsPhysicallyBased;

            /// <summary>
            /// A legacy material's diffuse color is converted to Color4f, so both branches yield
            /// the same float layout.
            /// </summary>
            public float[] BaseColor => !_m.IsPhysicallyBased
                ? C(new Color4f(_m.DiffuseColor))
                : C(_m.PhysicallyBased.BaseColor);

            public float[] Emission => !_m.IsPhysicallyBased ? C(new Color4f(_m.EmissionColor))
                : C(_m.PhysicallyBased.Emission);

            /// <summary>
            /// Flattens a color to a four-element array in R, G, B, A order.
            /// </summary>
            private static float[] C(Color4f c) => new float[] { c.R, c.G, c.B, c.A };

            /// <summary>
            /// The two branches use disjoint key names, so a legacy and a physically based material
            /// never produce matching scalar sets; a new dictionary is built on every read.
            /// </summary>
            public IReadOnlyDictionary<string, double> Scalars
            {
                get
                {
                    if (!_m.IsPhysicallyBased)
                    {
                        return new Dictionary<string, double>
                        {
                            ["transparency"] = _m.Transparency, ["shine"] = _m.Shine,
                            ["reflectivity"] = _m.Reflectivity
                        };
                    }

                    PhysicallyBasedMaterial p = _m.PhysicallyBased;
                    return new Dictionary<string, double>
                    {
                        ["roughness"] = p.Roughness, ["metallic"] = p.Metallic, ["alpha"] = p.Alpha,
                        ["opacity"] = p.Opacity, ["opacity_ior"] = p.OpacityIOR,
                        ["opacity_roughness"] = p.OpacityRoughness, ["clearcoat"] = p.Clearcoat,
                        ["clearcoat_roughness"] = p.ClearcoatRoughness, ["specular"] = p.Specular,
                        ["sheen"] = p.Sheen, ["subsurface"] = p.Subsurface, ["anisotropic"] = p.Anisotropic
                    };
                }
            }

            public IEnumerable<TextureReadback> Textures
            {
                get
                {
                    var list = new List<TextureReadback>();
                    // Textures come from the PBR view or the legacy view, matching the branch used
                    // for colors and scalars.
                    Texture[] textures = _m.IsPhysicallyBased ? _m.PhysicallyBased.GetTextures() : _m.GetTextures();
                    if (textures == null) return list;
                    // The counter only advances for non-null textures, so slots read like
                    // "Bump#0", "PBR_Roughness#1" in order of the non-null entries.
                    int i = 0;
                    foreach (Texture t in textures)
                    {
                        if (t == null) continue;
                        Transform tr = t.UvwTransform;
                        double[] uvw = new double[16];
                        // Copies the 4x4 UVW transform row-major: entry [r, c] lands at r*4+c, so
                        // [1, 3] goes to index 7.
                        for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) uvw[r * 4 + c] = tr[r, c];
                        list.Add(new TextureReadback
                        {
                            Slot = t.TextureType.ToString() + "#" + (i++),
                            FullPath = t.FileReference?.FullPath ?? t.FileName,
                            Enabled = t.Enabled,
                            Uvw = uvw
                        });
                    }
                    return list;
                }
            }
        }

        /// <summary>
        /// Returns null when simulation yields no material or throws; MaterialDrift.Decide then
        /// receives no current fingerprint.
        /// </summary>
        private static string FingerprintOf(Rhino.Render.RenderMaterial rmat)
        {
            try
            {
                // Through SimulatedMaterial so per-instance overrides are resolved before the drift check.
                Material m = rmat.SimulatedMaterial(RenderTexture.TextureGeneration.Skip);
                return m != null ? MaterialDrift.Extract(new RhinoMaterialReadback(m)) : null;
            }
            catch
            {
                return null;
            }
        }

        // ----- Preflight on the main thread -----

        public HostPreflight Preflight(uint docSerial, MaterialApplyRequest r)
        {
            // Everything runs on the main thread; if the document serial cannot be re-entered,
            // only LocalFailure is set and no revision or targets are recorded.
            return RhinoMainThread.Invoke(() =>
            {
                if (!DocPin.TryEnter(docSerial, out RhinoDoc doc, out ToolResult err))
                    return new HostPreflight { LocalFailure = err };
                // The revision is taken before targets are resolved, so Apply treats any document
                // change after this point as stale.
                var pre = new HostPreflight { Revision = MaterialDocRevision.Get(doc) };
                ResolveTargets(doc, r, pre);
                return pre;
            });
        }

        /// <summary>
        /// Adds layer objects first and explicit ids second; a layer lookup failure or the object
        /// budget sets ErrorCode and returns before any explicit target is considered.
        /// </summary>
        private static void ResolveTargets(RhinoDoc doc, MaterialApplyRequest r, HostPreflight pre)
        {
            if (r.TargetLayer != null)
            {
                // Looks the layer up by full path first, then by plain name, ignoring a deleted
                // layer found by name.
                int li = doc.Layers.FindByFullPath(r.TargetLayer, -1);
                if (li < 0)
                {
                    Layer layer = doc.Layers.FindName(r.TargetLayer);
                    li = layer != null && !layer.IsDeleted ? layer.Index : -1;
                }
                if (li < 0) { pre.ErrorCode = "TARGET_NOT_FOUND"; pre.Diagnostic = "layer not found"; return; }

                var layers = new HashSet<int> { li };
                if (r.IncludeSublayers) CollectChildren(doc.Layers[li], layers);

                // Hidden, locked and reference objects count as targets; lights, grips and deleted
                // objects do not.
                var settings = new ObjectEnumeratorSettings
                {
                    HiddenObjects = true, LockedObjects = true, DeletedObjects = false,
                    IncludeLights = false, IncludeGrips = false, ReferenceObjects = true, NormalObjects = true
                };
                foreach (RhinoObject o in doc.Objects.GetObjectList(settings))
                {
                    // The layer sweep excludes block definition geometry; such an object can still
                    // become a target through an explicit id.
                    if (o == null || o.IsDeleted || o.IsInstanceDefinitionGeometry) continue;
                    if (!layers.Contains(o.Attributes.LayerIndex)) continue;
                    pre.Targets.Add(Fact(doc, o));
                    // The check runs after the add, so the error fires on the 5001st object and
                    // the targets gathered so far remain in the list.
                    if (pre.Targets.Count > 5000)
                    {
                        pre.ErrorCode = "BUDGET_EXCEEDED"; pre.Diagnostic = "too many objects on the layer"; return;
                    }
                }
            }

            // Layer ids are already "D" format; case-insensitive comparison lets an explicit id in
            // another case still be recognised as a duplicate of a layer target or of an earlier
            // explicit id.
            HashSet<string> seen = new HashSet<string>(pre.Targets.Select(x => x.ObjectId), StringComparer.OrdinalIgnoreCase);
            foreach (MaterialTargetSpec t in r.Targets)
            {
                if (!seen.Add(t.ObjectId)) continue;
                // Explicit ids must be in a form Guid.Parse accepts.
                RhinoObject o = doc.Objects.FindId(Guid.Parse(t.ObjectId));
                if (o == null || o.IsDeleted)
                {
                    // Missing objects are kept as Found = false facts so they can be reported;
                    // ApplyCore treats any such fact as a stale target.
                    pre.Targets.Add(new HostTargetFact { ObjectId = t.ObjectId, Found = false });
                    continue;
                }
                pre.Targets.Add(Fact(doc, o));
            }
        }

        /// <summary>
        /// Recursively adds the indices of all non-deleted descendants; a child already in the set
        /// is skipped together with its subtree, so no layer is visited twice.
        /// </summary>
        private static void CollectChildren(Layer layer, HashSet<int> into)
        {
            Layer[] kids = layer?.GetChildren();
            if (kids == null) return;
            foreach (Layer k in kids)
            {
                if (k == null || k.IsDeleted || !into.Add(k.Index)) continue;
                CollectChildren(k, into);
            }
        }

        private static HostTargetFact Fact(RhinoDoc doc, RhinoObject o)
        {
            ObjectAttributes a = o.Attributes;
            // "D" format (hyphenated, no braces) keeps these ids comparable with the
            // de-duplication set and the scope digest.
            var f = new HostTargetFact
            {
                ObjectId = o.Id.ToString("D"),
                Found = true,
                // The raw source is recorded before any change.
                PreviousSource = MaterialApplyContract.AssignmentSourceName((int)a.MaterialSource)
            };
            // Only object-sourced materials count as assigned: either a render material is present
            // or the material table index is 0 or more; skip_if_assigned in ApplyCore reads this
            // flag.
            if (a.MaterialSource == ObjectMaterialSource.MaterialFromObject)
            {
                Rhino.Render.RenderMaterial prior = null;
                // An exception from the RenderMaterial getter is treated as having no render
                // material.
                try { prior = o.RenderMaterial; } catch { }
                f.HasObjectMaterial = prior != null || a.MaterialIndex >= 0;
                f.PreviousMaterialName = prior?.Name;
            }
            // For block definition geometry, collects the instance reference ids of every live
            // definition that contains the object, so the fact shows how widely the change would
            // spread.
            if (o.IsInstanceDefinitionGeometry)
            {
                f.IsDefinitionGeometry = true;
                foreach (InstanceDefinition def in doc.InstanceDefinitions)
                {
                    if (def == null || def.IsDeleted) continue;
                    RhinoObject[] members = def.GetObjects();
                    if (members == null || !members.Any(x => x != null && x.Id == o.Id)) continue;
                    InstanceObject[] refs = def.GetReferences(1);
                    if (refs != null) f.SharedReferenceIds.AddRange(refs.Where(x => x != null).Select(x => x.Id.ToString("D")));
                }
            }
            return f;
        }

        // ----- Re-entry and the mutation, one undoable step -----

        public HostApplyOutcome Apply(uint docSerial, MaterialApplyRequest r, IReadOnlyList<ProvisionedFile> files,
            HostPreflight pre)
        {
            return RhinoMainThread.Invoke(() =>
            {
                // ApplyCore fills both through ref; balanced stays true when ApplyCore returns
                // before opening a record.
                var rollback = default(UndoGuard.RollbackResult);
                bool balanced = true;
                var outcome = new HostApplyOutcome();
                ToolResult early = ApplyCore(docSerial, r, files, pre, outcome, ref rollback, ref balanced);
                // Only a coded failure is translated, and only when ApplyCore has not already set
                // a status. Null results cover success, rejections and local failures, which are
                // handled elsewhere.
                if (early != null && !early.ok && early.code != null && outcome.Status == null)
                {
                    // Rollback failure is folded in first, then the record-close check, so
                    // failed.code reflects both.
                    ToolResult failed = UndoGuard.ApplyRecordCloseFailure(
                        UndoGuard.ApplyRollbackFailure(early, rollback), balanced);
                    if (failed.code == "rollback_failed")
                    {
                        // The half-applied change is still in the document. A separate recovery marker
                        // could name the old snapshot and hide the truth; this is the one report in
                        // which the model must reload.
                        outcome.Status = "rollback_failed";
                        outcome.ErrorCode = "ROLLBACK_FAILED";
                        outcome.RollbackData = failed.data?["rollback"] as JObject;
                    }
                    else
                    {
                        outcome.Status = "rolled_back";
                        outcome.ErrorCode = early.code;
                    }
                    // A rolled-back attempt reports no affected objects even if some assignments
                    // ran before the failure.
                    outcome.Affected.Clear();
                    outcome.Diagnostic = early.error;
                }
                else if (!balanced)
                {
                    // Reached when the attempt otherwise succeeded but the undo record did not
                    // close cleanly; the finally block in ApplyCore then left Status unset.
                    outcome.Status = "rollback_failed";
                    outcome.ErrorCode = "ROLLBACK_FAILED";
                    outcome.Affected.Clear();
                }
                return outcome;
            });
        }

        /// <summary>
        /// Returns null on success and on paths that write the outcome themselves; returns a failed
        /// ToolResult only for errors after the undo record is open. recordClosed is Apply's
        /// balanced flag.
        /// </summary>
        private static ToolResult ApplyCore(uint docSerial, MaterialApplyRequest r, IReadOnlyList<ProvisionedFile> files,
            HostPreflight pre, HostApplyOutcome outcome, ref UndoGuard.RollbackResult rollback, ref bool recordClosed)
        {
            if (!DocPin.TryEnter(docSerial, out RhinoDoc doc, out ToolResult err))
            {
                outcome.LocalFailure = err;
                return null;
            }

            // Everything is re-resolved against live state: the shell's fingerprint is one revision and
            // the final re-check is another.
            if (MaterialDocRevision.Get(doc) != pre.Revision)
            {
                // Any revision change since Preflight rejects the request before anything is
                // opened or mutated.
                Reject(outcome, "STALE_TARGET", "document changed while textures were downloading");
                return null;
            }
            // Targets are resolved again from the same request and compared with Preflight's by
            // scope digest, so a target added or removed since Preflight is caught.
            var again = new HostPreflight { Revision = pre.Revision };
            ResolveTargets(doc, r, again);
            if (again.ErrorCode != null || again.Targets.Any(t => !t.Found) ||
                MaterialApplyContract.ComputeScopeDigest(again.Targets.Select(t => t.ObjectId))
                != MaterialApplyContract.ComputeScopeDigest(pre.Targets.Select(t => t.ObjectId)))
            {
                Reject(outcome, "STALE_TARGET", "targets changed while textures were downloading");
                return null;
            }

            // A failed record is refused, not tolerated: unbalanced End calls would corrupt the host's undo
            // stack for every other command. The undo snapshot is taken inside the record.
            uint record = UndoGuard.BeginUndoRecordWithRecovery(doc, "AI: apply material", out string undoGuardDiag);
            if (!UndoGuard.CanMutate(record))
            {
                RhinoApp.WriteLine("[DesignToolbox] refused to apply material: no undo record could be opened. "
                    + undoGuardDiag);
                outcome.LocalFailure = UndoGuard.UndoUnavailable();
                return null;
            }
            bool committed = false;
            UndoGuard.DocState undoBefore = UndoGuard.Snapshot(doc);
            try
            {
                Rhino.Render.RenderMaterial rmat = FindOrCreateMaterial(doc, r, files, outcome);
                if (rmat == null) return ToolResult.Fail("material could not be created", "HOST_UNSUPPORTED");

                // Scale from millimetres to model units; in a meter document one millimetre is
                // 0.001.
                double scale = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
                // This mapping description is only reported back in the outcome; "channel" 1
                // matches the mapping channel written by ModifyTextureMapping below.
                var mapping = new JObject { ["mode"] = r.MappingMode, ["rotation_deg"] = r.RotationDeg,
                    ["grain_axis"] = r.GrainAxis, ["channel"] = 1 };
                if (r.ScaleXmm.HasValue)
                {
                    // ScaleYmm.Value is read without a check, so a request with ScaleXmm must also
                    // carry ScaleYmm.
                    mapping["real_world_scale_mm"] = new JObject { ["x"] = r.ScaleXmm.Value, ["y"] = r.ScaleYmm.Value };
                    mapping["doc_units"] = doc.ModelUnitSystem.ToString();
                    // True only for planar and box: BuildMapping ignores the scale for surface
                    // mode, and existing_uv writes no mapping.
                    mapping["scale_applied"] = r.MappingMode == "planar" || r.MappingMode == "box";
                    if (r.ScaleDefaulted) mapping["scale_defaulted_mm"] = MaterialApplyContract.DefaultScaleMm;
                }

                // Iterates Preflight's facts, not the re-resolved ones; the digest check above has
                // already required both to hold the same ids.
                foreach (HostTargetFact t in pre.Targets)
                {
                    // Skipping uses the Preflight fact, so an object that already had an
                    // object-sourced material is left untouched and is not listed as affected.
                    if (r.ReplacePolicy == "skip_if_assigned" && t.HasObjectMaterial) continue;
                    var id = Guid.Parse(t.ObjectId);
                    RhinoObject o = doc.Objects.FindId(id);
                    // Every failed return from here on reaches the finally block with committed
                    // false, which triggers the rollback.
                    if (o == null) return ToolResult.Fail("target disappeared", "STALE_TARGET");

                    if (!doc.Objects.ModifyRenderMaterial(o, rmat))
                        return ToolResult.Fail("material assignment failed", "HOST_UNSUPPORTED");

                    // Track the live object rather than a possibly stale snapshot. The explicit
                    // source write below may replace the materialized geometry behind our back.
                    o = doc.Objects.FindId(id);
                    if (o.Attributes.MaterialSource != ObjectMaterialSource.MaterialFromObject)
                    {
                        ObjectAttributes a = o.Attributes.Duplicate();
                        a.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                        if (!doc.Objects.ModifyAttributes(o, a, true))
                            return ToolResult.Fail("material source update failed", "HOST_UNSUPPORTED");
                        o = doc.Objects.FindId(id);
                    }

                    // existing_uv keeps the object's own mapping; every other mode replaces
                    // mapping channel 1.
                    if (r.MappingMode != "existing_uv")
                    {
                        TextureMapping tm = BuildMapping(o, r, scale);
                        if (tm == null || !doc.Objects.ModifyTextureMapping(o, 1, tm))
                            return ToolResult.Fail("texture mapping failed", "HOST_UNSUPPORTED");
                    }
                    outcome.Affected.Add(t.ObjectId);
                }

                // For example, when every target already had a material under skip_if_assigned,
                // this fails with STALE_TARGET and the newly created material is rolled back.
                if (outcome.Affected.Count == 0) return ToolResult.Fail("no target was changed", "STALE_TARGET");

                // Embed the bound textures so the document is self-contained. A bitmap that cannot be
                // embedded is an error: a plugin pointing at a file that may not exist later is the
                // cross-plugin hazard.
                var bound = new HashSet<string>(outcome.BoundChannels, StringComparer.Ordinal);
                if (!MaterialPersistence.EmbedTextures(new DocBitmapEmbedder(doc),
                        files.Where(f => bound.Contains(f.Spec.Role)).Select(f => f.Path), out int embedded))
                {
                    return ToolResult.Fail("texture could not be embedded into the document", "HOST_UNSUPPORTED");
                }
                outcome.EmbeddedBitmaps = embedded;
                outcome.Mapping = mapping;
                doc.Views.Redraw();
                // Set last, so any failed return or exception before this point leaves it false
                // and the finally block rolls back.
                committed = true;
                return null;
            }
            catch (Exception ex)
            {
                // The exception text goes only to the command line; the caller gets a generic
                // HOST_UNSUPPORTED failure.
                RhinoApp.WriteLine("[DesignToolbox] apply material failed: " + ex.Message);
                return ToolResult.Fail("apply material failed", "HOST_UNSUPPORTED");
            }
            finally
            {
                // Always close what was opened, including the early "no target changed" return above;
                // the rollback runs whenever this attempt changed anything.
                bool balancedNow = UndoGuard.EndUndoRecordChecked(doc, record);
                // The finally's own clean-close is the authoritative answer: the early return above
                // must not hand the caller a `true` before this runs.
                recordClosed = balancedNow;
                // Rollback happens only for uncommitted attempts. A committed attempt whose record
                // did not close cleanly gets no status here, and Apply marks it rollback_failed.
                if (!committed) rollback = UndoGuard.RollbackIfChanged(doc, undoBefore, record, balancedNow);
                else if (balancedNow)
                {
                    outcome.Status = "committed";
                    outcome.NewRevision = MaterialDocRevision.Get(doc);
                }
            }
        }

        /// <summary>
        /// Used only before the undo record opens, so nothing needs rolling back. The set Status
        /// stops Apply from treating the result as a failure.
        /// </summary>
        private static void Reject(HostApplyOutcome o, string code, string diag)
        {
            o.Status = "rejected";
            o.ErrorCode = code;
            o.Diagnostic = diag;
            o.Affected.Clear();
        }

        /// <summary>
        /// Planar or box mapping sized by the real-world scale in document units, rotated about Z and
        /// placed at the minimum corner of the object's bounding box.
        /// </summary>
        private static TextureMapping BuildMapping(RhinoObject obj, MaterialApplyRequest r, double unitsPerMm)
        {
            // Surface-parameter mapping ignores the scale and the bounding box.
            if (r.MappingMode == "surface") return TextureMapping.CreateSurfaceParameterMapping();

            // Missing geometry yields an unset box, and the null mapping makes ApplyCore fail with
            // "texture mapping failed".
            BoundingBox bb = obj.Geometry?.GetBoundingBox(true) ?? BoundingBox.Unset;
            if (!bb.IsValid) return null;

            // Width and height of one texture tile in document units, taken from the millimetre
            // sizes in the request.
            double w = MaterialApplyContract.MmToDocUnits(r.ScaleXmm.Value, unitsPerMm);
            double h = MaterialApplyContract.MmToDocUnits(r.ScaleYmm.Value, unitsPerMm);

            // The plane uses the world X and Y axes at the box's minimum corner; any rotation
            // turns it about its own Z axis at that corner.
            var origin = new Plane(bb.Min, Vector3d.XAxis, Vector3d.YAxis);
            if (r.RotationDeg != 0) origin.Rotate(RhinoMath.ToRadians(r.RotationDeg), origin.ZAxis);

            var ix = new Interval(0.0, w);
            var iy = new Interval(0.0, h);
            // The depth interval takes the larger tile side: a 300 by 600 tile gives a depth of
            // 600.
            var iz = new Interval(0.0, Math.Max(w, h));
            return r.MappingMode == "box"
                ? TextureMapping.CreateBoxMapping(origin, ix, iy, iz, true)
                : TextureMapping.CreatePlaneMapping(origin, ix, iy, iz);
        }

        /// <summary>
        /// Library-style reuse with drift detection: reuse is an invariant keyed on the request AND the
        /// bound textures, and only valid while the document copy still matches what was made — an edited
        /// library material is detectably drifted and a fresh copy is made instead.
        /// </summary>
        private static Rhino.Render.RenderMaterial FindOrCreateMaterial(RhinoDoc doc, MaterialApplyRequest r,
            IReadOnlyList<ProvisionedFile> files, HostApplyOutcome outcome)
        {
            // The key is built from the request and only the bound roles, so unbound files do not
            // change which copy is reused.
            string key = ReuseKeyPrefix + MaterialApplyContract.MaterialReuseKey(
                r, files.Select(f => f.Spec.Role).Where(role => MaterialApplyContract.IsBoundRole(r, role)));

            // Resolve the remembered copy through Strings → Guid → RenderMaterials.Find(id). The stored
            // fingerprint under /fp is compared against the current copy, so a later edit reads as drift.
            Rhino.Render.RenderMaterial existing = doc.Strings.GetValue(key) is string stored
                                                   && Guid.TryParse(stored, out Guid idRef)
                ? doc.RenderMaterials.Find(idRef)
                : null;

            // The decision uses three facts: whether a copy exists, the fingerprint stored when it
            // was created, and the fingerprint of the copy as it is now.
            MaterialReuseDecision decision = MaterialDrift.Decide(
                existing != null,
                doc.Strings.GetValue(key + FingerprintSuffix),
                existing != null ? FingerprintOf(existing) : null);
            if (decision == MaterialReuseDecision.Reuse)
            {
                outcome.CreatedOrReused = "reused";
                outcome.MaterialName = existing.Name;
                // A reused material still reports its bound channels from the current files, so
                // embedding in ApplyCore covers them.
                outcome.BoundChannels.AddRange(files.Select(f => f.Spec.Role).Where(IsBoundRole(r)));
                return existing;
            }
            if (decision == MaterialReuseDecision.CreateAfterDrift)
                RhinoApp.WriteLine("[DesignToolbox] library material '" + existing.Name
                    + "' was edited in the document; creating a fresh copy instead of reusing it.");

            // A new document material gets a name that avoids every existing one, so nothing is overwritten.
            var taken = new HashSet<string>(
                doc.RenderMaterials.Select(m => m?.Name).Where(n => n != null),
                StringComparer.OrdinalIgnoreCase);
            string material_name = MaterialApplyContract.BuildMaterialName(r, 0);
            // Tries salts 1, 2, 3 and so on while the name is taken, for at most 999 attempts.
            for (int salt = 1; taken.Contains(material_name) && salt < 1000; salt++)
                material_name = MaterialApplyContract.BuildMaterialName(r, salt);

            var mat = new Material { Name = material_name };
            // The material is converted to physically based before its PBR fields are set.
            mat.ToPhysicallyBased();
            PhysicallyBasedMaterial pb = mat.PhysicallyBased;

            // The parametric path binds no textures, so BoundChannels stays empty and nothing is
            // embedded later.
            if (r.Representation == "parametric" && r.Parametric != null)
            {
                MaterialParametricSpec p = r.Parametric;
                // Only the first three components are read, and alpha is fixed at 1.
                pb.BaseColor = new Color4f((float)p.BaseColor[0], (float)p.BaseColor[1], (float)p.BaseColor[2], 1f);
                pb.Metallic = p.Metallic;
                pb.Roughness = p.Roughness;
                pb.Opacity = p.Opacity;
                pb.OpacityIOR = p.Ior;
                pb.OpacityRoughness = p.OpacityRoughness;
                if (p.Clearcoat.HasValue) pb.Clearcoat = p.Clearcoat.Value;
                if (p.Emission != null) pb.Emission = new Color4f((float)p.Emission[0], (float)p.Emission[1], (float)p.Emission[2], 1f);
            }
            else
            {
                // ToDictionary throws on a duplicate role, so at most one file per role is
                // expected.
                var byRole = files.ToDictionary(f => f.Spec.Role, f => f);
                // Defaults depend only on which files are present, bound or not: base color is
                // white with a base_color file and 0.8 grey without, metallic is 1 or 0, and
                // roughness is 1 or 0.5.
                pb.BaseColor = byRole.ContainsKey("base_color") ? new Color4f(1f, 1f, 1f, 1f) : new Color4f(0.8f, 0.8f, 0.8f, 1f);
                pb.Metallic = byRole.ContainsKey("metallic") ? 1.0 : 0.0;
                pb.Roughness = byRole.ContainsKey("roughness") ? 1.0 : 0.5;

                Func<string, bool> bound = IsBoundRole(r);
                foreach (ProvisionedFile f in files)
                {
                    // Unbound roles get no texture and are reported as ignored.
                    if (!bound(f.Spec.Role)) { outcome.IgnoredChannels.Add(f.Spec.Role); continue; } // recipe signal only
                    var tex = new Texture { Enabled = true };
                    // Both the full path and a path relative to the document are recorded for the
                    // texture file.
                    tex.FileReference = Rhino.FileIO.FileReference.CreateFromFullAndRelativePaths(
                        f.Path, MaterialPersistence.RelativeTexturePath(doc.Path, f.Path));
                    // Rotation is about (0.5, 0.5), the centre of the unit UV square.
                    if (r.MaterialUvRotationDeg != 0)
                        tex.UvwTransform = Transform.Rotation(RhinoMath.ToRadians(r.MaterialUvRotationDeg),
                            Vector3d.ZAxis, new Point3d(0.5, 0.5, 0));
                    // Only bound roles reach this call; TextureTypeFor throws for any role outside
                    // its table.
                    pb.SetTexture(tex, TextureTypeFor(f.Spec.Role));
                    outcome.BoundChannels.Add(f.Spec.Role);
                }
            }

            Rhino.Render.RenderMaterial rmat = Rhino.Render.RenderMaterial.FromMaterial(mat, doc);
            // A null here makes ApplyCore fail with HOST_UNSUPPORTED, and the record is rolled
            // back.
            if (rmat == null) return null;
            if (!doc.RenderMaterials.Add(rmat)) return null;
            // The reuse key now points at this copy, replacing any id stored for a drifted copy.
            doc.Strings.SetString(key, rmat.Id.ToString("D"));
            // Resolve the copy back from the table so the fingerprint reads the stored state.
            Rhino.Render.RenderMaterial canonical = doc.RenderMaterials.Find(rmat.Id) ?? rmat;
            // The fingerprint comes from the copy held in the table, so the next comparison reads
            // the same stored state.
            doc.Strings.SetString(key + FingerprintSuffix, FingerprintOf(canonical));
            outcome.CreatedOrReused = decision == MaterialReuseDecision.CreateAfterDrift ? "created_after_drift" : "created";
            outcome.MaterialName = rmat.Name ?? material_name;
            return rmat;
        }

        /// <summary>
        /// Wraps the contract check as a delegate for use in LINQ Where and in the texture loop.
        /// </summary>
        private static Func<string, bool> IsBoundRole(MaterialApplyRequest r)
            => role => MaterialApplyContract.IsBoundRole(r, role);

        /// <summary>
        /// Maps a file role to its texture slot; "normal" goes to the Bump slot.
        /// </summary>
        private static TextureType TextureTypeFor(string role)
        {
            switch (role)
            {
                case "base_color": return TextureType.PBR_BaseColor;
                case "normal": return TextureType.Bump;
                case "roughness": return TextureType.PBR_Roughness;
                case "metallic": return TextureType.PBR_Metallic;
                case "ambient_occlusion": return TextureType.PBR_AmbientOcclusion;
                case "displacement": return TextureType.PBR_Displacement;
                case "emissive": return TextureType.PBR_Emission;
                case "opacity": return TextureType.PBR_Alpha;
                default: throw new ArgumentException("unbound role " + role);
            }
        }
    }
}

using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using RhinoAIRender;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Newtonsoft.Json.Linq;

namespace RhinoAIRender.Agent
{
    // Capture the current/active viewport to a JPEG and upload it so the AI can SEE the model.
    // Uses the upload ticket -> direct OSS PUT -> commit pipeline, so the result gets a real
    // https:// URL that image tools and the web panel can consume.
    public class ViewportCaptureExecutor
    {
        const int MaxEdgePx = 1024;      // cap the captured long edge -> cheaper + faster multimodal vision
        const long JpegQuality = 80;     // JPEG quality for the captured frame

        public ToolResult Execute(string name, JObject args, uint targetDocSerial, Action<string> onPreview = null)
        {
            // Checked before any capture work so an unsigned user never touches the viewport or
            // camera.
            if (string.IsNullOrEmpty(RhinoAIRenderPlugin.Instance?.UserToken))
                return ToolResult.Fail("not signed in", code: "auth_required");

            string requestedVp = args?["viewport"]?.ToString();
            // fit_to_scene is a tri-state: absent = default; explicit true/false = a hard instruction. See FitToScenePolicy.
            var fitMode = FitToScenePolicy.Parse(args?["fit_to_scene"]?.ToString());

            Bitmap shot = null;

            // RhinoCommon capture MUST run on the Rhino/UI thread, never a background worker.
            string viewName = "";
            string capErr = null;
            int objCount = 0;
            bool viewFallback = false;
            bool autoFramed = false;
            bool frameEmpty = false;            // FitToScene:false + empty frame -> blank image
            ToolResult docRefusal = null;

            try
            {
                RhinoMainThread.Invoke(() =>
                {
                    try
                    {
                        RhinoDoc doc;
                        // A refused document pin is returned as-is after the invoke, ahead of any
                        // capture error.
                        if (!DocPin.TryEnter(targetDocSerial, out doc, out docRefusal)) return false;

                        // Only visible objects are counted and framed.
                        var visible = DocObjectEnumeration.ListVisible(doc);
                        objCount = visible.Count;

                        RhinoView view = null;
                        if (!string.IsNullOrEmpty(requestedVp) && !string.Equals(requestedVp, "active", StringComparison.OrdinalIgnoreCase))
                        {
                            // Try the view title first, then the viewport name (case-insensitive).
                            view = doc.Views.Find(requestedVp, false);
                            // Views.Find matched no title, so fall back to a case-insensitive
                            // match on viewport names.
                            if (view == null)
                            {
                                foreach (var v in doc.Views)
                                {
                                    var vpName = v.ActiveViewport?.Name;
                                    if (!string.IsNullOrEmpty(vpName) && string.Equals(vpName, requestedVp, StringComparison.OrdinalIgnoreCase)) { view = v; break; }
                                }
                            }
                            // An unknown viewport falls back to the active one; the flag lets the summary say so.
                            if (view == null) { view = doc.Views.ActiveView; viewFallback = true; }
                        }
                        else
                        {
                            view = doc.Views.ActiveView;
                        }
                        if (view == null) { capErr = "no viewport to capture"; return false; }
                        var vp = view.ActiveViewport;
                        viewName = vp?.Name ?? "active";

                        // FIT-TO-SCENE: when no visible geometry is inside the camera, zoom to extents for the
                        // capture and restore the camera in the finally.
                        BoundingBox sceneBounds = BoundingBox.Empty;
                        foreach (var ro in visible)
                        {
                            if (ro == null) continue;
                            // Invalid boxes are skipped so one degenerate object cannot poison the
                            // union; with no valid boxes sceneBounds stays invalid.
                            if (!ro.Visible || ro.Geometry == null) continue;
                            var bb = ro.Geometry.GetBoundingBox(false);
                            if (bb.IsValid) sceneBounds.Union(bb);
                        }
                        bool needsFrame = vp != null && SceneFramingDecision.NeedsAutoFrame(
                            sceneBounds,
                            vp.CameraLocation,
                            b => vp.IsVisible(b));
                        // Resolve the decision through the named policy so the shipped rule and the tested rule match.
                        bool doFit = vp != null && FitToScenePolicy.ShouldZoom(fitMode, sceneBounds.IsValid, needsFrame);
                        // Set even when no zoom happens, so fit_to_scene:false with nothing in
                        // view is reported as a blank frame rather than silently passed.
                        frameEmpty = FitToScenePolicy.ReportFrameEmpty(needsFrame, doFit);

                        // The camera is snapshotted only when it will actually be moved; a null
                        // here means the finally restores nothing.
                        ViewportInfo savedCamera = doFit ? new ViewportInfo(vp) : null;
                        try
                        {
                            if (doFit)
                            {
                                vp.ZoomExtents();
                                view.Redraw();   // must flush BEFORE CaptureToBitmap reads the frame buffer
                                autoFramed = true;
                            }
                            shot = view.CaptureToBitmap();
                            if (shot == null) { capErr = "viewport capture returned no bitmap"; return false; }
                        }
                        finally
                        {
                            // Restore AFTER the capture attempt, independent of success/failure. This keeps the
                            // scene-fit bitmap without permanently changing the user's active viewport camera.
                            if (savedCamera != null) { vp.SetViewProjection(savedCamera, true); view.Redraw(); }
                        }
                        // Errors are carried out through capErr and docRefusal rather than thrown,
                        // because the lambda runs on the Rhino thread.
                        return true;
                    }
                    catch (Exception ex) { capErr = ex.Message; return false; }
                });

                // Order matters: refusal first, then capture error, then a missing bitmap, so the
                // most specific reason is reported.
                if (docRefusal != null)
                    return docRefusal;
                if (capErr != null)
                    return ToolResult.Fail("viewport capture failed: " + capErr, code: "tool_failed");
                if (shot == null)
                    return ToolResult.Fail("viewport capture produced no image", code: "tool_failed");

                byte[] jpg;
                int w, h;
                try { jpg = ViewportImageEncoder.EncodeJpeg(shot, MaxEdgePx, JpegQuality, out w, out h); }
                catch (Exception ex)
                { return ToolResult.Fail("viewport encode failed: " + ex.Message, code: "tool_failed"); }

                if (jpg == null || jpg.Length == 0)
                    return ToolResult.Fail("viewport capture produced no image", code: "tool_failed");

                // Show the same bitmap that was just encoded in the panel preview.
                if (onPreview != null)
                {
                    try
                    {
                        // The preview is built from the full-size bitmap, not the scaled JPEG, and
                        // must run before the finally disposes shot.
                        string dataUri = AttachImageCodec.PreviewFromImage(shot);
                        if (dataUri != null) onPreview(dataUri);
                    }
                    catch { /* preview is best-effort; never fail the capture over a panel repaint */ }
                }

                // Upload FIRST, before feeding the local cache.
                UploadCommitResult up;
                // Upload failure returns a tool failure and leaves the local cache untouched.
                try { up = ViewportUploader.Upload(jpg, "image/jpeg"); }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("[DesignToolbox] viewport upload failed: " + ex.Message);
                    return ToolResult.Fail("viewport upload failed: " + ex.Message, code: "upload_failed");
                }
                // Cache under the canonical URL, only after the upload has succeeded.
                LocalImageCache.Put(up.CanonicalUrl, jpg, "image/jpeg");

                string summary = ViewportCaptureSummary.Compose(requestedVp, viewName, w, h, objCount, viewFallback, autoFramed, frameEmpty);
                return new ToolResult
                {
                    ok = true,
                    summary = summary,
                    image_url = up.Url,                    // accessible JPEG URL — feed to image_edit.image_url[] or the web panel
                    image_canonical_url = up.CanonicalUrl, // stable copy for persistent document refs
                    auto_framed = autoFramed,
                    frame_empty = frameEmpty,
                };
            }
            finally
            {
                // The bitmap is disposed on every exit path, including early failures after
                // capture.
                shot?.Dispose();
            }
        }
    }
}

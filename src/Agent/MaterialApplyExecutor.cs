using System;
using Newtonsoft.Json.Linq;
using Rhino;

namespace RhinoAIRender.Agent
{
    // Rhino-side executor for the apply_material tool: checks the tool name and hands the arguments and the
    // originating document serial to the material apply service.
    public sealed class MaterialApplyExecutor
    {
        public const string ToolName = "apply_material";

        readonly RhinoAIRender.Agent.Materials.MaterialApplyService _service;

        /// <summary>
        /// One service per executor, with one DrawingNormalMapConverter serving both the normal-map
        /// and the opacity-mask slots. The log delegate swallows RhinoApp failures so logging never
        /// breaks a tool call.
        /// </summary>
        public MaterialApplyExecutor()
        {
            Action<string> log = s => { try { RhinoApp.WriteLine("[DesignToolbox] " + s); } catch { } };
            _service = new RhinoAIRender.Agent.Materials.MaterialApplyService(
                new RhinoMaterialHost(),
                new RhinoAIRender.Agent.Materials.MaterialFileProvisioner(
                    RhinoAIRender.Agent.Materials.MaterialFileProvisioner.DefaultRoot(),
                    new RhinoAIRender.Agent.Materials.HttpMaterialFetcher(log),
                    new DrawingNormalMapConverter(),
                    log,
                    null,
                    new DrawingNormalMapConverter()));
            // Subscribe the synchronous doc-change revision source once per process.
            MaterialDocRevision.EnsureSubscribed();
        }

        // docSerial is the document runtime serial number pinned by the originating request.
        public ToolResult Execute(string name, JObject args, uint docSerial)
        {
            // An empty or null name is accepted as this tool; any other non-matching name fails
            // with "unsupported_tool".
            if (!string.IsNullOrEmpty(name) && name != ToolName)
            {
                return ToolResult.Fail("unknown material tool: " + name, "unsupported_tool");
            }
            return _service.Execute(args, docSerial);
        }
    }

    // Per-document revision counter, keyed by document runtime serial number. Object, attribute, layer,
    // material and block-definition events bump it synchronously; closing a document drops its entry.
    // Event handlers are attached once per process.
    internal static class MaterialDocRevision
    {
        static readonly object Gate = new object();
        static readonly System.Collections.Generic.Dictionary<uint, long> Rev = new System.Collections.Generic.Dictionary<uint, long>();
        static bool _subscribed;

        public static void EnsureSubscribed()
        {
            lock (Gate)
            {
                // The flag is set under the lock but the handlers are attached after it; only the
                // first caller gets past this point, so handlers are never added twice.
                if (_subscribed) return;
                _subscribed = true;
            }
            RhinoDoc.AddRhinoObject += (s, e) => Bump(e.TheObject != null ? e.TheObject.Document : null);
            RhinoDoc.DeleteRhinoObject += (s, e) => Bump(e.TheObject != null ? e.TheObject.Document : null);
            RhinoDoc.UndeleteRhinoObject += (s, e) => Bump(e.TheObject != null ? e.TheObject.Document : null);
            RhinoDoc.ReplaceRhinoObject += (s, e) => Bump(e.Document);
            RhinoDoc.ModifyObjectAttributes += (s, e) => Bump(e.Document);
            RhinoDoc.LayerTableEvent += (s, e) => Bump(e.Document);
            RhinoDoc.MaterialTableEvent += (s, e) => Bump(e.Document);
            RhinoDoc.InstanceDefinitionTableEvent += (s, e) => Bump(e.Document);
            // The entry is dropped on close, so a later Get for that serial reads 0 again.
            RhinoDoc.CloseDocument += (s, e) => { if (e.Document != null) lock (Gate) { Rev.Remove(e.Document.RuntimeSerialNumber); } };
        }

        static void Bump(RhinoDoc doc)
        {
            if (doc == null) return;
            lock (Gate)
            {
                long cur;
                // A missing key leaves cur at 0, so a document's first bump stores 1.
                Rev.TryGetValue(doc.RuntimeSerialNumber, out cur);
                Rev[doc.RuntimeSerialNumber] = cur + 1L;
            }
        }

        // Current revision for a live document (0 when never mutated since plugin load). Safe from any thread.
        public static long Get(RhinoDoc doc)
        {
            // A null document and one never bumped both read as 0.
            lock (Gate) { long cur; return doc != null && Rev.TryGetValue(doc.RuntimeSerialNumber, out cur) ? cur : 0L; }
        }
    }

    // System.Drawing bitmap transform. The source image is size-checked from its header, drawn into a
    // 32bpp ARGB canvas (B,G,R,A byte order in memory), transformed in place and saved as PNG.
    internal sealed class DrawingNormalMapConverter
        : RhinoAIRender.Agent.Materials.INormalMapConverter, RhinoAIRender.Agent.Materials.IOpacityMaskConverter
    {
        public void ConvertDirectXToOpenGl(string srcPath, string dstPath) { Transform(srcPath, dstPath, RhinoAIRender.Agent.Materials.MaterialApplyContract.FlipGreenBgra32); }
        public void ConvertToMask(string srcPath, string dstPath) { Transform(srcPath, dstPath, RhinoAIRender.Agent.Materials.MaterialApplyContract.BinarizeOpacityBgra32); }

        static void Transform(string srcPath, string dstPath, Action<byte[], int, int, int> op)
        {
            int iw, ih; ImageHeaderFormat fmt;
            // The size is read from the file header before decoding, with at most 2048 per side
            // and 4,194,304 pixels (2048×2048), so an oversized image is never loaded into a
            // Bitmap.
            if (!ImageHeaderProbe.TryReadSize(System.IO.File.ReadAllBytes(srcPath), out iw, out ih, out fmt) || iw > 2048 || ih > 2048 || (long)iw * ih > RhinoAIRender.Agent.Materials.MaterialApplyContract.MaxPixelsPerImage)
            {
                throw new InvalidOperationException("image size is not allowed for decoding");
            }
            using (var src = new System.Drawing.Bitmap(srcPath))
            using (var canvas = new System.Drawing.Bitmap(src.Width, src.Height,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                // Drawing into a fresh 32bpp ARGB canvas gives op one fixed B,G,R,A layout
                // whatever the source pixel format was.
                using (var g = System.Drawing.Graphics.FromImage(canvas)) { g.DrawImage(src, new System.Drawing.Rectangle(0, 0, src.Width, src.Height)); }
                var rect = new System.Drawing.Rectangle(0, 0, canvas.Width, canvas.Height);
                var data = canvas.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    // Abs copes with bottom-up bitmaps that have a negative stride; buf covers
                    // stride × height bytes, padding included.
                    int stride = Math.Abs(data.Stride);
                    byte[] buf = new byte[stride * canvas.Height];
                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0, buf, 0, buf.Length);
                    op(buf, canvas.Width, canvas.Height, stride);
                    // The transformed bytes are copied back before UnlockBits so the PNG save sees
                    // them.
                    System.Runtime.InteropServices.Marshal.Copy(buf, 0, data.Scan0, buf.Length);
                }
                finally { canvas.UnlockBits(data); }
                canvas.Save(dstPath, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }

    // Embeds a bitmap file into the document's bitmap table so it is saved with the .3dm.
    internal sealed class DocBitmapEmbedder : RhinoAIRender.Agent.Materials.IBitmapEmbedder
    {
        readonly RhinoDoc _doc;
        public DocBitmapEmbedder(RhinoDoc doc) { _doc = doc; }

        public bool Embed(string fullPath)
        {
            // AddBitmap returns a negative index on failure; that and any exception are reported
            // as false.
            try { return _doc.Bitmaps.AddBitmap(fullPath, true) >= 0; }
            catch (Exception ex) { RhinoApp.WriteLine("[DesignToolbox] bitmap embed failed: " + ex.Message); return false; }
        }
    }
}

// Stand-in for RhinoCommon's file I/O (Rhino 8): FileDwg.Read, written for this project's callers (CadImportExecutor
// parses a drawing into a headless document with it). ASCII DXF is read; a DWG (or binary DXF) file is not, and the
// read returns false with nothing added, which the caller reports as a drawing that could not be imported.
namespace Rhino.FileIO
{
    public static class FileDwg
    {
        /// <summary>Reads the drawing into <paramref name="doc"/>: units, layers, block definitions and model-space
        /// entities. False when the file is missing, is a DWG / binary DXF, or is not a DXF at all.</summary>
        public static bool Read(string path, RhinoDoc doc, FileDwgReadOptions options)
        {
            if (doc == null || string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            if (string.Equals(System.IO.Path.GetExtension(path), ".dwg", StringComparison.OrdinalIgnoreCase))
            {
                RhinoApp.WriteLine("DWG files are not read here; save the drawing as ASCII DXF.");
                return false;
            }
            byte[] bytes = File.ReadAllBytes(path);
            if (DxfFile.LooksBinary(bytes))
            {
                RhinoApp.WriteLine("Binary drawings are not read here; save the drawing as ASCII DXF.");
                return false;
            }
            DxfFile dxf;
            try
            {
                dxf = DxfFile.Parse(DxfFile.Decode(bytes));
            }
            catch (FormatException ex)
            {
                RhinoApp.WriteLine("Not a readable DXF file: " + ex.Message);
                return false;
            }
            new DxfImport(doc, dxf, options ?? new FileDwgReadOptions()).Run();
            return true;
        }
    }
}

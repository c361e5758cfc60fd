// Stand-in for RhinoCommon's file I/O (Rhino 8): the option objects the project's callers pass
// around (FileDwgReadOptions, FileWriteOptions), written for this project's callers. FileReference is in Doc/Materials.cs.
namespace Rhino.FileIO
{
    /// <summary>Options of FileDwg.Read. The stand-in reader honours ImportUnreferencedLayers and
    /// ImportUnreferencedBlocks; the others have nothing to act on in the entities it reads.</summary>
    public class FileDwgReadOptions
    {
        public FileDwgReadOptions()
        {
        }

        /// <summary>Layers no entity uses are still added.</summary>
        public bool ImportUnreferencedLayers { get; set; }

        /// <summary>Blocks no INSERT uses are still defined.</summary>
        public bool ImportUnreferencedBlocks { get; set; }

        public bool ImportUnreferencedLinetypes { get; set; }

        public bool ConvertRegionsToCurves { get; set; }

        public bool ConvertWidePolylinesToSurfaces { get; set; }

        public bool IgnoreThickness { get; set; }
    }

    /// <summary>Options of RhinoDoc.Write3dmFile; the stand-in's own format has nothing to choose.</summary>
    public class FileWriteOptions
    {
        public FileWriteOptions()
        {
        }
    }
}

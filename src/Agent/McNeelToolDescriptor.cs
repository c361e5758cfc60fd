/*
 * A static, case-insensitive table maps each public tool name to a descriptor. The descriptor
 * holds the key used to find the handler in the registry, a category, a mutability, and the
 * projector name that McNeelResultProjector switches on. The table is filled once by the static
 * constructor and is only read afterwards, through TryGet and All.
 */
using System;
using System.Collections.Generic;

namespace RhinoAIRender.Agent
{
    /// <summary>
    /// Immutable once built, since every property is get-only and set in the constructor.
    /// </summary>
    public sealed class McNeelToolDescriptor
    {
        public string PublicName { get; }
        public string McneelKey { get; }
        public string Category { get; }
        public McNeelMutability Mutability { get; }
        /// <summary>
        /// Defaults to "", which the projector treats as its default case with the 8000-character
        /// text limit.
        /// </summary>
        public string Projector { get; }

        public McNeelToolDescriptor(
            string publicName,
            string mcneelKey,
            string category,
            McNeelMutability mutability,
            string projector = "")
        {
            PublicName = publicName;
            McneelKey = mcneelKey;
            Category = category;
            Mutability = mutability;
            Projector = projector;
        }
    }

    public static class McNeelToolDescriptors
    {
        /// <summary>
        /// OrdinalIgnoreCase makes "GH_START" find the "gh_start" entry.
        /// </summary>
        private static readonly Dictionary<string, McNeelToolDescriptor> ByPublicName =
            new Dictionary<string, McNeelToolDescriptor>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Registers eleven tools. Three of them (search, describe, canvas graph) use the "large"
        /// projector and only gh_apply_graph has its own projector. Public names do not always map
        /// to keys by swapping the prefix: gh_solve maps to g1_solve_graph.
        /// </summary>
        static McNeelToolDescriptors()
        {
            Add(new McNeelToolDescriptor("gh_apply_graph",      "g1_apply_graph",      "GH1", McNeelMutability.MutatesGh, "gh_apply_graph"));
            Add(new McNeelToolDescriptor("gh_start",            "g1_start",            "GH1", McNeelMutability.MutatesGh));
            Add(new McNeelToolDescriptor("gh_search_components","g1_search_components","GH1", McNeelMutability.ReadOnly,  "large"));
            Add(new McNeelToolDescriptor("gh_describe_component","g1_describe_component","GH1", McNeelMutability.ReadOnly,  "large"));
            Add(new McNeelToolDescriptor("gh_place_component",  "g1_place_component",  "GH1", McNeelMutability.MutatesGh));
            Add(new McNeelToolDescriptor("gh_place_slider",     "g1_place_slider",     "GH1", McNeelMutability.MutatesGh));
            Add(new McNeelToolDescriptor("gh_connect",          "g1_connect",          "GH1", McNeelMutability.MutatesGh));
            Add(new McNeelToolDescriptor("gh_connect_many",     "g1_connect_many",     "GH1", McNeelMutability.MutatesGh));
            Add(new McNeelToolDescriptor("gh_get_canvas_graph", "g1_get_canvas_graph", "GH1", McNeelMutability.ReadOnly,  "large"));
            Add(new McNeelToolDescriptor("gh_clear_canvas",     "g1_clear_canvas",     "GH1", McNeelMutability.MutatesGh));
            Add(new McNeelToolDescriptor("gh_solve",            "g1_solve_graph",      "GH1", McNeelMutability.MutatesGh));
        }

        private static void Add(McNeelToolDescriptor d)
        {
            // Because Add runs from the static constructor, a duplicate name makes the first use
            // of the type throw a TypeInitializationException.
            if (ByPublicName.ContainsKey(d.PublicName))
                throw new InvalidOperationException("duplicate mcneel public tool name: " + d.PublicName);
            ByPublicName.Add(d.PublicName, d);
        }

        /// <summary>
        /// A null name is looked up as "", which matches no registered entry, so it returns false.
        /// </summary>
        public static bool TryGet(string publicName, out McNeelToolDescriptor descriptor)
            => ByPublicName.TryGetValue(publicName ?? "", out descriptor);

        public static IReadOnlyCollection<McNeelToolDescriptor> All => ByPublicName.Values;
    }
}

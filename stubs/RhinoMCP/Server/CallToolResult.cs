// Replacement for the outside RhMcp.Server library, written from this project's callers: the result of one tool call,
// a list of content blocks (text here) and an error flag.
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RhMcp.Server
{
    public sealed class CallToolResult
    {
        public List<ContentBlock> Content { get; } = new List<ContentBlock>();

        public bool IsError { get; set; }

        public static CallToolResult Text(string text) =>
            new CallToolResult { Content = { new ContentBlock { Type = "text", Text = text } } };

        private static readonly JsonSerializerOptions JsonOptions =
            new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        /// <summary>The value serialized as JSON text (property names as declared, text left readable).</summary>
        public static CallToolResult Json(object value) => Text(JsonSerializer.Serialize(value, JsonOptions));

        public static CallToolResult Error(string message)
        {
            var result = Text(message);
            result.IsError = true;
            return result;
        }
    }

    /// <summary>One block of a result; only "text" blocks are made here.</summary>
    public sealed class ContentBlock
    {
        public string Type { get; set; }

        public string Text { get; set; }
    }
}

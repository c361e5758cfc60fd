/*
 * Response shapes for APIClient's calls, mapped from the service's snake_case JSON keys through
 * JsonProperty attributes. Fields absent from a response keep their defaults: false, 0 or null.
 */
using Newtonsoft.Json;

namespace RhinoAIRender.Utils
{
    public class RenderResponse
    {
        /// <summary>
        /// Set from the body; APIClient returns the object even when this is false, since only the
        /// HTTP status raises an exception.
        /// </summary>
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("task_id")]
        public string TaskId { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("estimated_time")]
        public int EstimatedTime { get; set; }
    }

    public class RenderStatusResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// Progress is 0 when the service leaves it out, so 0 does not by itself mean the task has
        /// just started.
        /// </summary>
        [JsonProperty("progress")]
        public int Progress { get; set; }

        [JsonProperty("result_url")]
        public string ResultUrl { get; set; }

        [JsonProperty("error_message")]
        public string ErrorMessage { get; set; }
    }

    public class UserInfoResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        /// <summary>
        /// User stays null when the key is absent, so readers of its credits must check it first.
        /// </summary>
        [JsonProperty("user")]
        public UserInfo User { get; set; }
    }

    public class UserInfo
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("credits")]
        public int Credits { get; set; }

        [JsonProperty("subscription")]
        public string Subscription { get; set; }
    }

    public class RenderStylesResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        /// <summary>
        /// Styles is null, not empty, when the array is missing from the body.
        /// </summary>
        [JsonProperty("styles")]
        public RenderStyle[] Styles { get; set; }
    }

    public class RenderStyle
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("thumbnail")]
        public string Thumbnail { get; set; }

        [JsonProperty("category")]
        public string Category { get; set; }
    }
}

/*
 * Wraps the render service's HTTP calls. Each method sends one request to an address from
 * Config.Endpoints and turns a non-success status into an Exception carrying the status and raw
 * body; otherwise it deserializes the body with Newtonsoft.Json. The constructor fixes the headers
 * for the instance's lifetime, so a token change needs a new APIClient. Each instance owns its own
 * HttpClient, which Dispose releases.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace RhinoAIRender.Utils
{
    public class APIClient
    {
        private readonly HttpClient _httpClient;

        public APIClient(string userToken = null)
        {
            // The 30-second Timeout covers every request from this instance; when it expires, the
            // awaited call throws rather than returning.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };

            // An explicit token wins; otherwise the plugin instance's token is used. With no
            // instance or an empty token, the Authorization header is left out and requests go
            // without it.
            var token = userToken ?? RhinoAIRenderPlugin.Instance?.UserToken;
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "RhinoAIRender/" + RhinoAIRenderPlugin.PluginVersion);
            if (!string.IsNullOrEmpty(token))
            {
                _httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
            }
        }

        public async Task<RenderResponse> SubmitRenderAsync(string base64Image, string mode, string prompt = null, string negativePrompt = null)
        {
            // Null prompts are sent as empty strings, plugin_version is filled from
            // RhinoApp.Version, and the field names are the service's snake_case keys.
            var content = new StringContent(
                JsonConvert.SerializeObject(new
                {
                    image = base64Image,
                    mode = mode,
                    prompt = prompt ?? "",
                    negative_prompt = negativePrompt ?? "",
                    source = "rhino",
                    plugin_version = Rhino.RhinoApp.Version.ToString()
                }),
                Encoding.UTF8,
                "application/json");

            var response = await _httpClient.PostAsync(Config.Endpoints.RenderSubmit, content);
            var responseBody = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"API 请求失败: {response.StatusCode} - {responseBody}");
            }
            // Reached only after a success status, so callers get either a deserialized object or
            // the Exception above.
            return JsonConvert.DeserializeObject<RenderResponse>(responseBody);
        }

        public async Task<RenderStatusResponse> QueryRenderStatusAsync(string taskId)
        {
            // The task id is appended to the query string as given.
            var url = Config.Endpoints.RenderStatus + "?task_id=" + taskId;
            var response = await _httpClient.GetAsync(url);
            var responseBody = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"查询状态失败: {response.StatusCode} - {responseBody}");
            }
            return JsonConvert.DeserializeObject<RenderStatusResponse>(responseBody);
        }

        public async Task<UserInfoResponse> GetUserInfoAsync()
        {
            var response = await _httpClient.GetAsync(Config.Endpoints.UserInfo);
            var responseBody = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"获取用户信息失败: {response.StatusCode} - {responseBody}");
            }
            return JsonConvert.DeserializeObject<UserInfoResponse>(responseBody);
        }

        public async Task<RenderStylesResponse> GetRenderStylesAsync()
        {
            var response = await _httpClient.GetAsync(Config.Endpoints.RenderStyles);
            var responseBody = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"获取风格列表失败: {response.StatusCode} - {responseBody}");
            }
            return JsonConvert.DeserializeObject<RenderStylesResponse>(responseBody);
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}

/*
 * Signs a user in by posting the account and password as a URL-encoded form to the login path
 * under Config.BaseUrl and mapping the JSON reply to a Result. Empty input and a server code other
 * than 1 come back as failed Results, while network, timeout and JSON parse errors propagate to
 * the caller.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoAIRender
{
    public static class AuthService
    {
        public class Result
        {
            public bool Success { get; set; }
            public string Token { get; set; }
            public string Username { get; set; }
            public string Message { get; set; }
        }

        public static async Task<Result> LoginAsync(string account, string password)
        {
            // The account is rejected when blank or whitespace, but the password only when empty,
            // so a password of spaces is still sent.
            if (string.IsNullOrWhiteSpace(account) || string.IsNullOrEmpty(password))
                return new Result { Success = false, Message = "Please enter your account and password." };

            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(15);

                var form = new FormUrlEncodedContent(new[]
                {
                    new System.Collections.Generic.KeyValuePair<string, string>("account", account),
                    new System.Collections.Generic.KeyValuePair<string, string>("password", password)
                });

                // Carries no Authorization header — login is the pre-auth step.
                string url = Config.BaseUrl + "/api/exehandler/login";
                HttpResponseMessage resp = await client.PostAsync(url, form);
                string body = await resp.Content.ReadAsStringAsync();
                JObject json = JObject.Parse(body);

                // On code 1, 'msg' is expected to be an object; a missing token becomes "" and a
                // missing nickname falls back to the account that was typed.
                if (json.Value<int>("code") == 1)
                {
                    JObject data = json["msg"] as JObject;
                    return new Result
                    {
                        Success = true,
                        Token = data?.Value<string>("token") ?? "",
                        Username = data?.Value<string>("nickname") ?? account
                    };
                }

                // The server text is shown only when 'msg' is a string; an object, number or
                // absent value gives the generic message.
                string msg = json["msg"]?.Type == JTokenType.String
                    ? json.Value<string>("msg")
                    : "Login failed. Please check your credentials.";
                return new Result { Success = false, Message = msg };
            }
        }
    }
}

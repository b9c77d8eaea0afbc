/*
 * Stand-in for the scoring and onboarding services, for local runs and tests; not the real
 * services. It answers only the requests that the library sends, keeps the applications in memory,
 * and computes every answer from the posted verification_data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace BelriZa.Stubs
{
    public class StandInService
    {
        private static readonly string[] Fields =
            { "name", "university", "employer", "phone", "birthday", "top_employer" };

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _apiId;
        private readonly string _apiSecret;
        private readonly Dictionary<string, JsonObject> _applications = new Dictionary<string, JsonObject>();

        public StandInService(string prefix, string apiId, string apiSecret)
        {
            _listener.Prefixes.Add(prefix);
            _apiId = apiId;
            _apiSecret = apiSecret;
        }

        public void Start()
        {
            _listener.Start();
            Serve();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private async void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                int status = 200;
                JsonNode body;
                lock (_applications)
                {
                    body = Answer(context.Request, ref status);
                }

                byte[] bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private JsonNode Answer(HttpListenerRequest request, ref int status)
        {
            string path = request.Url.AbsolutePath;
            string[] parts = path.Trim('/').Split('/');

            if (request.HttpMethod == "POST" && path.EndsWith("/service/token") &&
                request.QueryString["method"] == "token")
            {
                return Create(request, ref status);
            }

            string[] lookups = { "ApplicationDecision", "ClientScore", "ClientVerification" };
            if (request.HttpMethod != "GET" || parts.Length < 2 || !lookups.Contains(parts[parts.Length - 2]))
            {
                return Error(404, "no such path", ref status);
            }

            string date = request.Headers["Date"];
            if (date == null || request.Headers["Authorization"] != Sign("GET\n\n" + date + "\n" + path))
            {
                return Error(401, "bad signature", ref status);
            }

            JsonObject application;
            if (!_applications.TryGetValue(Uri.UnescapeDataString(parts[parts.Length - 1]), out application))
            {
                return Error(404, "unknown application", ref status);
            }

            if (request.QueryString["partner_script_id"] != (string) application["partner_script_id"])
            {
                return Error(403, "partner script id does not match", ref status);
            }

            switch (parts[parts.Length - 2])
            {
                case "ApplicationDecision":
                    return Decision(application);
                case "ClientScore":
                    return Score(application);
                default:
                    return Verification(application);
            }
        }

        private JsonNode Create(HttpListenerRequest request, ref int status)
        {
            JsonObject posted;
            try
            {
                posted = JsonNode.Parse(request.InputStream) as JsonObject;
            }
            catch (Exception)
            {
                posted = null;
            }

            string scriptId = (string) posted?["partner_script_id"];
            string clientId = (string) posted?["client_id"];
            if (string.IsNullOrEmpty(scriptId) || string.IsNullOrEmpty(clientId))
            {
                return Error(400, "partner_script_id and client_id are required", ref status);
            }

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            JsonObject previous;
            posted["created"] = _applications.TryGetValue(clientId, out previous) ? (long) previous["created"] : now;
            posted["updated"] = now;
            posted["_id"] = Guid.NewGuid().ToString("N");
            _applications[clientId] = posted;

            return Decision(posted);
        }

        private static JsonObject Decision(JsonObject application)
        {
            JsonArray flags = Flags(application);
            return new JsonObject
            {
                ["partner_script_id"] = application["partner_script_id"].DeepClone(),
                ["application_id"] = application["client_id"].DeepClone(),
                ["created"] = application["created"].DeepClone(),
                ["decision"] = flags.Count == 0 ? "approved" : "review",
                ["flags"] = flags
            };
        }

        private static JsonObject Score(JsonObject application)
        {
            JsonArray flags = Flags(application);
            return new JsonObject
            {
                ["partner_script_id"] = application["partner_script_id"].DeepClone(),
                ["client_id"] = application["client_id"].DeepClone(),
                ["partner_id"] = application["partner_id"]?.DeepClone(),
                ["created"] = application["created"].DeepClone(),
                ["score"] = 100 * (Fields.Length - flags.Count) / Fields.Length,
                ["flags"] = flags
            };
        }

        private JsonObject Verification(JsonObject application)
        {
            JsonObject data = application["verification_data"] as JsonObject ?? new JsonObject();
            string phone = Field(data, "phone");
            string birthday = Field(data, "birthday");

            JsonObject verifications = new JsonObject();
            foreach (string field in Fields)
            {
                verifications[field] = Field(data, field) == null ? "missing" : "verified";
            }

            JsonObject result = new JsonObject
            {
                ["partner_script_id"] = application["partner_script_id"].DeepClone(),
                ["client_id"] = application["client_id"].DeepClone(),
                ["partner_id"] = application["partner_id"]?.DeepClone(),
                ["_id"] = application["_id"].DeepClone(),
                ["created"] = application["created"].DeepClone(),
                ["updated"] = application["updated"].DeepClone(),
                ["flags"] = Flags(application),
                ["verifications"] = verifications,
                ["probes"] = new JsonObject
                {
                    ["name"] = new JsonArray((Field(data, "name") ?? "")
                        .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Select(word => (JsonNode) word).ToArray()),
                    ["university"] = new JsonObject { ["university"] = Field(data, "university") },
                    ["employer"] = new JsonObject { ["employer"] = Field(data, "employer") },
                    ["phone"] = phone,
                    ["birthday"] = birthday == null ? null : new JsonArray(birthday.Split('-')
                        .Select(part => int.TryParse(part, out int number) ? (JsonNode) number : null)
                        .ToArray()),
                    ["top_employer"] = Field(data, "top_employer")
                },
                ["duplicate_profiles"] = new JsonArray(_applications.Values
                    .Where(other => other != application && phone != null &&
                                    Field(other["verification_data"] as JsonObject, "phone") == phone)
                    .Select(other => other["client_id"].DeepClone()).ToArray())
            };

            foreach (string copied in new[] { "verified_by_facebook", "facebook_photo_url" })
            {
                if (data[copied] != null)
                {
                    result[copied] = data[copied].DeepClone();
                }
            }

            return result;
        }

        private static JsonArray Flags(JsonObject application)
        {
            JsonObject data = application["verification_data"] as JsonObject;
            return new JsonArray(Fields.Where(field => Field(data, field) == null)
                                       .Select(field => (JsonNode) field).ToArray());
        }

        /// <summary>
        /// The field's text, or null when it is missing or empty.
        /// </summary>
        private static string Field(JsonObject data, string field)
        {
            string value = data?[field]?.ToString();
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private string Sign(string text)
        {
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(_apiSecret)))
            {
                return "IXTERIA " + _apiId + ":" +
                       Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(text)));
            }
        }

        private static JsonNode Error(int code, string message, ref int status)
        {
            status = code;
            return new JsonObject { ["error"] = message };
        }
    }
}

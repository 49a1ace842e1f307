// Stands in for the UVACanvasAccess library: only the members that sendObservers calls, each one
// or more calls to the Canvas REST API with the token as bearer.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using UVACanvasAccess.Structures.Courses;
using UVACanvasAccess.Structures.Enrollments;
using UVACanvasAccess.Structures.Files;
using UVACanvasAccess.Structures.Sections;
using UVACanvasAccess.Structures.Users;

namespace UVACanvasAccess.ApiParts
{
    public class Api
    {
        /// <summary>
        /// This stub lists three role types, while Canvas's enrollment type filter, and the
        /// library's enum for it, also have TA and designer enrollments.
        /// </summary>
        public enum CourseEnrollmentRoleTypes
        {
            TeacherEnrollment,
            StudentEnrollment,
            ObserverEnrollment
        }

        /// <summary>
        /// This stub lists only Active, while Canvas's enrollment state filter, and the library's
        /// enum for it, also cover states such as invited, completed and inactive.
        /// </summary>
        public enum CourseEnrollmentState
        {
            Active
        }

        public enum CourseEnrollmentIncludes
        {
            Observed_users
        }

        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver {NamingStrategy = new SnakeCaseNamingStrategy()}
        };

        private readonly HttpClient client;
        private readonly string token;

        /// <param name="baseUrl">The API's root, ending in "/api/v1/".</param>
        public Api(string token, string baseUrl)
        {
            this.token = token;
            client = new HttpClient {BaseAddress = new Uri(baseUrl)};
        }

        public Task<User> GetUser() => Get<User>("users/self");

        public Task<Course> GetCourse(ulong courseId) => Get<Course>($"courses/{courseId}");

        public IAsyncEnumerable<Enrollment> StreamUserEnrollments(ulong userId,
            IEnumerable<CourseEnrollmentRoleTypes> types, IEnumerable<CourseEnrollmentState> states) =>
            Stream<Enrollment>($"users/{userId}/enrollments?{Filter(types, states, null)}");

        public IAsyncEnumerable<Section> StreamCourseSections(ulong courseId) =>
            Stream<Section>($"courses/{courseId}/sections");

        public IAsyncEnumerable<Enrollment> StreamCourseEnrollments(ulong courseId,
            IEnumerable<CourseEnrollmentRoleTypes> types, IEnumerable<CourseEnrollmentState> states,
            CourseEnrollmentIncludes? includes = null) =>
            Stream<Enrollment>($"courses/{courseId}/enrollments?{Filter(types, states, includes)}");

        public IAsyncEnumerable<Enrollment> StreamSectionEnrollments(ulong sectionId,
            IEnumerable<CourseEnrollmentRoleTypes> types, IEnumerable<CourseEnrollmentState> states) =>
            Stream<Enrollment>($"sections/{sectionId}/enrollments?{Filter(types, states, null)}");

        /// <summary>
        /// Canvas's two-step upload into the user's files: asks for an upload URL, then posts the
        /// file there with the parameters Canvas handed back.
        /// </summary>
        public async Task<CanvasFile> UploadPersonalFile(byte[] data, string filePath, string parentFolderPath)
        {
            var name = Path.GetFileName(filePath);
            var ticket = JObject.Parse(await Read(await Send(HttpMethod.Post, "users/self/files",
                new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["name"] = name,
                    ["size"] = data.Length.ToString(),
                    ["parent_folder_path"] = parentFolderPath
                }))));
            var upload = new MultipartFormDataContent();
            foreach (var param in (JObject) ticket["upload_params"])
                upload.Add(new StringContent(param.Value.ToString()), param.Key);
            upload.Add(new ByteArrayContent(data), "file", name);
            // The upload URL takes no token.
            var uploaded = await client.PostAsync((string) ticket["upload_url"], upload);
            return JsonConvert.DeserializeObject<CanvasFile>(await Read(uploaded), JsonSettings);
        }

        /// <summary>
        /// Sends one message; as no group conversation is asked for, each recipient gets a private
        /// conversation.
        /// </summary>
        public async Task CreateConversation(IEnumerable<ulong> recipientIds, string subject, string body,
            IEnumerable<ulong> attachmentIds)
        {
            var form = recipientIds.Select(id => Field("recipients[]", id.ToString()))
                .Concat(attachmentIds.Select(id => Field("attachment_ids[]", id.ToString())))
                .Append(Field("subject", subject))
                .Append(Field("body", body));
            await Read(await Send(HttpMethod.Post, "conversations", new FormUrlEncodedContent(form)));
        }

        private async IAsyncEnumerable<T> Stream<T>(string url)
        {
            for (var next = url; next != null;)
            {
                var response = await Send(HttpMethod.Get, next);
                foreach (var item in JsonConvert.DeserializeObject<List<T>>(await Read(response), JsonSettings))
                    yield return item;
                var link = response.Headers.TryGetValues("Link", out var links)
                    ? Regex.Match(string.Join(",", links), "<([^>]+)>;\\s*rel=\"next\"")
                    : Match.Empty;
                next = link.Success ? link.Groups[1].Value : null;
            }
        }

        private async Task<T> Get<T>(string url) =>
            JsonConvert.DeserializeObject<T>(await Read(await Send(HttpMethod.Get, url)), JsonSettings);

        private Task<HttpResponseMessage> Send(HttpMethod method, string url, HttpContent content = null)
        {
            var request = new HttpRequestMessage(method, url) {Content = content};
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return client.SendAsync(request);
        }

        /// <summary>
        /// The body of a successful response; else throws with the status and Canvas's error message.
        /// </summary>
        private static async Task<string> Read(HttpResponseMessage response)
        {
            var body = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
                return body;
            string message = null;
            try
            {
                message = (string) JToken.Parse(body).SelectToken("errors[0].message");
            }
            catch (JsonException)
            {
            }
            throw new HttpRequestException($"{(int) response.StatusCode} {response.StatusCode}: {message ?? body}");
        }

        private static string Filter(IEnumerable<CourseEnrollmentRoleTypes> types,
            IEnumerable<CourseEnrollmentState> states, CourseEnrollmentIncludes? includes) =>
            string.Join("&", types.Select(type => $"type[]={type}")
                .Concat(states.Select(state => $"state[]={state.ToString().ToLowerInvariant()}"))
                .Concat(includes == null ? new string[0] : new[] {$"include[]={includes.ToString().ToLowerInvariant()}"}));

        private static KeyValuePair<string, string> Field(string key, string value) =>
            new KeyValuePair<string, string>(key, value);
    }
}

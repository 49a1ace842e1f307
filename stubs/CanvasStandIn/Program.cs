// A plain stand-in for a Canvas LMS server, so that sendObservers can be tried without one. It
// answers, under /api/v1/, the Canvas REST calls that stubs/UVACanvasAccess makes, from canvas.json
// beside it; uploaded files and sent messages are kept in memory only.

using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Primitives;

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) {PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower};
var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "canvas.json")), json);
var users = data.Users.ToDictionary(user => user.Id);
var uploads = new ConcurrentDictionary<ulong, StoredFile>();
var files = new ConcurrentDictionary<ulong, StoredFile>();
var messages = new ConcurrentQueue<Message>();
long lastId = 1000;

var builder = WebApplication.CreateBuilder(args);
// Keeps the console to the start-up lines and the messages sent.
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();

var api = app.MapGroup("/api/v1").AddEndpointFilter(async (context, next) =>
    context.HttpContext.Request.Headers.Authorization == $"Bearer {data.Token}"
        ? await next(context)
        : Error(401, "Invalid access token."));

api.MapGet("/users/self", () => users[data.UserId]);
api.MapGet("/users/{id}/enrollments", (ulong id, HttpContext http) =>
    Page(http, Enrollments(http, enrollment => enrollment.UserId == id)));
api.MapGet("/courses/{id}", (ulong id) =>
    data.Courses.Find(course => course.Id == id) is { } found ? Results.Json(found) : Error(404, "The specified resource does not exist."));
api.MapGet("/courses/{id}/sections", (ulong id, HttpContext http) =>
    Page(http, data.Sections.Where(section => section.CourseId == id)));
api.MapGet("/courses/{id}/enrollments", (ulong id, HttpContext http) =>
    Page(http, Enrollments(http, enrollment => enrollment.CourseId == id)));
api.MapGet("/sections/{id}/enrollments", (ulong id, HttpContext http) =>
    Page(http, Enrollments(http, enrollment => enrollment.CourseSectionId == id)));

// Step one of an upload: the file's name and folder are kept until its content arrives.
api.MapPost("/users/self/files", async (HttpContext http) =>
{
    var form = await http.Request.ReadFormAsync();
    var id = (ulong) Interlocked.Increment(ref lastId);
    uploads[id] = new StoredFile(form["name"], form["parent_folder_path"], null);
    return Results.Json(new
    {
        upload_url = $"{http.Request.Scheme}://{http.Request.Host}/files/{id}/upload",
        upload_params = new {filename = form["name"].ToString()}
    });
});

// Step two, outside /api/v1/ and without the token, as Canvas's upload URL is.
app.MapPost("/files/{id}/upload", async (ulong id, HttpContext http) =>
{
    var form = await http.Request.ReadFormAsync();
    if (form.Files["file"] is not { } upload || !uploads.TryRemove(id, out var pending))
        return Error(400, "No file, or no such upload.");
    using var content = new MemoryStream();
    await upload.CopyToAsync(content);
    files[id] = pending with {Content = content.ToArray()};
    return Results.Json(new {id, display_name = pending.Name, size = content.Length});
});

api.MapPost("/conversations", async (HttpContext http) =>
{
    var form = await http.Request.ReadFormAsync();
    var recipients = Ids(form["recipients[]"]).Distinct().ToList();
    var attachments = Ids(form["attachment_ids[]"]).ToList();
    if (recipients.Count == 0 || !recipients.All(users.ContainsKey))
        return Error(400, "Invalid recipients.");
    if (!attachments.All(files.ContainsKey))
        return Error(400, "Unknown attachment.");
    var message = new Message(recipients, form["subject"], form["body"], attachments);
    messages.Enqueue(message);
    Console.WriteLine($"Message to {string.Join(", ", recipients.Select(id => $"{users[id].Name} ({id})"))}: " +
                      $"\"{message.Subject}\", attachments: {(attachments.Count == 0 ? "none" : string.Join(", ", attachments.Select(id => $"{files[id].Name} ({id})")))}");
    // No group conversation: each recipient gets a conversation of their own.
    return Results.Json(recipients.Select(_ => new {id = Interlocked.Increment(ref lastId), subject = message.Subject}));
});

app.Run(app.Configuration["urls"] ?? "http://localhost:5080");

// A value that is no number reads as id 0, which no user or file has.
IEnumerable<ulong> Ids(StringValues values) =>
    values.Select(value => ulong.TryParse(value, out var id) ? id : 0);

IEnumerable<Enrollment> Enrollments(HttpContext http, Func<Enrollment, bool> belongs)
{
    var types = http.Request.Query["type[]"];
    var states = http.Request.Query["state[]"];
    return data.Enrollments.Where(belongs)
        .Where(enrollment => types.Count == 0 || types.Contains(enrollment.Type))
        .Where(enrollment => states.Count == 0 || states.Contains(enrollment.EnrollmentState))
        .Select(enrollment => enrollment with {User = users[enrollment.UserId]});
}

// One page of a list, by per_page (default 10) and page, with a Link header while more follow.
IResult Page<T>(HttpContext http, IEnumerable<T> items)
{
    var query = http.Request.Query;
    var perPage = int.TryParse(query["per_page"], out var size) && size > 0 ? size : 10;
    var page = int.TryParse(query["page"], out var number) && number > 0 ? number : 1;
    var all = items.ToList();
    if (page * perPage < all.Count)
    {
        var next = QueryString.Create(query.Where(pair => pair.Key != "page")
            .Append(new KeyValuePair<string, StringValues>("page", (page + 1).ToString())));
        http.Response.Headers.Append("Link", $"<{http.Request.Scheme}://{http.Request.Host}{http.Request.Path}{next}>; rel=\"next\"");
    }
    return Results.Json(all.Skip((page - 1) * perPage).Take(perPage));
}

static IResult Error(int status, string message) =>
    Results.Json(new {errors = new[] {new {message}}}, statusCode: status);

record User(ulong Id, string Name, string ShortName);
record Course(ulong Id, string Name);
record Section(ulong Id, string Name, ulong CourseId);
record Enrollment(ulong Id, ulong CourseId, ulong CourseSectionId, ulong UserId, ulong? AssociatedUserId,
    string Type, string EnrollmentState, string SisUserId, User User);
record Data(string Token, ulong UserId, List<User> Users, List<Course> Courses, List<Section> Sections,
    List<Enrollment> Enrollments);
record StoredFile(string Name, string Folder, byte[] Content);
record Message(List<ulong> RecipientIds, string Subject, string Body, List<ulong> AttachmentIds);

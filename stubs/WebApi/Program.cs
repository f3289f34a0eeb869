// Stand-in for the product's own web service (the backend behind ApiSettings:WebAPI): exactly the
// endpoints the program's WebAuthenticationService, WebPluginsService, WebProfilesService and
// WebImageService call, answered from what CloudStore keeps in memory. Start it on loopback:
//   dotnet run --project stubs/WebApi -- --urls http://127.0.0.1:5080 [--MinAppVersion 1.2.0] [--ProfilesFolder DIR]
using Microsoft.AspNetCore.Mvc;
using NODE.Core.Models.Authentication;
using NODE.Core.Models.Web.DTO;
using NODE.Stubs.WebApi;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

var store = new CloudStore();
var minAppVersion = ParseVersion(app.Configuration["MinAppVersion"]);
var profilesFolder = app.Configuration["ProfilesFolder"];
if (!string.IsNullOrEmpty(profilesFolder))
{
    store.LoadGivenProfiles(profilesFolder);
}
Console.WriteLine($"Minimum app version: {minAppVersion}");

// Sign-in (no token needed). A refused login is 401, which the client reads as wrong credentials.
app.MapPost("/Account/Register", (RegisterModel model) =>
    store.Register(model) is { } response ? Results.Ok(response) : Results.Text("User already exists.", statusCode: 400));
app.MapPost("/Account/Login", (LoginModel model) =>
    store.Login(model) is { } response ? Results.Ok(response) : Results.Unauthorized());
app.MapPost("/Account/RefreshToken", (RefreshTokenRequest request) =>
    store.Refresh(request) is { } response ? Results.Ok(response) : Results.Unauthorized());

// Calls made through the clients' PostAsync: they carry App-Version and a bearer access token.
var plugins = app.MapGroup("/Plugins").AddEndpointFilter(Gate);
plugins.MapPost("/GetPluginMetaData", (PluginInfoDTO info) => store.MetaDataByInfo(info));
// One metadata record per plug-in here, numbered as the plug-in.
plugins.MapPost("/GetPluginMetaDataById", ([FromBody] int metaDataId) => store.MetaDataById(metaDataId));
plugins.MapPost("/GetPluginMetaDataByPluginId", ([FromBody] int pluginId) => store.MetaDataById(pluginId));
plugins.MapPost("/GetPluginMetaDataState", ([FromBody] Guid guid) =>
    store.StateByGuid(guid) is { } state ? Results.Ok(state) : Results.Text("Plugin metadata not found", statusCode: 400));
plugins.MapPost("/GetPluginSyncStatusBatchByIds", (PluginIdBatchDTO batch) => new PluginSyncStatusBatchDTO
{
    Page = batch.Page, PageSize = batch.PageSize,
    PluginSyncStatuses = batch.PluginIds.Select(store.SyncStatusById).ToList()
});
// Answers in the order asked; entry i carries LocalIds[i].
plugins.MapPost("/GetPluginSyncStatusBatchByInfo", (PluginInfoBatchDTO batch) => new PluginSyncStatusBatchDTO
{
    Page = batch.Page, PageSize = batch.PageSize,
    PluginSyncStatuses = batch.PluginInfos.Select((info, i) => store.SyncStatusByInfo(info, i < batch.LocalIds.Count ? batch.LocalIds[i] : 0)).ToList()
});
plugins.MapPost("/GetPluginSyncStatusBatchByGuid", (PluginGuidBatchDTO batch) => new PluginSyncStatusBatchDTO
{
    Page = batch.Page, PageSize = batch.PageSize,
    PluginSyncStatuses = batch.PluginGuids.Select(store.SyncStatusByGuid).ToList()
});
plugins.MapPost("/UploadPlugin", (PluginDTO plugin) => store.Upload(plugin));
plugins.MapPost("/PatchPlugin", (PluginDTO plugin) =>
    store.Patch(plugin, uniqueIdsOnly: false) is { } state ? Results.Ok(state) : Results.Text("Plugin not found", statusCode: 400));
plugins.MapPost("/PatchPluginParameterUniqueIds", (PluginDTO plugin) =>
    store.Patch(plugin, uniqueIdsOnly: true) is { } state ? Results.Ok(state) : Results.Text("Plugin not found", statusCode: 400));

var profiles = app.MapGroup("/Profiles").AddEndpointFilter(Gate);
profiles.MapPost("/GetProfile", ([FromBody] int id) =>
    store.GetProfile(id) is { } profile ? Results.Ok(profile) : Results.Text("Profile not found", statusCode: 404));
profiles.MapPost("/ReportProfile", ([FromBody] int id, HttpContext context) =>
    store.ReportProfile(id, (string)context.Items["UserId"]!) ? Results.Ok() : Results.Text("Profile not found", statusCode: 404));

// The client matches "Plugin metadata not found" in a 400 body to park the image for later.
app.MapPost("/Image/UploadImage", (ImageDTO image) =>
    store.UploadImage(image) ? Results.Ok() : Results.Text("Plugin metadata not found", statusCode: 400)).AddEndpointFilter(Gate);
// WebImageService's own HttpClient carries no bearer header, so blob reads are open, by name.
app.MapGet("/Image/GetImage", (string blobName) =>
    store.GetImage(blobName) is { } bytes ? Results.Bytes(bytes, "application/octet-stream") : Results.NotFound());
app.MapGet("/Image/GetBackground", (string blobName) =>
    store.GetBackground(blobName) is { } bytes ? Results.Bytes(bytes, "application/octet-stream") : Results.NotFound());

app.Run();

// An App-Version below the minimum gets the exact 400 body the client looks for; then the bearer
// token must be one this service issued and that has not expired.
async ValueTask<object?> Gate(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
{
    var request = context.HttpContext.Request;
    if (ParseVersion(request.Headers["App-Version"].ToString()) < minAppVersion)
    {
        return Results.Text("App is out of date.", statusCode: 400);
    }
    var authorization = request.Headers.Authorization.ToString();
    var userId = authorization.StartsWith("Bearer ") ? store.UserOfAccessToken(authorization["Bearer ".Length..].Trim()) : null;
    if (userId == null)
    {
        return Results.Unauthorized();
    }
    context.HttpContext.Items["UserId"] = userId;
    return await next(context);
}

// "1.2" and "1.2.0" compare equal; anything after the leading digits and dots ("-beta") is ignored.
static Version ParseVersion(string? text)
{
    var parts = new string((text ?? "").TakeWhile(c => char.IsDigit(c) || c == '.').ToArray())
        .Split('.', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).Concat(new[] { 0, 0, 0, 0 }).Take(4).ToArray();
    return new Version(parts[0], parts[1], parts[2], parts[3]);
}

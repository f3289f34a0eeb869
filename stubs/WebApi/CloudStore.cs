// Stand-in for the product's web service (its user store, plug-in database, profile store and
// image blobs): everything is kept in memory and answered from what was registered, uploaded or
// given at start. One lock guards it all.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using NODE.Core.Enums;
using NODE.Core.Models;
using NODE.Core.Models.Authentication;
using NODE.Core.Models.Web.DTO;
using WebProfile = NODE.Core.Models.Web.Profile;

namespace NODE.Stubs.WebApi;

public class CloudStore
{
    /// <summary>A little above the client's own 55 minutes, so its refresh comes first.</summary>
    public static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromMinutes(60);
    /// <summary>A little above the client's own 13 days.</summary>
    public static readonly TimeSpan RefreshTokenLifetime = TimeSpan.FromDays(14);

    private readonly object _lock = new();
    private readonly Dictionary<string, ApplicationUser> _usersByEmail = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _passwords = new();
    private readonly Dictionary<string, (string UserId, DateTime ExpiresAt)> _accessTokens = new();
    private readonly Dictionary<string, UserRefreshToken> _refreshTokens = new();
    private readonly List<CloudPlugin> _plugins = new();
    private readonly List<GivenProfile> _profiles = new();
    private readonly Dictionary<string, byte[]> _images = new();
    private readonly Dictionary<string, byte[]> _backgrounds = new();
    private readonly List<(int ProfileId, string UserId, DateTime At)> _reports = new();
    private int _imageCount;

    public class CloudPlugin
    {
        public int Id { get; set; }
        public Guid StateGuid { get; set; }
        public PluginDTO Plugin { get; set; }
        public SyncStatusEnum Status { get; set; }
        public int? DefaultProfileId { get; set; }
        public string? ImageBlobName { get; set; }
        public string? BackgroundBlobName { get; set; }
        public DateTime LastUpdatedAt { get; set; }
    }

    public record GivenProfile(ExportedProfile Exported, WebProfile Profile, string? BackgroundBlobName);

    #region Accounts

    public LoginResponse? Register(RegisterModel model)
    {
        lock (_lock)
        {
            if (string.IsNullOrEmpty(model.Email) || _usersByEmail.ContainsKey(model.Email)) return null;
            var user = new ApplicationUser
            {
                Id = Guid.NewGuid().ToString(),
                Email = model.Email,
                UserName = model.Email,
                SubscribeToNewsLetter = model.SubscribeToNewsLetter,
                CustomerType = model.CustomerType,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
            _usersByEmail[model.Email] = user;
            _passwords[user.Id] = model.Password;
            return IssueTokens(user.Id);
        }
    }

    public LoginResponse? Login(LoginModel model)
    {
        lock (_lock)
        {
            if (model.Email == null || !_usersByEmail.TryGetValue(model.Email, out var user)) return null;
            if (_passwords[user.Id] != model.Password) return null;
            return IssueTokens(user.Id);
        }
    }

    /// <summary>The refresh token is used up: a new pair replaces it.</summary>
    public LoginResponse? Refresh(RefreshTokenRequest request)
    {
        lock (_lock)
        {
            if (request.UserId == null || !_refreshTokens.TryGetValue(request.UserId, out var stored)) return null;
            if (stored.Token != request.RefreshToken || stored.ExpiresAt <= DateTime.UtcNow) return null;
            return IssueTokens(request.UserId);
        }
    }

    /// <summary>The user id an unexpired access token was issued to, or null.</summary>
    public string? UserOfAccessToken(string token)
    {
        lock (_lock)
        {
            return _accessTokens.TryGetValue(token, out var entry) && entry.ExpiresAt > DateTime.UtcNow ? entry.UserId : null;
        }
    }

    private LoginResponse IssueTokens(string userId)
    {
        var accessToken = NewToken();
        var refreshToken = NewToken();
        _accessTokens[accessToken] = (userId, DateTime.UtcNow + AccessTokenLifetime);
        _refreshTokens[userId] = new UserRefreshToken { UserId = userId, Token = refreshToken, ExpiresAt = DateTime.UtcNow + RefreshTokenLifetime };
        // Roles are granted by the real service's staff; a user registered here has none.
        return new LoginResponse { AccessToken = accessToken, RefreshToken = refreshToken, Roles = new List<string>(), UserId = userId };
    }

    private static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    #endregion

    #region Given profiles and backgrounds

    /// <summary>
    /// Reads every *.json in the folder as a profile exported by the program (ExportedProfile); an
    /// image beside it with the same base name (.png, .jpg, .jpeg) is its background.
    /// </summary>
    public void LoadGivenProfiles(string folder)
    {
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
        foreach (var file in Directory.GetFiles(folder, "*.json").Order())
        {
            var exported = JsonSerializer.Deserialize<ExportedProfile>(File.ReadAllText(file), options)
                ?? throw new InvalidDataException($"{file}: not an exported profile");
            var id = _profiles.Count + 1;
            string? backgroundBlob = null;
            var background = new[] { ".png", ".jpg", ".jpeg" }
                .Select(ext => Path.ChangeExtension(file, ext)).FirstOrDefault(File.Exists);
            if (background != null)
            {
                backgroundBlob = $"background-{id}";
                _backgrounds[backgroundBlob] = File.ReadAllBytes(background);
            }
            var profile = new WebProfile { Id = id, Name = exported.ProfileName, Version = 1, Pages = exported.Pages };
            _profiles.Add(new GivenProfile(exported, profile, backgroundBlob));
            Console.WriteLine($"Given profile {id} '{exported.ProfileName}' for {exported.PluginVendor} {exported.PluginName} ({exported.PluginFormat}){(backgroundBlob != null ? " with background" : "")}");
        }
    }

    public WebProfile? GetProfile(int id)
    {
        lock (_lock) return _profiles.FirstOrDefault(p => p.Profile.Id == id)?.Profile;
    }

    public bool ReportProfile(int id, string userId)
    {
        lock (_lock)
        {
            if (_profiles.All(p => p.Profile.Id != id)) return false;
            _reports.Add((id, userId, DateTime.UtcNow));
            Console.WriteLine($"Profile {id} reported by user {userId} ({_reports.Count(r => r.ProfileId == id)} report(s) on it)");
            return true;
        }
    }

    #endregion

    #region Plug-ins

    /// <summary>
    /// Stores a new plug-in as Pending (queued for profiling). An identity already held is not
    /// stored twice; its state is returned.
    /// </summary>
    public MetaDataStateDTO Upload(PluginDTO dto)
    {
        lock (_lock)
        {
            var plugin = Find(dto.Name, dto.Vendor, dto.Version, dto.BundleName, dto.PluginFormat);
            if (plugin == null)
            {
                plugin = new CloudPlugin
                {
                    Id = _plugins.Count + 1,
                    StateGuid = Guid.NewGuid(),
                    Plugin = dto,
                    Status = SyncStatusEnum.Pending,
                    LastUpdatedAt = DateTime.UtcNow
                };
                _plugins.Add(plugin);
                Console.WriteLine($"Plug-in {plugin.Id} uploaded: {dto.Vendor} {dto.Name} {dto.Version} ({dto.PluginFormat}), {dto.Parameters.Count} parameters");
            }
            return State(plugin);
        }
    }

    /// <summary>Replaces the parameters of a held plug-in; null when the plug-in is unknown.</summary>
    public MetaDataStateDTO? Patch(PluginDTO dto, bool uniqueIdsOnly)
    {
        lock (_lock)
        {
            var plugin = Find(dto.Name, dto.Vendor, dto.Version, dto.BundleName, dto.PluginFormat);
            if (plugin == null) return null;
            if (uniqueIdsOnly)
            {
                foreach (var parameter in plugin.Plugin.Parameters)
                {
                    var patched = dto.Parameters.FirstOrDefault(p => p.Index == parameter.Index && p.Name == parameter.Name);
                    if (patched != null) parameter.UniqueId = patched.UniqueId;
                }
            }
            else
            {
                plugin.Plugin = dto;
            }
            plugin.LastUpdatedAt = DateTime.UtcNow;
            return State(plugin);
        }
    }

    /// <summary>Stores a screenshot as the plug-in's image; false when no such plug-in is held.</summary>
    public bool UploadImage(ImageDTO image)
    {
        lock (_lock)
        {
            var plugin = _plugins.FirstOrDefault(p => p.Plugin.Name == image.PluginName && p.Plugin.Vendor == image.PluginVendor
                && p.Plugin.Version == image.PluginVersion && p.Plugin.BundleName == image.BundleName);
            if (plugin == null || image.ImageData == null || image.ImageData.Length == 0) return false;
            var blobName = $"image-{plugin.Id}-{++_imageCount}";
            _images[blobName] = image.ImageData;
            plugin.ImageBlobName = blobName;
            plugin.LastUpdatedAt = DateTime.UtcNow;
            Console.WriteLine($"Image {blobName} ({image.ImageData.Length} bytes) stored for plug-in {plugin.Id}");
            return true;
        }
    }

    public byte[]? GetImage(string blobName)
    {
        lock (_lock) return _images.GetValueOrDefault(blobName);
    }

    public byte[]? GetBackground(string blobName)
    {
        lock (_lock) return _backgrounds.GetValueOrDefault(blobName);
    }

    public MetaDataDTO MetaDataById(int pluginId)
    {
        lock (_lock) return MetaData(_plugins.FirstOrDefault(p => p.Id == pluginId), pluginId);
    }

    public MetaDataDTO MetaDataByInfo(PluginInfoDTO info)
    {
        lock (_lock) return MetaData(Find(info.Name, info.Vendor, info.Version, info.BundleName, info.PluginFormat), 0);
    }

    public MetaDataStateDTO? StateByGuid(Guid guid)
    {
        lock (_lock)
        {
            var plugin = _plugins.FirstOrDefault(p => p.StateGuid == guid);
            return plugin == null ? null : State(Process(plugin));
        }
    }

    public PluginSyncStatusDTO SyncStatusById(int pluginId)
    {
        lock (_lock) return SyncStatus(_plugins.FirstOrDefault(p => p.Id == pluginId), 0, null, pluginId);
    }

    public PluginSyncStatusDTO SyncStatusByInfo(PluginInfoDTO info, int localId)
    {
        lock (_lock) return SyncStatus(Find(info.Name, info.Vendor, info.Version, info.BundleName, info.PluginFormat), localId, null, 0);
    }

    public PluginSyncStatusDTO SyncStatusByGuid(Guid guid)
    {
        lock (_lock) return SyncStatus(_plugins.FirstOrDefault(p => p.StateGuid == guid), 0, guid, 0);
    }

    private CloudPlugin? Find(string name, string vendor, string version, string? bundleName, PluginFormat format) =>
        _plugins.FirstOrDefault(p => p.Plugin.Name == name && p.Plugin.Vendor == vendor && p.Plugin.Version == version
            && p.Plugin.BundleName == bundleName && p.Plugin.PluginFormat == format);

    /// <summary>
    /// Stands in for the service's profiling job: a Pending plug-in is finished the first time its
    /// state is asked for after the upload. It gets the given profile (and its background) made
    /// for the same plug-in name, vendor and format, if there is one, and becomes FullySynced,
    /// the state the program shows as finished.
    /// </summary>
    private CloudPlugin Process(CloudPlugin plugin)
    {
        if (plugin.Status != SyncStatusEnum.Pending) return plugin;
        var given = _profiles.FirstOrDefault(g => g.Exported.PluginName == plugin.Plugin.Name
            && g.Exported.PluginVendor == plugin.Plugin.Vendor && g.Exported.PluginFormat == plugin.Plugin.PluginFormat);
        if (given != null)
        {
            plugin.DefaultProfileId = given.Profile.Id;
            plugin.BackgroundBlobName = given.BackgroundBlobName;
        }
        plugin.Status = SyncStatusEnum.FullySynced;
        plugin.LastUpdatedAt = DateTime.UtcNow;
        Console.WriteLine($"Plug-in {plugin.Id} processed: {(given != null ? $"profile {given.Profile.Id}" : "no profile given")}");
        return plugin;
    }

    private static MetaDataStateDTO State(CloudPlugin plugin) =>
        new() { Guid = plugin.StateGuid, PluginId = plugin.Id, Status = plugin.Status };

    /// <summary>A plug-in not held answers NotSynced.</summary>
    private MetaDataDTO MetaData(CloudPlugin? plugin, int askedId)
    {
        if (plugin == null) return new MetaDataDTO { Status = SyncStatusEnum.NotSynced, PluginId = askedId };
        Process(plugin);
        return new MetaDataDTO
        {
            Status = plugin.Status,
            PluginId = plugin.Id,
            DefaultProfileId = plugin.DefaultProfileId,
            ImageBlobName = plugin.ImageBlobName,
            BackgroundBlobName = plugin.BackgroundBlobName,
            // The service's own category, colours and short parameter names are its staff's
            // work; none is held here, so they stay null and the client keeps its own.
            ParameterCount = plugin.Plugin.Parameters.Count
        };
    }

    /// <summary>A plug-in not held answers NotInCloud.</summary>
    private PluginSyncStatusDTO SyncStatus(CloudPlugin? plugin, int localId, Guid? askedGuid, int askedId)
    {
        if (plugin == null)
        {
            return new PluginSyncStatusDTO { LocalId = localId, SyncStateGuid = askedGuid, PluginId = askedId, SyncStatus = SyncStatusEnum.NotInCloud };
        }
        Process(plugin);
        return new PluginSyncStatusDTO
        {
            LocalId = localId,
            SyncStateGuid = plugin.StateGuid,
            PluginId = plugin.Id,
            SyncStatus = plugin.Status,
            // Parameters uploaded without their unique ids ask the client for the unique-id patch.
            NeedsPatching = plugin.Plugin.Parameters.Any(p => string.IsNullOrEmpty(p.UniqueId)),
            LastUpdatedAt = plugin.LastUpdatedAt
        };
    }

    #endregion
}

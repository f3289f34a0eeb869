namespace NODE.Infrastructure.Services
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::NODE.Infrastructure.Services.Settings))]
    public partial class SettingsContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}

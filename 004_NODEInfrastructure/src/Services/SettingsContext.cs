namespace NODE.Infrastructure.Services
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Settings))]
    public partial class SettingsContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}

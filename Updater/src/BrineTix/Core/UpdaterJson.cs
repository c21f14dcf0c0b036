namespace BrineTix.Core
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(IncludeFields = true, WriteIndented = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BrineTix.Core.PcPlan))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BrineTix.Core.PcJournal))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BrineTix.Core.PcResult))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BrineTix.Core.PcHashCache))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::BrineTix.Core.PcManifest))]
    public partial class UpdaterJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
    }
}

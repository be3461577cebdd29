namespace DesktopApp
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using System.Runtime.Serialization;

    // The plugin API types that Config.cs names, in the same generated form.

    /// <summary>
    /// Which extension a language-detector request goes to
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.18.2.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public class ExtensionRequest
    {
        [JsonProperty("engine", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public ExtensionEngine? Engine { get; set; }
    }

    /// <summary>
    /// One text of a language-detector request
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.18.2.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public class DetectLanguageRequestEntry
    {
        [JsonProperty("id", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public string Id { get; set; }

        [JsonProperty("text", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public string Text { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.18.2.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public enum ExtensionEngine {

        [EnumMember(Value = @"languageDetector")]
        LanguageDetector = 0,

        [EnumMember(Value = @"transliterator")]
        Transliterator = 1
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.18.2.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public class View
    {
        [JsonProperty("contentType", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public string ContentType { get; set; }
    }
}

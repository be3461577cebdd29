namespace DesktopApp
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using System.Collections.Generic;
    
    
    /// <summary>
    /// Configuration class of all the plugins
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.18.2.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public class Config
    {
        
        [JsonProperty("extensions", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<Extension> Extensions { get; set; }
        
        [JsonProperty("languages", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore, ItemConverterType=typeof(StringEnumConverter))]
        public System.Collections.Generic.ICollection<Languages> Languages { get; set; }
    }
    
    /// <summary>
    /// Request and array of strings to be processed by the language detector plugin
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.18.2.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public class DetectLanguageRequest
    {
        [JsonProperty("extension", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public ExtensionRequest Extension { get; set; }
        
        [JsonProperty("texts", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<DetectLanguageRequestEntry> Texts { get; set; }
    }
    
    /// <summary>
    /// The detected language result
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.18.2.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public class DetectedLanguage
    {
        
        [JsonProperty("language", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public DetectedLanguageLanguage? Language { get; set; }
        
        [JsonProperty("score", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public double? Score { get; set; }
    }
    
    /// <summary>
    /// Extension configuration
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.18.2.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public class Extension
    {
        
        [JsonProperty("engine", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public ExtensionEngine? Engine { get; set; }
        
        [JsonProperty("languages", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore, ItemConverterType=typeof(StringEnumConverter))]
        public System.Collections.Generic.ICollection<Languages2> Languages { get; set; }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.18.2.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public class ModelAndView
    {
        
        [JsonProperty("empty", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public bool? Empty { get; set; }
        
        [JsonProperty("model", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public object Model { get; set; }
        
        [JsonProperty("modelMap", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public System.Collections.Generic.IDictionary<string, object> ModelMap { get; set; }
        
        [JsonProperty("reference", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public bool? Reference { get; set; }
        
        [JsonProperty("view", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public View View { get; set; }
        
        [JsonProperty("viewName", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public string ViewName { get; set; }
    }
    
    /// <summary>
    /// The transliteration result object
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("NJsonSchema", "13.18.2.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public class TransliterationResponse
    {
        
        [JsonProperty("text", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public string Text { get; set; }
        
        [JsonProperty("transliteration", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public string Transliteration { get; set; }
        
        [JsonProperty("vowels", Required=Required.Default, NullValueHandling=NullValueHandling.Ignore)]
        public string Vowels { get; set; }
    }
}

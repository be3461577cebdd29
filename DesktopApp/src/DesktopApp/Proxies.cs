using System.CodeDom.Compiler;
using System.Runtime.Serialization;

namespace DesktopApp
{
    [GeneratedCode("NJsonSchema", "13.18.2.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public enum Languages {

        [EnumMember(Value = @"en")]
        En = 0,
        
        [EnumMember(Value = @"fr")]
        Fr = 1,
        
        [EnumMember(Value = @"es")]
        Es = 2,
        
        [EnumMember(Value = @"it")]
        It = 3,
        
        [EnumMember(Value = @"nl")]
        Nl = 4,
        
        [EnumMember(Value = @"pl")]
        Pl = 5,
        
        [EnumMember(Value = @"pt")]
        Pt = 6,
        
        [EnumMember(Value = @"ro")]
        Ro = 7,
        
        [EnumMember(Value = @"de")]
        De = 8,
        
        [EnumMember(Value = @"ar")]
        Ar = 9,
        
        [EnumMember(Value = @"ja")]
        Ja = 10,
        
        [EnumMember(Value = @"he")]
        He = 11,
        
        [EnumMember(Value = @"zh")]
        Zh = 12,
        
        [EnumMember(Value = @"ru")]
        Ru = 13,
        
        [EnumMember(Value = @"tr")]
        Tr = 14,

        [EnumMember(Value = @"sv")]
        Sv = 15,

        [EnumMember(Value = @"uk")]
        Uk = 16,

        [EnumMember(Value = @"ko")]
        Ko = 17,

        [EnumMember(Value = @"id")]
        Id = 18,

        [EnumMember(Value = @"el")]
        El = 19,

        [EnumMember(Value = @"cs")]
        Cs = 20,

        [EnumMember(Value = @"sl")]
        Sl = 21,

        [EnumMember(Value = @"sk")]
        Sk = 22,

        [EnumMember(Value = @"hu")]
        Hu = 23,

        [EnumMember(Value = @"da")]
        Da = 24,

        [EnumMember(Value = @"th")]
        Th = 25,

        [EnumMember(Value = @"hi")]
        Hi = 26,

        [EnumMember(Value = @"fa")]
        Fa = 27,

        [EnumMember(Value = @"nb")]
        Nb = 28
    }

    [GeneratedCode("NJsonSchema", "13.18.2.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public enum DetectedLanguageLanguage {

        [EnumMember(Value = @"en")]
        En = 0,
        
        [EnumMember(Value = @"fr")]
        Fr = 1,
        
        [EnumMember(Value = @"es")]
        Es = 2,
        
        [EnumMember(Value = @"it")]
        It = 3,
        
        [EnumMember(Value = @"nl")]
        Nl = 4,
        
        [EnumMember(Value = @"pl")]
        Pl = 5,
        
        [EnumMember(Value = @"pt")]
        Pt = 6,
        
        [EnumMember(Value = @"ro")]
        Ro = 7,
        
        [EnumMember(Value = @"de")]
        De = 8,
        
        [EnumMember(Value = @"ar")]
        Ar = 9,
        
        [EnumMember(Value = @"ja")]
        Ja = 10,

        [EnumMember(Value = @"he")]
        He = 11,
        
        [EnumMember(Value = @"zh")]
        Zh = 12,
        
        [EnumMember(Value = @"ru")]
        Ru = 13,

        [EnumMember(Value = @"tr")]
        Tr = 14,

        [EnumMember(Value = @"sv")]
        Sv = 15,

        [EnumMember(Value = @"uk")]
        Uk = 16,

        [EnumMember(Value = @"ko")]
        Ko = 17,

        [EnumMember(Value = @"id")]
        Id = 18,

        [EnumMember(Value = @"el")]
        El = 19,

        [EnumMember(Value = @"cs")]
        Cs = 20,

        [EnumMember(Value = @"sl")]
        Sl = 21,

        [EnumMember(Value = @"sk")]
        Sk = 22,

        [EnumMember(Value = @"hu")]
        Hu = 23,

        [EnumMember(Value = @"da")]
        Da = 24,

        [EnumMember(Value = @"th")]
        Th = 25,

        [EnumMember(Value = @"hi")]
        Hi = 26,

        [EnumMember(Value = @"fa")]
        Fa = 27,

        [EnumMember(Value = @"nb")]
        Nb = 28
    }

    [GeneratedCode("NJsonSchema", "13.18.2.0 (NJsonSchema v10.8.0.0 (Newtonsoft.Json v11.0.0.0))")]
    public enum Languages2 {

        [EnumMember(Value = @"en")]
        En = 0,
        
        [EnumMember(Value = @"fr")]
        Fr = 1,
        
        [EnumMember(Value = @"es")]
        Es = 2,
        
        [EnumMember(Value = @"it")]
        It = 3,
        
        [EnumMember(Value = @"nl")]
        Nl = 4,
        
        [EnumMember(Value = @"pl")]
        Pl = 5,
        
        [EnumMember(Value = @"pt")]
        Pt = 6,
        
        [EnumMember(Value = @"ro")]
        Ro = 7,
        
        [EnumMember(Value = @"de")]
        De = 8,
        
        [EnumMember(Value = @"ar")]
        Ar = 9,
        
        [EnumMember(Value = @"ja")]
        Ja = 10,

        [EnumMember(Value = @"he")]
        He = 11,
        
        [EnumMember(Value = @"zh")]
        Zh = 12,
        
        [EnumMember(Value = @"ru")]
        Ru = 13,

        [EnumMember(Value = @"tr")]
        Tr = 14,

        [EnumMember(Value = @"sv")]
        Sv = 15,

        [EnumMember(Value = @"uk")]
        Uk = 16,

        [EnumMember(Value = @"ko")]
        Ko = 17,

        [EnumMember(Value = @"id")]
        Id = 18,

        [EnumMember(Value = @"el")]
        El = 19,

        [EnumMember(Value = @"cs")]
        Cs = 20,

        [EnumMember(Value = @"sl")]
        Sl = 21,

        [EnumMember(Value = @"sk")]
        Sk = 22,

        [EnumMember(Value = @"hu")]
        Hu = 23,

        [EnumMember(Value = @"da")]
        Da = 24,

        [EnumMember(Value = @"th")]
        Th = 25,

        [EnumMember(Value = @"hi")]
        Hi = 26,

        [EnumMember(Value = @"fa")]
        Fa = 27,

        [EnumMember(Value = @"nb")]
        Nb = 28
    }
}

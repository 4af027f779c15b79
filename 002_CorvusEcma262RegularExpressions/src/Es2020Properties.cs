/*
 * Keeps three space-separated lists of ES2020's property names and values and turns them into
 * ordinal hash sets with span lookups, so Has can test a slice of a \p{...} body without
 * allocating a string. A body without = is looked up among lone general categories and binary
 * properties; one with = picks the list by the property name before it, general categories for gc
 * and scripts for sc or scx. A script name alone, or a binary property given a value, is not
 * accepted.
 */
namespace Corvus.Ecma262.RegularExpressions;

/// <summary>
/// The property names and values of ECMAScript 2020's tables, so that edition refuses a \p{...}
/// name added later even where the Unicode tables know it. Which kind a name is, and so which form
/// it may take, the tables decide; this only says whether ES2020 knew it.
/// </summary>
internal static class Es2020Properties
{
    /// <summary>
    /// Names and aliases are single tokens split on spaces, so each line must end in a space before
    /// the next begins; case counts, as lookups are ordinal.
    /// </summary>
    private const string Categories =
        "Cased_Letter LC Close_Punctuation Pe Connector_Punctuation Pc Control Cc cntrl " +
        "Currency_Symbol Sc Dash_Punctuation Pd Decimal_Number Nd digit Enclosing_Mark Me " +
        "Final_Punctuation Pf Format Cf Initial_Punctuation Pi Letter L Letter_Number Nl " +
        "Line_Separator Zl Lowercase_Letter Ll Mark M Combining_Mark Math_Symbol Sm Modifier_Letter " +
        "Lm Modifier_Symbol Sk Nonspacing_Mark Mn Number N Open_Punctuation Ps Other C Other_Letter " +
        "Lo Other_Number No Other_Punctuation Po Other_Symbol So Paragraph_Separator Zp Private_Use " +
        "Co Punctuation P punct Separator Z Space_Separator Zs Spacing_Mark Mc Surrogate Cs Symbol " +
        "S Titlecase_Letter Lt Unassigned Cn Uppercase_Letter Lu";

    /// <summary>
    /// Binary properties are accepted only alone, never after a property name and =.
    /// </summary>
    private const string Binary =
        "ASCII ASCII_Hex_Digit AHex Alphabetic Alpha Any Assigned Bidi_Control Bidi_C Bidi_Mirrored " +
        "Bidi_M Case_Ignorable CI Cased Changes_When_Casefolded CWCF Changes_When_Casemapped CWCM " +
        "Changes_When_Lowercased CWL Changes_When_NFKC_Casefolded CWKCF Changes_When_Titlecased CWT " +
        "Changes_When_Uppercased CWU Dash Default_Ignorable_Code_Point DI Deprecated Dep Diacritic " +
        "Dia Emoji Emoji_Component Emoji_Modifier Emoji_Modifier_Base Emoji_Presentation Extender " +
        "Ext Grapheme_Base Gr_Base Grapheme_Extend Gr_Ext Hex_Digit Hex IDS_Binary_Operator IDSB " +
        "IDS_Trinary_Operator IDST ID_Continue IDC ID_Start IDS Ideographic Ideo Join_Control " +
        "Join_C Logical_Order_Exception LOE Lowercase Lower Math Noncharacter_Code_Point NChar " +
        "Pattern_Syntax Pat_Syn Pattern_White_Space Pat_WS Quotation_Mark QMark Radical " +
        "Regional_Indicator RI Sentence_Terminal STerm Soft_Dotted SD Terminal_Punctuation Term " +
        "Unified_Ideograph UIdeo Uppercase Upper Variation_Selector VS White_Space space " +
        "XID_Continue XIDC XID_Start XIDS Extended_Pictographic";

    /// <summary>
    /// Script values serve both Script and Script_Extensions; alone, a script name such as Latin is
    /// not found, since it is in neither lone list.
    /// </summary>
    private const string Scripts =
        "Adlam Adlm Ahom Anatolian_Hieroglyphs Hluw Arabic Arab Armenian Armn Avestan Avst Balinese " +
        "Bali Bamum Bamu Bassa_Vah Bass Batak Batk Bengali Beng Bhaiksuki Bhks Bopomofo Bopo Brahmi " +
        "Brah Braille Brai Buginese Bugi Buhid Buhd Canadian_Aboriginal Cans Carian Cari " +
        "Caucasian_Albanian Aghb Chakma Cakm Cham Cherokee Cher Common Zyyy Coptic Copt Qaac " +
        "Cuneiform Xsux Cypriot Cprt Cyrillic Cyrl Deseret Dsrt Devanagari Deva Duployan Dupl " +
        "Egyptian_Hieroglyphs Egyp Elbasan Elba Ethiopic Ethi Georgian Geor Glagolitic Glag Gothic " +
        "Goth Grantha Gran Greek Grek Gujarati Gujr Gurmukhi Guru Han Hani Hangul Hang Hanunoo Hano " +
        "Hatran Hatr Hebrew Hebr Hiragana Hira Imperial_Aramaic Armi Inherited Zinh Qaai " +
        "Inscriptional_Pahlavi Phli Inscriptional_Parthian Prti Javanese Java Kaithi Kthi Kannada " +
        "Knda Katakana Kana Kayah_Li Kali Kharoshthi Khar Khmer Khmr Khojki Khoj Khudawadi Sind Lao " +
        "Laoo Latin Latn Lepcha Lepc Limbu Limb Linear_A Lina Linear_B Linb Lisu Lycian Lyci Lydian " +
        "Lydi Mahajani Mahj Malayalam Mlym Mandaic Mand Manichaean Mani Marchen Marc Masaram_Gondi " +
        "Gonm Meetei_Mayek Mtei Mende_Kikakui Mend Meroitic_Cursive Merc Meroitic_Hieroglyphs Mero " +
        "Miao Plrd Modi Mongolian Mong Mro Mroo Multani Mult Myanmar Mymr Nabataean Nbat " +
        "New_Tai_Lue Talu Newa Nko Nkoo Nushu Nshu Ogham Ogam Ol_Chiki Olck Old_Hungarian Hung " +
        "Old_Italic Ital Old_North_Arabian Narb Old_Permic Perm Old_Persian Xpeo Old_South_Arabian " +
        "Sarb Old_Turkic Orkh Oriya Orya Osage Osge Osmanya Osma Pahawh_Hmong Hmng Palmyrene Palm " +
        "Pau_Cin_Hau Pauc Phags_Pa Phag Phoenician Phnx Psalter_Pahlavi Phlp Rejang Rjng Runic Runr " +
        "Samaritan Samr Saurashtra Saur Sharada Shrd Shavian Shaw Siddham Sidd SignWriting Sgnw " +
        "Sinhala Sinh Sora_Sompeng Sora Soyombo Soyo Sundanese Sund Syloti_Nagri Sylo Syriac Syrc " +
        "Tagalog Tglg Tagbanwa Tagb Tai_Le Tale Tai_Tham Lana Tai_Viet Tavt Takri Takr Tamil Taml " +
        "Tangut Tang Telugu Telu Thaana Thaa Thai Tibetan Tibt Tifinagh Tfng Tirhuta Tirh Ugaritic " +
        "Ugar Vai Vaii Warang_Citi Wara Yi Yiii Zanabazar_Square Zanb Dogra Dogr Gunjala_Gondi Gong " +
        "Hanifi_Rohingya Rohg Makasar Maka Medefaidrin Medf Old_Sogdian Sogo Sogdian Sogd Elymaic " +
        "Elym Nandinagari Nand Nyiakeng_Puachue_Hmong Hmnp Wancho Wcho";

    /// <summary>
    /// The joining space keeps the last category token, Lu, apart from the first binary one, ASCII;
    /// without it Split would yield LuASCII and lose both.
    /// </summary>
    private static readonly HashSet<string>.AlternateLookup<ReadOnlySpan<char>> Lone = Lookup(Categories + " " + Binary);
    /// <summary>
    /// General_Category= accepts only category values, not binary properties.
    /// </summary>
    private static readonly HashSet<string>.AlternateLookup<ReadOnlySpan<char>> CategoryValues = Lookup(Categories);
    private static readonly HashSet<string>.AlternateLookup<ReadOnlySpan<char>> ScriptValues = Lookup(Scripts);

    /// <summary>Whether ES2020 knew the name: a lone general category or binary property, or a
    /// general category or script after its property name and =.</summary>
    public static bool Has(ReadOnlySpan<char> name)
    {
        // Only the first = splits; the property name before it must match exactly, so a lowercase
        // or padded name falls to the default arm.
        int separator = name.IndexOf('=');
        if (separator < 0)
        {
            return Lone.Contains(name);
        }

        // For sc=Latn the value Latn is looked up among the script names and aliases and found.
        ReadOnlySpan<char> value = name[(separator + 1)..];
        // Matching a span against constant strings compares ordinally, with no string built for
        // the name.
        return name[..separator] switch
        {
            "General_Category" or "gc" => CategoryValues.Contains(value),
            "Script" or "sc" or "Script_Extensions" or "scx" => ScriptValues.Contains(value),
            _ => false,
        };
    }

    /// <summary>
    /// StringComparer.Ordinal supports span lookups, which GetAlternateLookup needs; repeated
    /// tokens collapse into one entry in the set.
    /// </summary>
    private static HashSet<string>.AlternateLookup<ReadOnlySpan<char>> Lookup(string names)
        => new HashSet<string>(names.Split(' '), StringComparer.Ordinal).GetAlternateLookup<ReadOnlySpan<char>>();
}

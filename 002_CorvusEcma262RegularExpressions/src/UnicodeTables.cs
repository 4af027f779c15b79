/*
 * Serves the Unicode data that regular expressions need for one carried version: property and
 * category sets, string properties, tests for group-name characters, and case folding. Each
 * version is a singleton built on first use over generated data, and its sets are stored as
 * compact encoded text that is expanded and cached when first asked for. A property expression is
 * resolved to a tagged code, with the kind in the high bits and an index in the low 16, and
 * Property turns that code into a set. Case folding is built once per mode from encoded mapping
 * runs into classes of code points that fold together. FoldClosure, FoldClasses, Cased and
 * Canonicalize all draw on those classes and runs. The table, category, string-property and
 * folding caches share one lock.
 */
using Corvus.Ecma262.RegularExpressions.Unicode;

namespace Corvus.Ecma262.RegularExpressions;

/// <summary>
/// Sets here are int arrays of inclusive ranges, each a start followed by an end, so a lone code
/// point p is the pair p, p, and the points 65 to 67 plus 71 are 65, 67, 71, 71.
/// </summary>
internal sealed class UnicodeTables
{
    /// <summary>
    /// Kind tags for ResolveName's codes: the kind sits in bit 16 and above, and the index into the
    /// matching name array sits below it, so binary property 5 is 131072 | 5 = 131077; None is -1
    /// and is tested before any masking.
    /// </summary>
    private const int None=(-1), Category=(65536), Binary=(131072);
    private const int Script=(196608), ScriptExtensions=(262144), NoCharacter=(327680);
    /// <summary>
    /// Matched as a string property only when no carried string name equals it, and it then stands
    /// for the union of every carried string property.
    /// </summary>
    private const string RgiEmoji="RGI_Emoji";
    /// <summary>
    /// Digits of the runs' number encoding: a character's index here supplies five data bits in its
    /// low bits, and an index of 32 or more means another digit follows.
    /// </summary>
    private const string Alphabet="0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz+/";
    /// <summary>
    /// One instance per carried version, each created on first read of V13, V17 or V18.
    /// </summary>
    private static UnicodeTables?v13;
    private static UnicodeTables?v17;
    private static UnicodeTables?v18;
    /// <summary>
    /// Expanded range tables indexed by table number, each null until Table first expands it.
    /// </summary>
    private readonly int[][]tables;
    /// <summary>
    /// Gives the encoded text of a table by number; only Table reads it, and Table caches the
    /// result.
    /// </summary>
    private readonly Func<int,string>table;
    /// <summary>
    /// Encoded runs of the simple case folding for the unicode mode, and below them the uppercase
    /// runs for the legacy mode, both decoded by Mapping.
    /// </summary>
    private readonly string simpleFolding;
    private readonly string uppercase;
    /// <summary>
    /// Parallel with categoryTables: the name at index i denotes a mask whose set bits each name
    /// one table number to union.
    /// </summary>
    private readonly string[]categoryNames;
    private readonly int[]categoryTables;
    /// <summary>
    /// binaryNames pairs with binaryTables by index; scriptNames below serves both scriptTables and
    /// scriptExtensionTables with one index.
    /// </summary>
    private readonly string[]binaryNames;
    private readonly int[]binaryTables;
    private readonly string[]scriptNames;
    private readonly int[]scriptTables;
    private readonly int[]scriptExtensionTables;
    /// <summary>
    /// String property names; entry i is described by stringCodePoints(i) and stringSequences(i),
    /// which StringProperty parses once.
    /// </summary>
    private readonly string[]stringNames;
    private readonly Func<int,string>stringCodePoints;
    private readonly Func<int,string>stringSequences;
    /// <summary>
    /// Unions of several category tables, keyed by table mask; single-bit masks are not stored here
    /// because Table already caches them.
    /// </summary>
    private readonly Dictionary<int,int[]>categories=new();
    /// <summary>
    /// Guards tables, categories, stringProperties and both foldings; C# locks are reentrant, so
    /// CategorySet can call Table while holding this lock.
    /// </summary>
    private readonly object sync=new();
    /// <summary>
    /// ID_Start and ID_Continue sets, fetched through Property the first time a code point outside
    /// ASCII is tested.
    /// </summary>
    private int[]?idStart,idContinue;
    private Folding?unicodeFolding,legacyFolding;
    /// <summary>
    /// Decoded runs for Canonicalize, each decoded on the first call that needs it.
    /// </summary>
    private int[]?simpleFoldingRuns,uppercaseRuns;
    /// <summary>
    /// One entry per string name plus a final entry holding the union used for RGI_Emoji; null
    /// until the first StringProperty call that finds a name.
    /// </summary>
    private (int[] Set,int[][] Strings)[]?stringProperties;
    /// <summary>
    /// Case folding for one mode: Points is sorted, Classes[k] is the class of Points[k], with
    /// every member of a class sharing one array, and Set holds every point as a one-point range.
    /// </summary>
    sealed class Folding
    {
        public int[]Points{get;}
        public int[][]Classes{get;}
        public int[]Set{get;}

        public Folding(int[]points,int[][]classes,int[]set)
        {
            Points=points;
            Classes=classes;
            Set=set;
        }
    }

    /// <summary>
    /// tableCount sizes the table cache, so every table number the name arrays refer to must be
    /// below it; V13, V17 and V18 pass 308, 360 and 365.
    /// </summary>
    private UnicodeTables
    (RegexUnicodeVersion version,int tableCount,Func<int,string>table
    ,string simpleFolding,string uppercase
    ,string[]categoryNames,int[]categoryTables
    ,string[]binaryNames,int[]binaryTables
    ,string[]scriptNames,int[]scriptTables,int[]scriptExtensionTables
    ,string[]stringNames,Func<int,string>stringCodePoints,Func<int,string>stringSequences)
    {
        Version=version;
        tables=new int[tableCount][];
        this.table=table;
        this.simpleFolding=simpleFolding;
        this.uppercase=uppercase;
        this.categoryNames=categoryNames;
        this.categoryTables=categoryTables;
        this.binaryNames=binaryNames;
        this.binaryTables=binaryTables;
        this.scriptNames=scriptNames;
        this.scriptTables=scriptTables;
        this.scriptExtensionTables=scriptExtensionTables;
        this.stringNames=stringNames;
        this.stringCodePoints=stringCodePoints;
        this.stringSequences=stringSequences;
    }

    /// <summary>
    /// The ??= builds the instance on the first read and returns the stored one after that; V17 and
    /// V18 follow the same pattern.
    /// </summary>
    public static UnicodeTables V13=>v13??=new UnicodeTables
    (
        RegexUnicodeVersion.V13,308,EcmaRegexUnicodeData13.Table,
        /* simpleFolding */"X2PW20w20km10AMW2016W20X1k12134212E212i12110p70042110vG010aD0022110yC0002011wC0002020+4000qC000sC0002010wC000+C010cD000YD0002030cD000gD010iD0042110qD0002010qD0202010qD0002011oD0022110sD00423704000201040002010400G212G212040022110Z6000n300c12110b801G2170sYL0002010dA000mYL0202010dC000g4000k400821s70e70g1221302080e7060i2012g2010W4011+301GW2018W20M020C0G000z1000p1030V000j101M2110j3000X3020v3000X40102010F0002022b800FW500VW20m1W1219q12110U00C212+2212b1W30fw2b1WcE010WcE050WcE0gP5H0Ya20zaC000xaC000faC001baC000daC000vZC000fYC000cya207g1Xy5022Xy50WAq42160r3020/xE01+22197H085H0A7H087H085H0B6H187H0O7H087H087H081H001r4000J010hWE093j5000J0B1H001f60C1H001X7000F0B1X8001z7000J0f90xrE030/hG000jaG060u10j1FW10J020oPPq10mv1k1W30n102010l/K000jk7000l+K0242110vXL000x/K000/XL000zXL01020202081/ZL00Y32182214020jgUi121JQ21d4C213y121A22110fWb200821402010noo2022213I2110fqo2000/qo2000tqo2000Zqo2000fqo2010bno2000roo2000hno2000Ww100A21302010X3000dqo2000nZb200221h1020wRl2Xzh20XxKPW20bc1d1m20e4Z1m20iz1o1W40j/2VW20WiLVW20WrUX1a20",
        /* uppercase */"X3PX20w10kk10g1MX2016X2000o701k13110nE014312E312i131243100vI000cC022312433503020Y60303000cA030a8024312030403024331030243310m305030005010300050103000501E3100/401G312030005014331a1313G31803021+ZL01030483100+XL000uXL000yXL000bD000zC011xC010rC010tC000+qo2030xC000sqo2010/C010moo2000eqo2010ZD000dD000eqo2000k/K000Yqo2020dD010w/K000hD020jD070k+K020rD010cqo2000rD030qoo2000rD000h4001pD000l4050tD0A0gno2000ano20c50e50h1231303032a80k10j2002h201GX2000/1008X2000X4001/3010z3000p3030/2000j3000H01M3100j5000X5000E000f7010X6020302030q1VX200FX501W1319q1312C3100V01+231n1b1X30fw2g1Wy5022Wy50uN5H0Ya20zcC000xcC000fcC001bcC000dcC000vbC000hYC000aya20m70eWb2030ik70G0mZb20o3q43150t305+23107G085G0A7G087G085G0B6G187G081q4003i5001e6001W8001W7001y7027G087G087G081G010I0A0hYE040I0C1G0E1G030E0D0I0wA0v10X1FX104030hQPr10cw1k1X30203030tYL000nYL0143160302030AY33182314030Cb1XcE010XcE050XcE0peUi131JQ31d4C313y131A23128314030423100W302I31BA3130304231h1030yQ0Xw10Sl2Xzh20XyKPX20jc1d1n20e4Z1n20a+1o1X40j+2VX20WiLVX20YrUX1b20",
        EcmaRegexUnicodeData13.CategoryNames,EcmaRegexUnicodeData13.CategoryTables,EcmaRegexUnicodeData13.BinaryNames,EcmaRegexUnicodeData13.BinaryTables,
        EcmaRegexUnicodeData13.ScriptNames,EcmaRegexUnicodeData13.ScriptTables,EcmaRegexUnicodeData13.ScriptExtensionTables,
        EcmaRegexUnicodeStrings13.Names,EcmaRegexUnicodeStrings13.CodePoints,EcmaRegexUnicodeStrings13.Sequences);

    public static UnicodeTables V17=>v17??=new UnicodeTables
    (
        RegexUnicodeVersion.V17,360,EcmaRegexUnicodeData17.Table,
        /* simpleFolding */"X2PW20w20km10AMW2016W20X1k12134212E212i12110p70042110vG010aD0022110yC0002011wC0002020+4000qC000sC0002010wC000+C010cD000YD0002030cD000gD010iD0042110qD0002010qD0202010qD0002011oD0022110sD00423704000201040002010400G212G212040022110Z6000n300c12110b801G2170sYL0002010dA000mYL0202010dC000g4000k400821s70e70g1221302080e7060i2012g2010W4011+301GW2018W20M020C0G000z1000p1030V000j101M2110j3000X3020v3000X40102010F0002022b800FW500VW20m1W1219q12110U00C212+2212b1W30fw2b1WcE010WcE050WcE0gP5H0Ya20zaC000xaC000faC001baC000daC000vZC000fYC000cya2000206g1Xy5022Xy50WAq42160r3020/xE01+22197H085H0A7H087H085H0B6H187H0O7H087H087H081H001r4000J010hWE093j5000J060daE041H001f6070dZE041H001X7000F0B1X8001z7000J0f90xrE030/hG000jaG060u10j1FW10J020oPPq10mv1l1W30m102010l/K000jk7000l+K0242110vXL000x/K000/XL000zXL01020202081/ZL00Y32182214020jgUi121JQ21d4C213y121A22110fWb200821402010noo2022213I2110fqo2000/qo2000tqo2000Zqo2000fqo2010bno2000roo2000hno2000Ww100E2110X3000dqo2000nZb20022110lso200E2110Zap20O020wRl2Xzh20bwJ020xW1PW20bc1d1m20e4Z1m20y4Ak201Ek2016k2011k20gt1o1W40z4LW20wv2VW20WiLVW20W2Os10doUX1a20",
        /* uppercase */"X3PX20w10kk10g1MX2016X2000o701k13110nE014312E312i131243100vI000cC022312433503020Y60303000cA000Yap2020a8024312030403024331030243310m305030005010300050103000501E3100/401G312030005014331a1313G31803021+ZL01030483100+XL000uXL000yXL000bD000zC011xC010rC010tC000+qo2030xC000sqo2010/C000kso2000moo2000eqo2010ZD000dD000eqo2000k/K000Yqo2020dD010w/K000hD020jD070k+K020rD010cqo2000rD030qoo2000rD000h4001pD000l4050tD0A0gno2000ano20c50e50h1231303032a80k10j2002h201GX2000/1008X2000X4001/3010z3000p3030/2000j3000H01M3100j5000X5000E000f7010X6020302030q1VX200FX501W1319q1312C3100V01+231n1b1X30fw2g1Wy5022Wy50uN5H0Ya20zcC000xcC000fcC001bcC000dcC000vbC000hYC000aya201030k70eWb2030ik70G0mZb20o3q43150t305+23107G085G0A7G087G085G0B6G187G081q4003i5001e6001W8001W7001y7027G087G087G081G010I0A0hYE040I0C1G0E1G030E0D0I0wA0v10X1FX104030hQPr10cw1l1X30103030tYL000nYL0143160302030AY33182314030Cb1XcE010XcE050XcE0peUi131JQ31d4C313y131A23128314030423100W302I31BE3142312E31Q030yQ0Xw10Sl2Xzh20XyKPX20jc1d1n20e4Z1n20x4Al201El2016l2011l20Zu1o1X40z3LX20wv2VX20WiLVX20x1Ot10koUX1b20",
        EcmaRegexUnicodeData17.CategoryNames,EcmaRegexUnicodeData17.CategoryTables,EcmaRegexUnicodeData17.BinaryNames,EcmaRegexUnicodeData17.BinaryTables,
        EcmaRegexUnicodeData17.ScriptNames,EcmaRegexUnicodeData17.ScriptTables,EcmaRegexUnicodeData17.ScriptExtensionTables,
        EcmaRegexUnicodeStrings17.Names,EcmaRegexUnicodeStrings17.CodePoints,EcmaRegexUnicodeStrings17.Sequences);

    public static UnicodeTables V18=>v18??=new UnicodeTables
    (
        RegexUnicodeVersion.V18,365,EcmaRegexUnicodeData18.Table,
        /* simpleFolding */"X2PW20w20km10AMW2016W20X1k12134212E212i12110p70042110vG010aD0022110yC0002011wC0002020+4000qC000sC0002010wC000+C010cD000YD0002030cD000gD010iD0042110qD0002010qD0202010qD0002011oD0022110sD00423704000201040002010400G212G212040022110Z6000n300c12110b801G2170sYL0002010dA000mYL0202010dC000g4000k400821s70e70g1221302080e7060i2012g2010W4011+301GW2018W20M020C0G000z1000p1030V000j101M2110j3000X3020v3000X40102010F0002022b800FW500VW20m1W1219q12110U00C212+2212b1W30fw2b1WcE010WcE050WcE0gP5H0Ya20zaC000xaC000faC001baC000daC000vZC000fYC000cya2000206g1Xy5022Xy50WAq42160r3020/xE01+22197H085H0A7H087H085H0B6H187H0O7H087H087H081H001r4000J010hWE093j5000J060daE041H001f6070dZE041H001X7000F0B1X8001z7000J0f90xrE030/hG000jaG060u10j1FW10J020oPPq10mv1l1W30m102010l/K000jk7000l+K0242110vXL000x/K000/XL000zXL01020202081/ZL00Y32182214020jgUi121JQ21d4C213y121A22110fWb200821402010noo2022213I2110fqo2000/qo2000tqo2000Zqo2000fqo2010bno2000roo2000hno2000Ww100E2110X3000dqo2000nZb20022110lso200E2110Zap2000jso2040jso20I020sR1Z202l2Xzh20bwJ020xW1PW20bc1d1m20e4Z1m20y4Ak201Ek2016k2011k20gt1o1W40z4LW20wv2VW20WiLVW20W2Os10daS82710202423M6213C21M0jhl70gh2X1a20",
        /* uppercase */"X3PX20w10kk10g1MX2016X2000o701k13110nE014312E312i131243100vI000cC022312433503020Y60303000cA000Yap2020a8024312030403024331030243310m305030005010300050103000501E3100/401G312030005014331a1313G31803021+ZL01030483100+XL000uXL000yXL000bD000zC011xC010rC010tC000+qo2030xC000sqo2010/C000kso2000moo2000eqo2010ZD000dD000eqo2000k/K000Yqo2020dD010w/K000hD020jD010iso2040iso2000k+K020rD010cqo2000rD030qoo2000rD000h4001pD000l4050tD0A0gno2000ano20c50e50h1231303032a80k10j2002h201GX2000/1008X2000X4001/3010z3000p3030/2000j3000H01M3100j5000X5000E000f7010X6020302030q1VX200FX501W1319q1312C3100V01+231n1b1X30fw2g1Wy5022Wy50uN5H0Ya20zcC000xcC000fcC001bcC000dcC000vbC000hYC000aya201030k70eWb2030ik70G0mZb20o3q43150t305+23107G085G0A7G087G085G0B6G187G081q4003i5001e6001W8001W7001y7027G087G087G081G010I0A0hYE040I0C1G0E1G030E0D0I0wA0v10X1FX104030hQPr10cw1l1X30103030tYL000nYL0143160302030AY33182314030Cb1XcE010XcE050XcE0peUi131JQ31d4C313y131A23128314030423100W302I31BE3142312E31Q030qQ1Y2060Xw10Sl2Xzh20XyKPX20jc1d1n20e4Z1n20x4Al201El2016l2011l20Zu1o1X40z3LX20wv2VX20WiLVX20x1Ot10jZS83710302433M6313C31Yj2X1b20",
        EcmaRegexUnicodeData18.CategoryNames,EcmaRegexUnicodeData18.CategoryTables,EcmaRegexUnicodeData18.BinaryNames,EcmaRegexUnicodeData18.BinaryTables,
        EcmaRegexUnicodeData18.ScriptNames,EcmaRegexUnicodeData18.ScriptTables,EcmaRegexUnicodeData18.ScriptExtensionTables,
        EcmaRegexUnicodeStrings18.Names,EcmaRegexUnicodeStrings18.CodePoints,EcmaRegexUnicodeStrings18.Sequences);

    public RegexUnicodeVersion Version{get;}

    /// <summary>
    /// Maps the symbolic choices to concrete versions, Default to V17 and Latest to V18; any value
    /// other than the three carried versions throws ArgumentOutOfRangeException.
    /// </summary>
    public static RegexUnicodeVersion Resolve(RegexUnicodeVersion version)=>version switch
    {
        RegexUnicodeVersion.Default=>RegexUnicodeVersion.V17,
        RegexUnicodeVersion.Latest=>RegexUnicodeVersion.V18,
        RegexUnicodeVersion.V13 or RegexUnicodeVersion.V17 or RegexUnicodeVersion.V18=>version,
        _=>throw new ArgumentOutOfRangeException(nameof(version),version,"Not a version of Unicode this library carries."),
    };

    /// <summary>
    /// Resolve has already thrown for unknown values, so the default arm receives only V17.
    /// </summary>
    public static UnicodeTables For(RegexUnicodeVersion version)=>Resolve(version)switch
    {
        RegexUnicodeVersion.V13=>V13,
        RegexUnicodeVersion.V18=>V18,
        _=>V17,
    };

    /// <summary>
    /// Provides whether the name is a string property, together with
    /// the code points and the strings it matches.
    /// </summary>
    public bool StringProperty(ReadOnlySpan<char>name,out int[]set,out int[][]strings)
    {
        set=Array.Empty<int>();
        strings=Array.Empty<int[]>();

        // index is the position of the matching string name; all is set instead when nothing
        // matched and the name is RGI_Emoji.
        int index=StringPropertyIndex(name,out bool all);

        // An unknown name returns false with the empty arrays assigned above, never null.
        if(index<0&&!all)
            return false;

        lock(sync)
        {
            // The first successful lookup parses every string property at once, so later calls
            // only index the cache.
            if(stringProperties is null)
            {
                int n=stringNames.Length;
                // One slot more than there are names, for the union that RGI_Emoji stands for.
                stringProperties=new (int[],int[][])[n+1];

                int[] union=Array.Empty<int>();
                List<int[]>sequences=new();

                for(int i=0;i<n;i++)
                {
                    int[]s=ParseRanges(stringCodePoints(i));
                    int[][]q=ParseSequences(stringSequences(i));

                    stringProperties[i]=(s,q);

                    // The final slot gathers every property's code points and sequences; for
                    // example, sets 65, 66 and 70, 70 unite into 65, 66, 70, 70.
                    union=EcmaRegexUnicode.Union(union,s);
                    sequences.AddRange(q);
                }

                stringProperties[n]=(union,sequences.ToArray());
            }

            // The cached arrays themselves are returned, so every caller shares them.
            var result=stringProperties[all?stringNames.Length:index];
            set=result.Set;
            strings=result.Strings;
            return true;
        }
    }

    /// <summary>
    /// Provides the code points of space-separated hexadecimal ranges.
    /// </summary>
    private static int[]ParseRanges(string text)
    {
        // An empty description is an empty set; splitting it would yield a single empty part that
        // is not a number.
        if(text.Length==0)
            return Array.Empty<int>();

        // Each part is a single hexadecimal point or a start..end range, so 0041..005A 0061
        // becomes 0x41, 0x5A, 0x61, 0x61.
        string[]parts=text.Split(' ');
        int[]set=new int[2*parts.Length];

        for(int i=0;i<parts.Length;i++)
        {
            // An ordinal search for the two dots; without them the part is a single point whose
            // end equals its start.
            int dots=parts[i].IndexOf("..",StringComparison.Ordinal);

            set[2*i]=Convert.ToInt32(dots<0?parts[i]:parts[i].Substring(0,dots),16);
            set[2*i+1]=dots<0?set[2*i]:Convert.ToInt32(parts[i].Substring(dots+2),16);
        }

        return EcmaRegexUnicode.SetOf(set,set.Length);
    }

    /// <summary>
    /// Provides the code points, in hexadecimal, of each alternative
    /// sequence, the alternatives and their members separated by
    /// semicolon and by space.
    /// </summary>
    private static int[][]ParseSequences(string text)
    {
        // Alternatives are split on semicolons and their members on spaces, so 0023 FE0F;1F1E6
        // 1F1E8 gives the sequences 0x23, 0xFE0F and 0x1F1E6, 0x1F1E8.
        string[]alternatives=text.Split(';');
        int[][]result=new int[alternatives.Length][];

        for(int i=0;i<alternatives.Length;i++)
        {
            string[]members=alternatives[i].Split(' ');
            result[i]=new int[members.Length];

            for(int j=0;j<members.Length;j++)
                result[i][j]=Convert.ToInt32(members[j],16);
        }

        return result;
    }

    /// <summary>
    /// True for a carried string name or for RGI_Emoji, the same cases in which StringProperty
    /// returns true, but without parsing any data.
    /// </summary>
    public bool IsStringProperty(ReadOnlySpan<char>name)=>StringPropertyIndex(name,out bool all)>=0|all;

    /// <summary>
    /// Provides whether the expression is a property name or a
    /// category, binary property or script this library carries.
    /// </summary>
    public bool HasProperty(ReadOnlySpan<char>expression)=>ResolveName(expression)!=None;

    /// <summary>
    /// Provides the set a property or category names, or null when the
    /// expression is not one this library carries.
    /// </summary>
    /// <remarks>
    /// Also provides, through <paramref name="categoryTables"/>, the
    /// mask of general categories the set is of.
    /// </remarks>
    public int[]?Property(ReadOnlySpan<char>expression,out int categoryTables)
    {
        // Cleared first, so every kind other than a general category reports a mask of 0.
        categoryTables=0;

        int code=ResolveName(expression);

        if(code==None)
            return null;

        // The low 16 bits index the name's table array and the remaining bits pick the kind; for
        // example, 196613 gives Script with index 5.
        int number=code&0xFFFF;

        return (code&~0xFFFF)switch
        {
            // The assignment both reports the category's table mask to the caller and passes it to
            // CategorySet; the default arm handles ScriptExtensions.
            Category=>CategorySet(categoryTables=this.categoryTables[number]),
            Binary=>Table(binaryTables[number]),
            Script=>Table(scriptTables[number]),
            NoCharacter=>Array.Empty<int>(),
            _=>Table(scriptExtensionTables[number]),
        };
    }

    /// <summary>
    /// Provides whether the code point may begin a group name.
    /// </summary>
    public bool IsNameStart(int c)
    {
        // ASCII is answered directly, so the common case never expands the ID_Start table.
        if(c<128)
            return c is >=( 'a')and<=('z' )or>=( 'A')and<=('Z' )or '$' or '_';

        // With no equals sign, the name is looked up among the category names and then the binary
        // names; the set is kept for later calls.
        idStart??=Property("ID_Start",out _)!;

        return EcmaRegexUnicode.Contains(idStart,c);
    }

    /// <summary>
    /// Provides whether the code point may continue a group name.
    /// </summary>
    public bool IsNamePart(int c)
    {
        if(c<128)
            return c is >=( 'a')and<=('z' )or>=( 'A')and<=('Z' )or>=('0')and<=('9' )or '$' or '_';

        // ZWNJ and ZWJ are accepted before the ID_Continue set is consulted.
        if(c is Ecma262.Unicode.Chars.ZWNJ or Ecma262.Unicode.Chars.ZWJ)
            return true;

        idContinue??=Property("ID_Continue",out _)!;

        return EcmaRegexUnicode.Contains(idContinue,c);
    }

    /// <summary>
    /// Provides the set with the code points every member folds to, and
    /// the code points that fold to a member, added.
    /// </summary>
    public int[]FoldClosure(int[]set,bool unicode)
    {
        // set must be the even-length form of inclusive ranges, which the loop walks two entries
        // at a time.
        Folding folding=GetFolding(unicode);
        // Added code points are stored as one-point ranges of two entries each, and the buffer
        // doubles when full.
        int[]extra=new int[16];
        int extras=0;

        // A work estimate: one unit plus one per eight entries of the set, then one per class
        // member examined; half of the total is charged at the end.
        long cost=1+set.Length/8;

        for(int i=0;i<set.Length;i+=2)
        {
            // The complement of a failed search is the first folding point above the range start,
            // so the loop visits the folding points inside the range in order from there.
            int k=Array.BinarySearch(folding.Points,set[i]);

            if(k<0)
                k=~k;

            for(;k<folding.Points.Length&&folding.Points[k]<=set[i+1];k++)
            {
                cost+=folding.Classes[k].Length;

                foreach(int c in folding.Classes[k])
                {
                    // Members the set already holds are skipped; a member reached from several
                    // points can be appended more than once before the union.
                    if(EcmaRegexUnicode.Contains(set,c))
                        continue;

                    if(extras+2>extra.Length)
                        Array.Resize(ref extra,extra.Length*2);

                    extra[extras++]=c;
                    extra[extras++]=c;
                }
            }
        }

        EcmaRegexUnicode.Spend(cost/2);

        // With nothing added, the same array is returned, not a copy; otherwise the set 65, 65
        // with the class 65, 97 gains extra 97, 97 through the union.
        if(extras==0)
            return set;

        Array.Resize(ref extra,extras);
        return EcmaRegexUnicode.Union(set,extra);
    }

    /// <summary>
    /// Provides, of the code points the set holds, the sets of code
    /// points that fold to one another.
    /// </summary>
    public List<int[]>FoldClasses(int[]set,bool unicode)
    {
        Folding folding=GetFolding(unicode);
        var result=new List<int[]>();
        var done=new HashSet<int>();

        for(int i=0;i<set.Length;i+=2)
        {
            int k=Array.BinarySearch(folding.Points,set[i]);

            if(k<0)
                k=~k;

            for(;k<folding.Points.Length&&folding.Points[k]<=set[i+1];k++)
            {
                EcmaRegexUnicode.Spend(1);

                // The lowest code point of each class identifies it, so
                // the class is offered once only.
                int[]offered=(int[])folding.Classes[k].Clone();
                Array.Sort(offered);

                // The sorted copy leaves the shared class arrays untouched; if the set holds both
                // 65 and 97 of the class 65, 97, the second point finds 65 already in done and
                // adds nothing.
                if(done.Add(offered[0]))
                    result.Add(offered);
            }
        }

        return result;
    }

    /// <summary>
    /// Provides the code points that fold together with another code
    /// point.
    /// </summary>
    public int[]Cased(bool unicode)=>GetFolding(unicode).Set;

    /// <summary>
    /// Provides the code point a code point canonicalizes to.
    /// </summary>
    public int Canonicalize(int c,bool unicode)
    {
        // The unicode mode maps through the simple case folding runs, decoded on the first call; a
        // code point that no run maps is returned unchanged.
        if(unicode)
            return Map(simpleFoldingRuns??=Mapping(simpleFolding),c);

        // In the legacy mode, points beyond the basic plane and points whose uppercase is several
        // code points keep their own value.
        if(c>0xFFFF||EcmaRegexUnicode.Contains(MultipleUppercase,c))
            return c;

        // The legacy mode maps through the uppercase runs, and the rule below can then undo the
        // result; for example, a run taking 383 to 83 is undone and 383 is returned because the
        // result would cross into ASCII.
        int folded=Map(uppercaseRuns??=Mapping(uppercase),c);

        // A mapping from outside the ASCII block into it, or out of the
        // basic plane, leaves the code point as it is.
        return c>=128&&folded<128||folded>0xFFFF?c:folded;
    }

    /// <summary>
    /// Provides, expanded from its runs, one table, read once.
    /// </summary>
    private int[]Table(int number)
    {
        // The whole expansion runs under the lock, so two threads asking for the same table expand
        // it once.
        lock(sync)
        {
            int[]result=tables[number];

            if(result is not null)
                return result;

            // Each range is two numbers: the gap from the point after the previous range to this
            // start, then this end minus this start.
            string text=table(number);
            // Every number takes at least one character, so the text length bounds the entries
            // produced; the array is trimmed afterwards.
            int[]expanded=new int[text.Length];
            int point=0,at=0,start=0;

            while(at<text.Length)
            {
                // With the numbers 65, 2, 3, 0, the first range is 65 to 67 and the next starts at
                // 68 + 3, giving 71 to 71.
                int s=start+Number(text,ref at);
                int e=s+Number(text,ref at);

                expanded[point++]=s;
                expanded[point++]=e;

                // Ranges are coded from the point after the previous end, so they come out
                // ascending and never overlap.
                start=e+1;
            }

            Array.Resize(ref expanded,point);

            tables[number]=expanded;

            return expanded;
        }
    }

    /// <summary>
    /// Provides the next number read from the runs' encoding.
    /// </summary>
    private static int Number(string text,ref int at)
    {
        // Digits are little-endian: the first carries the lowest five bits, and each later digit
        // carries the next five.
        int result=0,shift=0,digit;

        do
        {
            // Digits of 33 and then 2 give 1 from the first, whose index above 31 asks for more,
            // plus 2 shifted left by 5, which is 65.
            digit=Alphabet.IndexOf(text[at++]);
            result|=(digit&31)<<shift;
            shift+=5;
        }
        while(digit>31);

        return result;
    }

    /// <summary>
    /// Returns the index of the last string name equal to the name, or -1; all is true only when no
    /// name matched and the name is RGI_Emoji.
    /// </summary>
    private int StringPropertyIndex(ReadOnlySpan<char>name,out bool all)
    {
        int index=-1;

        for(int i=0;i<stringNames.Length;i++)
        {
            if(name.SequenceEqual(stringNames[i]))
                index=i;
        }

        all=index<0&&name.SequenceEqual(RgiEmoji);
        return index;
    }

    /// <summary>
    /// Provides the index of the name, or -1.
    /// </summary>
    private static int Find(string[]names,ReadOnlySpan<char>name)
    {
        // An ordinal, case-sensitive comparison in which the first equal entry wins; None (-1)
        // means absent.
        for(int i=0;i<names.Length;i++)
        {
            if(name.SequenceEqual(names[i]))
                return i;
        }

        return None;
    }

    /// <summary>
    /// Provides the name resolved to what it denotes, encoded with the
    /// kind of name it is, or no information if it is none.
    /// </summary>
    private int ResolveName(ReadOnlySpan<char>expression)
    {
        // = separates the kind of name from its value.
        int separator=expression.IndexOf('=');

        // A bare name is tried as a general category first and then as a binary property, so a
        // name in both lists resolves to the category.
        if(separator<0)
        {
            int category=Find(categoryNames,expression);

            if(category>=0)
                return Category|category;

            int binary=Find(binaryNames,expression);

            return binary<0?None:Binary|binary;
        }

        // Only the first equals sign splits, so any later one stays in the value and fails to
        // match a name.
        ReadOnlySpan<char>name=expression[..separator];
        ReadOnlySpan<char>value=expression[(separator+1)..];

        // Both the long and the short property name are accepted; any other property name before
        // the equals sign resolves to None.
        if(name.SequenceEqual("General_Category")||name.SequenceEqual("gc"))
        {
            int category=Find(categoryNames,value);

            return category<0?None:Category|category;
        }

        if(name.SequenceEqual("Script")||name.SequenceEqual("sc"))
        {
            int script=Find(scriptNames,value);

            // Hrkt and Katakana_Or_Hiragana, when they are not among the script names, resolve to
            // NoCharacter, which Property answers with an empty set rather than rejecting.
            if(script<0)
                return IsScriptOfNoCharacter(value)?NoCharacter:None;

            return Script|script;
        }

        if(name.SequenceEqual("Script_Extensions")||name.SequenceEqual("scx"))
        {
            // Shares the script names and index with Script and differs only in the kind tag,
            // which selects scriptExtensionTables.
            int script=Find(scriptNames,value);

            if(script<0)
                return IsScriptOfNoCharacter(value)?NoCharacter:None;

            return ScriptExtensions|script;
        }

        return None;
    }

    private static bool IsScriptOfNoCharacter(ReadOnlySpan<char>value)
        =>value.SequenceEqual("Hrkt")||value.SequenceEqual("Katakana_Or_Hiragana");

    /// <summary>
    /// Provides the set of the code points a mask of general categories
    /// contains, unioned once and cached.
    /// </summary>
    private int[]CategorySet(int tables)
    {
        // A mask with one bit set needs no union: 8, binary 1000, is table 3, returned as Table
        // caches it.
        if((tables&(tables-1))==0)
            return Table(TrailingZeros(tables));

        lock(sync)
        {
            // Masks of several bits are unioned once per distinct mask and kept in categories.
            if(categories.TryGetValue(tables,out int[]?result))
                return result;

            int points=0;

            // A first pass sums the tables' lengths so that one array holds all their pairs; rest
            // &= rest - 1 clears the lowest bit each turn, so a mask of 10 visits table 1 and then
            // table 3.
            for(int rest=tables;rest!=0;rest&=rest-1)
                points+=Table(TrailingZeros(rest)).Length;

            int[]all=new int[points];
            int at=0;

            for(int rest=tables;rest!=0;rest&=rest-1)
            {
                int[]part=Table(TrailingZeros(rest));
                Array.Copy(part,0,all,at,part.Length);
                at+=part.Length;
            }

            // The pairs arrive table by table, not in overall order, and EcmaRegexUnicode.SetOf
            // forms the set from them.
            result=EcmaRegexUnicode.SetOf(all,at);
            categories[tables]=result;

            return result;
        }
    }

    /// <summary>
    /// Counts the zero bits below the lowest set bit, which is the table number that bit stands
    /// for; it expects a non-zero argument, so 8 gives 3.
    /// </summary>
    private static int TrailingZeros(int bits)
    {
        int result=0;

        while((bits&1)==0)
        {
            bits>>=1;
            result++;
        }

        return result;
    }

    /// <summary>
    /// Provides the runs of a simple function, each run being its start,
    /// its length, the delta it maps by and the step between the code
    /// points it maps.
    /// </summary>
    private static int[]Mapping(string text)
    {
        // Each run is four numbers of at least one character each, so the text length bounds the
        // output, which is trimmed at the end.
        int[]runs=new int[text.Length];
        int count=0,at=0,afterEnd=0;

        while(at<text.Length)
        {
            // A run's start is a gap after the previous run's end; its length and step are stored
            // minus one, and its delta is zigzag coded.
            int start=afterEnd+Number(text,ref at);
            int length=Number(text,ref at)+1;
            int delta=Number(text,ref at);
            int step=Number(text,ref at)+1;
            afterEnd=start+length;

            // The numbers 65, 25, 64, 0 decode to start 65, length 26, delta 32 and step 1,
            // mapping 65 to 90 onto 97 to 122.
            runs[count++]=start;
            runs[count++]=length;
            // Zigzag decoding: an odd value is a negative delta and an even one positive, so 3
            // gives -1 and 64 gives 32.
            runs[count++]=(delta&1)!=0?-(delta>>1):delta>>1;
            runs[count++]=step;
        }

        Array.Resize(ref runs,count);
        return runs;
    }

    /// <summary>
    /// Provides the code point a function's runs map a code point to,
    /// or the code point itself where they map it to none.
    /// </summary>
    private static int Map(int[]runs,int c)
    {
        // A binary search for the run whose range holds it.
        int low=0,high=runs.Length/4;

        // Relies on runs being ascending and non-overlapping, as Mapping builds them; low and high
        // count runs, not entries.
        while(low<high)
        {
            int middle=(low+high)/2;
            int start=runs[4*middle];

            if(c<start)
                high=middle;
            else if(c>=start+runs[4*middle+1])
                low=middle+1;
            else
            {
                // A run maps only the code points at its steps from
                // its start.
                if((c-start)%runs[4*middle+3]!=0)
                    return c;

                // For a run at 256 of length 3, step 2 and delta 1, the points 256 and 258 map to
                // 257 and 259, while 257 is off-step and returned unchanged above.
                return c+runs[4*middle+2];
            }
        }

        // A point that falls in no run, or any point when runs is empty, maps to itself.
        return c;
    }

    /// <summary>
    /// Provides the case folding of the encoding, the code points that
    /// fold to one another gathered into classes and the code points
    /// that have one folding to them.
    /// </summary>
    private Folding GetFolding(bool unicode)
    {
        lock(sync)
        {
            // Each mode's folding is built once under the lock and kept in its own field.
            Folding?folding=unicode?unicodeFolding:legacyFolding;

            if(folding is not null)
                return folding;

            // Groups code points by the point they fold to; the list under one key is one class.
            var byKey=new Dictionary<int,List<int>>();

            if(unicode)
            {
                int[]runs=Mapping(simpleFolding);

                for(int i=0;i<runs.Length;i+=4)
                {
                    // Each run maps start, start + step and so on below start + length to itself
                    // plus delta; the target joins its own class along with every source.
                    for(int c=runs[i];c<runs[i]+runs[i+1];c+=runs[i+3])
                    {
                        int d=c+runs[i+2];

                        // If one run folds 75 to 107 and another folds 8490 to 107, the list under
                        // 107 becomes 107, 75, 8490, with Add skipping the repeated 107.
                        Add(byKey,d,d);
                        Add(byKey,d,c);
                    }
                }
            }
            else
            {
                // The legacy mode tries every basic-plane point under the same rules as
                // Canonicalize, so each point is added once, under its canonical value.
                int[]runs=Mapping(uppercase);

                for(int c=0;c<=0xFFFF;c++)
                {
                    int key=EcmaRegexUnicode.Contains(MultipleUppercase,c)?c:Map(runs,c);

                    // As in Canonicalize, a mapping from outside ASCII into it, or beyond the
                    // basic plane, falls back to the point itself.
                    if(c>=128&&key<128||key>0xFFFF)
                        key=c;

                    Add(byKey,key,c);
                }
            }

            // Only classes of more than one member are kept.
            int points=0;

            foreach(List<int>list in byKey.Values)
            {
                if(list.Count>1)
                    points+=list.Count;
            }

            int[]keys=new int[points];
            int at=0;

            foreach(List<int>list in byKey.Values)
            {
                if(list.Count>1)
                {
                    list.CopyTo(keys,at);
                    at+=list.Count;
                }
            }

            // keys becomes the sorted list of every point in a kept class, which lets Points be
            // searched by binary search.
            Array.Sort(keys);

            // classes runs parallel to keys: every member of a class gets the same array at its
            // own sorted position.
            int[][]classes=new int[points][];

            foreach(List<int>list in byKey.Values)
            {
                if(list.Count>1)
                {
                    int[]all=list.ToArray();

                    foreach(int key in all)
                        classes[Array.BinarySearch(keys,key)]=all;
                }
            }

            // Each point becomes a one-point range, so the points 65 and 97 give 65, 65, 97, 97
            // before SetOf.
            int[]set=new int[2*points];

            for(int i=0;i<points;i++)
                set[2*i]=set[2*i+1]=keys[i];

            folding=new Folding(keys,classes,EcmaRegexUnicode.SetOf(set,set.Length));

            if(unicode)
                unicodeFolding=folding;
            else
                legacyFolding=folding;

            return folding;
        }
    }

    /// <summary>
    /// Adds the member under the key, creating the list on first use and skipping a member already
    /// present, since the unicode build adds each target once per source.
    /// </summary>
    private static void Add(Dictionary<int,List<int>>byKey,int key,int member)
    {
        if(!byKey.TryGetValue(key,out List<int>?list))
            byKey[key]=new List<int>{member};
        else if(!list.Contains(member))
            list.Add(member);
    }

    /// <summary>
    /// The basic plane code points whose uppercase is more than one code
    /// point, which the legacy canonicalization leaves as they are.
    /// </summary>
    private static readonly int[]MultipleUppercase=
    {
        0xDF,0xDF,0x149,0x149,0x1F0,0x1F0,0x390,0x390,
        0x3B0,0x3B0,0x587,0x587,0x1E96,0x1E9A,0x1F50,0x1F50,
        0x1F52,0x1F52,0x1F54,0x1F54,0x1F56,0x1F56,
        0x1F80,0x1FAF,
        0x1FB2,0x1FB4,0x1FB6,0x1FB7,0x1FBC,0x1FBC,
        0x1FC2,0x1FC4,0x1FC6,0x1FC7,0x1FCC,0x1FCC,
        0x1FD2,0x1FD3,0x1FD6,0x1FD7,0x1FE2,0x1FE4,
        0x1FE6,0x1FE7,0x1FF2,0x1FF4,0x1FF6,0x1FF7,
        0x1FFC,0x1FFC,
        0xFB00,0xFB06,0xFB13,0xFB17,
    };
}

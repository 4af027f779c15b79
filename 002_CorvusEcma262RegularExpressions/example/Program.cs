/*
 * Matches a date pattern with named groups against one sentence, first as a string with Matches,
 * Replace and Split, then as UTF-8 bytes with span captures, a buffer writer and enumerated
 * splits.
 */
using System.Buffers;
using System.Text;
using Corvus.Ecma262.RegularExpressions;

// A date pattern with named groups, matched, replaced and split on UTF-16 and UTF-8 text.
var regex = new Regex(@"(?<year>\d{4})-(?<month>\d{2})-(?<day>\d{2})", "gu");
const string text = "Released 2024-03-15, patched 2024-04-02 ✓";

foreach (Match match in regex.Matches(text))
{
    Console.WriteLine($"match '{match.Value}' at {match.Index}: year {match.Groups["year"].Value}, month {match.Groups[2].Value}, day {match.Groups["day"].Value}");
}

// Named references reorder each date, so 2024-03-15 becomes 15/03/2024.
Console.WriteLine("replace: " + regex.Replace(text, "$<day>/$<month>/$<year>"));
Console.WriteLine("split:   " + string.Join(" | ", new Regex(@",\s*", "u").Split(text)));

byte[] utf8 = Encoding.UTF8.GetBytes(text);
// Holds one capture slot per group plus one, so captures[1] holds the year group.
Span<ValueCapture> captures = stackalloc ValueCapture[regex.GroupCount + 1];
foreach (ValueMatch match in regex.EnumerateMatches(utf8, captures))
{
    // Every date lies in the ASCII text before the check mark, so these byte offsets equal the
    // string offsets printed above.
    Console.WriteLine($"utf-8 match at byte {match.Index}: year '{Encoding.UTF8.GetString(utf8.AsSpan(captures[1].Index, captures[1].Length))}'");
}

ArrayBufferWriter<byte> replaced = new();
regex.Replace(utf8, "$<year>"u8, replaced);
Console.WriteLine("utf-8 replace: " + Encoding.UTF8.GetString(replaced.WrittenSpan));

List<string> pieces = [];
foreach (ValueMatch piece in new Regex(@",\s*", "u").EnumerateSplits(utf8))
{
    pieces.Add(Encoding.UTF8.GetString(utf8.AsSpan(piece.Index, piece.Length)));
}

Console.WriteLine("utf-8 split: " + string.Join(" | ", pieces));

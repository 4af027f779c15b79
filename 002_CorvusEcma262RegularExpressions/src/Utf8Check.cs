using System;
using System.Text.Unicode;

namespace Corvus.Ecma262.RegularExpressions
{
    internal static class Utf8Check
    {
        /// <summary>
        /// Throws an <see cref="ArgumentException"/> naming the first malformed byte of <paramref name="utf8"/>.
        /// <see cref="Utf8.IsValid(ReadOnlySpan{Byte})"/> answers in one call, so the common case — valid input — is the
        /// cheap path, and only the invalid case pays for the finding.
        /// </summary>
        public static void Check(ReadOnlySpan<byte> utf8, string paramName)
        {
            // Valid input, the usual case, costs one call. FirstInvalid runs only on failure.
            if (Utf8.IsValid(utf8))
            {
                return;
            }

            // The text is not valid, so there is an offending sequence — FirstInvalid finds the first byte of it.
            int offset = FirstInvalid(utf8);
            // FirstInvalid cannot return -1 once IsValid has failed. The check keeps Check from
            // throwing without an offset.
            if (offset >= 0)
            {
                throw new ArgumentException($"The text is not UTF-8: the bytes at offset {offset} are not a well-formed UTF-8 sequence.", paramName);
            }
        }

        /// <summary>
        /// The offset of the first byte of a malformed sequence in <paramref name="s"/>, or -1 when every sequence is well-formed.
        /// </summary>
        internal static int FirstInvalid(ReadOnlySpan<byte> s)
        {
            int index = 0;
            while (index < s.Length)
            {
                byte b = s[index];
                if (b < 0x80)
                {
                    index++;
                    continue;
                }

                // The length the lead byte announces, and the range its second byte must fall in — the rest must be continuation bytes.
                int length;
                // Only the second byte's range depends on the lead. For example, E0 needs A0..BF,
                // which rules out overlong three-byte forms, and ED needs 80..9F, which rules out
                // surrogates.
                byte lo = 0x80;
                byte hi = 0xBF;
                if (b >= 0xC2 && b <= 0xDF)
                {
                    length = 2;
                }
                else if (b == 0xE0)
                {
                    length = 3;
                    lo = 0xA0;
                }
                else if (b >= 0xE1 && b <= 0xEC || b == 0xEE || b == 0xEF)
                {
                    length = 3;
                }
                else if (b == 0xED)
                {
                    length = 3;
                    hi = 0x9F;
                }
                else if (b == 0xF0)
                {
                    length = 4;
                    lo = 0x90;
                }
                else if (b >= 0xF1 && b <= 0xF3)
                {
                    length = 4;
                }
                else if (b == 0xF4)
                {
                    // F4 with a second byte up to 8F keeps the code point at or below 10FFFF.
                    length = 4;
                    hi = 0x8F;
                }
                else
                {
                    // A byte that no sequence starts with — a continuation byte, 0xC0, 0xC1, or 0xF5 and up.
                    return index;
                }

                // A sequence cut short by the end of the input is reported at its lead byte.
                if (index + length > s.Length)
                {
                    return index;
                }

                if (s[index + 1] < lo || s[index + 1] > hi)
                {
                    return index;
                }

                for (int k = 2; k < length; k++)
                {
                    if ((s[index + k] & 0xC0) != 0x80)
                    {
                        return index;
                    }
                }

                // The offset returned is always the lead byte of the bad sequence, not the byte
                // that broke it.
                index += length;
            }

            return -1;
        }
    }
}

/*
 * Static string helpers, most written as extension methods, for byte sizes, list joining, casing,
 * splitting, HTML entities, accent removal and punycode. The methods are independent, need no call
 * order, and share only the urlChars array, which Pluralize reads. Some call each other:
 * JoinAmpersand runs its trailer through Pluralize, UnescapeHtml uses the comparison-aware
 * Replace, ConvertToPunyCode hands runs of non-ASCII text to ToPunyCode, and ToSuperscript uses
 * Reverse. Pluralize first chooses singular or plural word forms from the numeric arguments and
 * then passes the result to String.Format. TestPluralize checks it against fixed samples and
 * throws on the first mismatch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;
using System.Security;
using System.Security.Cryptography;


namespace Quarelix.Core.Utils
{
    public static class StringEx
    {
        /// <summary>
        /// Sizes are powers of 1024. The largest, 1,073,741,824, still fits an Int32, and each
        /// comparison with a long promotes it.
        /// </summary>
        private const Int32 BYTES_PER_KB = 1024;
        private const Int32 BYTES_PER_MB = BYTES_PER_KB * 1024;
        private const Int32 BYTES_PER_GB = BYTES_PER_MB * 1024;

        /// <summary>
        /// Uses the largest unit the value reaches: 512 gives "512 bytes", 1536 gives "1.5 KB",
        /// 5,368,709,120 gives "5.00 GB" and 161,061,273,600 gives "150 GB". Negative values take
        /// the bytes branch. The "n" formats use the current culture's separators.
        /// </summary>
        public static String HumanReadableBytes(long bytes)
        {
            if (bytes < BYTES_PER_KB)
                return bytes.ToString("n0") + " bytes";
            if (bytes < BYTES_PER_MB)
                return (1d * bytes / BYTES_PER_KB).ToString("n1") + " KB";
            if (bytes < BYTES_PER_GB)
                return (1d * bytes / BYTES_PER_MB).ToString("n1") + " MB";

            double gb = 1d * bytes / BYTES_PER_GB;

            // Fewer decimals as gb grows, which keeps about three significant digits: two decimals
            // below 10, one below 100, none from 100 up.
            String s = gb.ToString(gb < 10.0 ? "n2" : (gb < 100.0 ? "n1" : "n0"));
            s += " GB";
            return s;
        }

        /// <summary>
        /// Joins at most maxItems items. The final item of the sequence gets ampersand before it,
        /// and the others get separator. When items are left out, the trailer follows, run through
        /// Pluralize with the count left out, so " and {0} more item(s)" gets both number and
        /// plural. For a,b,c with ", " and 5: "a, b &amp; c". With maxItems 2: "a, b...". Null
        /// items add empty text, and a maxItems of 0 or less gives "".
        /// </summary>
        public static String JoinAmpersand(String separator, IEnumerable e, int maxItems, String ampersand = " & ", String trailer = "...")
        {
            int count = 1;
            StringBuilder sb = new StringBuilder();

            IEnumerator iter = e.GetEnumerator();
            bool isNext = iter.MoveNext();
            Object curr = null;
            // One-item lookahead: next holds the item after curr, so isNext tells whether curr is
            // the last item of the whole sequence, which decides between ampersand and separator.
            Object next = isNext ? iter.Current : null;

            while (count <= maxItems && isNext)
            {
                curr = next;
                isNext = iter.MoveNext();
                next = (isNext ? iter.Current : null);
                String str = (curr == null ? "" : curr.ToString());

                if (count > 1)
                {
                    if (!isNext)
                    {
                        sb.Append(ampersand).Append(str);
                    }
                    else
                    {
                        sb.Append(separator).Append(str);
                    }
                }
                else
                    sb.Append(str);

                // The trailer follows the last item shown, which with maxItems 1 is the first.
                if (isNext && count == maxItems)
                {
                    // n starts at 1 for the item already fetched into next, then counts the rest.
                    // For a,b,c,d with maxItems 2 it ends at 2. After count is raised, the outer
                    // loop stops because count exceeds maxItems.
                    int n = 1;
                    while (iter.MoveNext())
                        n++;
                    sb.Append(trailer.Pluralize(n));
                }

                count += 1;
            }

            return sb.ToString();
        }

        /// <summary>
        /// FormD splits an accented letter into its base letter and combining marks; the marks are
        /// dropped and the rest recomposed, so "é" becomes "e". Letters with no decomposition, such
        /// as "ø" or "ß", pass unchanged.
        /// </summary>
        public static String RemoveDiacritics(this string text)
        {
            var normalizedString = text.Normalize(NormalizationForm.FormD);
            var stringBuilder = new StringBuilder();

            foreach (var c in normalizedString)
            {
                var unicodeCategory = CharUnicodeInfo.GetUnicodeCategory(c);
                if (unicodeCategory != UnicodeCategory.NonSpacingMark)
                    stringBuilder.Append(c);
            }
            return stringBuilder.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// The writer is flushed but not disposed, because disposing it would close ms. The
        /// position is reset to 0 so the caller reads from the start and owns the stream.
        /// StreamWriter writes the encoding's preamble at position 0, so with the default UTF-8 the
        /// stream begins with a byte-order mark.
        /// </summary>
        public static Stream ToStream(this String s, Encoding encoding = null)
        {
            if (encoding == null)
                encoding = Encoding.UTF8;

            MemoryStream ms = new MemoryStream();
            StreamWriter writer = new StreamWriter(ms, encoding);
            writer.Write(s);
            writer.Flush();
            ms.Position = 0;
            return ms;
        }

        /// <summary>
        /// A null s is true whatever value is. Otherwise the strings are compared with sc,
        /// case-insensitive invariant by default, so "ABC" against "abc" is true. A non-null s
        /// against a null value is false.
        /// </summary>
        public static bool IsNullOrEqual(this string s, string value, StringComparison sc = StringComparison.InvariantCultureIgnoreCase)
        {
            return s == null || String.Compare(s, value, sc) == 0;
        }

        // this converts e.g. "firstName" to "First Name"
        public static String PrettyText(this String colName)
        {
            if (colName == null)
                return null;

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < colName.Length; i++)
            {
                char ch = colName[i];
                // '?' is neither upper, lower nor digit, so positions past the end never add a
                // space.
                char chNext = i + 1 < colName.Length ? colName[i + 1] : '?';
                char chNextNext = i + 2 < colName.Length ? colName[i + 2] : '?';
                sb.Append(sb.Length == 0 ? Char.ToUpper(ch) : ch);
                if (Char.IsLower(ch) && Char.IsUpper(chNext))
                    sb.Append(" ");
                else if (Char.IsUpper(ch) && Char.IsUpper(chNext) && Char.IsLower(chNextNext))
                    sb.Append(" ");
                else if (Char.IsDigit(ch) && Char.IsUpper(chNext))
                    sb.Append(" ");
            }
            // Underscores become spaces only after the scan, so "first_name" gives "First name".
            // The connectives need a space on both sides, so only inner words change:
            // "NumberOfItems" gives "Number of Items".
            sb.Replace('_', ' ');
            sb.Replace(" Of ", " of ");
            sb.Replace(" The ", " the ");
            sb.Replace(" By ", " by ");
            return sb.ToString();
        }

        /// <summary>
        /// Cases cover parenthesised endings, y to ies, slash pairs, words with no plural form,
        /// several placeholders, and non-numeric arguments that leave text alone.
        /// </summary>
        public static void TestPluralize()
        {
            // "Had {0} child(ren)", 1 ==> " Had 1 child"
            string input = "Had {0} child(ren)";
            string expectedOutput = "Had 1 child";
            TestPluralize(input, expectedOutput, 1);

            // "Had {0:n2} child(ren)", 1 ==> " Had 1.00 child"
            input = "Had {0:n2} child(ren)";
            expectedOutput = "Had 1.00 child";
            // 1.0 is passed as a double and 1M as a decimal, so different type branches in
            // Pluralize are exercised. "n2" output follows the current culture's decimal
            // separator.
            TestPluralize(input, expectedOutput, 1.0);

            // "Had {0:r} child(ren)", 1.23 ==> " Had 1.23 children"
            input = "Had {0:r} child(ren)";
            expectedOutput = "Had 1.23 children";
            // 1.23 is not exactly 1, so the plural form is chosen.
            TestPluralize(input, expectedOutput, 1.23);

            // "Had {0:n2} child(ren)", 1 ==> " Had 1.00 child"
            input = "Had {0:n2} child(ren)";
            expectedOutput = "Had 1.00 child";
            TestPluralize(input, expectedOutput, 1M);

            // "Had {0} file(s)", 1 ==> " Had 1 file"
            input = "Had {0} file(s)";
            expectedOutput = "Had 1 file";
            TestPluralize(input, expectedOutput, 1);

            // "Had {0} file(s)", 2 ==> " Had 2 files"
            input = "Had {0} file(s)";
            expectedOutput = "Had 2 files";
            TestPluralize(input, expectedOutput, 2);

            // "Had {0} sheep", 1 ==> " Had 1 sheep"
            input = "Had {0} sheep";
            expectedOutput = "Had 1 sheep";
            TestPluralize(input, expectedOutput, 1);

            // "Had {0} sheep", 2 ==> " Had 2 sheep"
            input = "Had {0} sheep";
            expectedOutput = "Had 2 sheep";
            TestPluralize(input, expectedOutput, 2);

            // "Had {0} business(es)", 1 ==> " Had 1 business"
            input = "Had {0} business(es)";
            expectedOutput = "Had 1 business";
            TestPluralize(input, expectedOutput, 1);

            // "Had {0} business(es)", 2 ==> " Had 2 businesses"
            input = "Had {0} business(es)";
            expectedOutput = "Had 2 businesses";
            TestPluralize(input, expectedOutput, 2);

            // "Had {0} cherry(ies)", 1 ==> " Had 1 cherry"
            input = "Had {0} cherry(ies)";
            expectedOutput = "Had 1 cherry";
            TestPluralize(input, expectedOutput, 1);

            // "Had {0} cherry(ies)", 2 ==> " Had 2 cherries"
            input = "Had {0} cherry(ies)";
            expectedOutput = "Had 2 cherries";
            TestPluralize(input, expectedOutput, 2);

            // "Had {0} calf/calves", 1 ==> " Had 1 calf"
            input = "Had {0} calf/calves";
            expectedOutput = "Had 1 calf";
            TestPluralize(input, expectedOutput, 1);

            // "Had {0} calf/calves", 2 ==> " Had 2 calves"
            input = "Had {0} calf/calves";
            expectedOutput = "Had 2 calves";
            TestPluralize(input, expectedOutput, 2);

            // "Had {0} son(s)-in-law", 1 ==> " Had 1 son-in-law"
            input = "Had {0} son(s)-in-law";
            expectedOutput = "Had 1 son-in-law";
            TestPluralize(input, expectedOutput, 1);

            // "Had {0} son(s)-in-law", 2 ==> " Had 2 sons-in-law"
            input = "Had {0} son(s)-in-law";
            expectedOutput = "Had 2 sons-in-law";
            TestPluralize(input, expectedOutput, 2);

            // "Had {0} able seaman/seamen", 1 ==> " Had 1 able seaman"
            input = "Had {0} able seaman/seamen";
            expectedOutput = "Had 1 able seaman";
            TestPluralize(input, expectedOutput, 1);

            // "Had {0} able seaman/seamen", 2 ==> " Had 2 able seamen"
            input = "Had {0} able seaman/seamen";
            expectedOutput = "Had 2 able seamen";
            TestPluralize(input, expectedOutput, 2);

            // "Had {0} sheep, {1} goat(s)", 1, 2 ==> " Had 1 sheep, 2 goats"
            input = "Had {0} sheep, {1} goat(s)";
            expectedOutput = "Had 1 sheep, 2 goats";
            TestPluralize(input, expectedOutput, 1, 2);

            // multi test for replacement in other text
            string t1 = "Downloading vendor files{0} had {1} error(s) on {2} file(s).";
            string t2 = "Downloading vendor files RBC had 1 error on 1 file.";
            string t3 = "Downloading vendor files RBC had 2 errors on 1 file.";
            string t4 = "Downloading vendor files RBC had 1 error on 2 files.";
            string t5 = "Downloading vendor files RBC had 2 errors on 2 files.";

            // " RBC" at {0} is a string, so the text after it is left as is. {1} governs only
            // "error(s)" and {2} governs only "file(s).", since each count reaches only the text
            // before the next placeholder.
            TestPluralize(t1, t2, " RBC", 1, 1);
            TestPluralize(t1, t3, " RBC", 2, 1);
            TestPluralize(t1, t4, " RBC", 1, 2);
            TestPluralize(t1, t5, " RBC", 2, 2);

            // multi test for replacement in other text
            string t6 = "file '{0}' had {1} error(s).";
            string t7 = "file 'ABC' had 5 errors.";

            TestPluralize(t6, t7, "ABC", 5);

            string tt1 = "set '{0}' to SQL had {1} file(s) with a total of {2} error(s).";
            string tt2 = "set 'ABC' to SQL had 3 files with a total of 4 errors.";

            TestPluralize(tt1, tt2, "ABC", 3, 4);

            string tt3 = "file '{0}' had {1} error(s) loading to SQL table {2}.";
            string tt4 = "file 'ABC' had 0 errors loading to SQL table DEF.";

            // Zero takes the plural, as only a value of exactly one gives the singular.
            TestPluralize(tt3, tt4, "ABC", 0, "DEF");

            string tt5 = "email failed with {0} error(s). First error message: {1}";
            string tt6 = "email failed with 3 errors. First error message: ABC";

            TestPluralize(tt5, tt6, 3, "ABC");
        }

        /// <summary>
        /// Throws on a mismatch, and the message gives input, expected and actual text.
        /// </summary>
        private static void TestPluralize(string input, string expectedOutput, params object[] counts)
        {
            string s = StringEx.Pluralize(input, counts);

            if (s != expectedOutput)
                throw new Exception("input: " + input + " expected: " + expectedOutput + " got: " + s);
        }

        /// <summary>
        /// The first pass cuts s into literal text and "{...}" tokens. The second pass rewrites the
        /// words after each numeric placeholder. The rejoined text then goes through String.Format,
        /// so specs such as "{0:n2}" still apply. With no "{...}" token, s comes back unformatted.
        /// </summary>
        public static string Pluralize(this string s, params object[] counts)
        {
            List<String> list = new List<string>();
            int pluralCount = 0;
            String part = "";
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == '{')
                {
                    // Looks for the nearest closing brace. A '{' with no later '}' stays in the
                    // literal text.
                    int index = -1;
                    for (int j = i + 1; j < s.Length; j++)
                    {
                        char ch2 = s[j];
                        if (ch2 == '}')
                        {
                            index = j;
                            break;
                        }
                    }
                    if (index >= 0)
                    {
                        pluralCount += 1;
                        if (part.Length > 0)
                            list.Add(part);
                        // The whole token, braces and format spec included, becomes its own item,
                        // so "Had {0} file(s)" yields "Had ", "{0}", " file(s)".
                        list.Add(s.Substring(i, index - i + 1));
                        i = index;
                        part = "";
                    }
                    else
                    {
                        part += ch;
                    }
                }
                else
                {
                    part += ch;
                }
            }
            if (pluralCount == 0)
                // no plural replacements to make
                return s;

            // do scan for plural replacement params
            if (part.Length > 0)
                list.Add(part);

            for (int i = 0; i < list.Count; i++)
            {
                String tok = list[i];
                if (tok.Length == 0 || tok[0] != '{' || tok[tok.Length - 1] != '}') continue;
                // find number
                int pos = 1;
                int index = -1;
                while (pos < tok.Length)
                {
                    char ch = tok[pos];
                    if (ch < '0' || ch > '9')
                    {
                        break;
                    }
                    pos++;
                }
                // The index comes from the digits right after '{': "{12:n0}" gives 12. Tokens with
                // no leading digit, such as "{x}", are skipped.
                if (pos == 1) continue;
                index = int.Parse(tok.Substring(1, pos - 1));

                if (index >= counts.Length) continue; // can't replace this one
                object param = counts[index];
                bool isOne = false;

                // Null arguments and non-numeric types such as strings skip the rewrite. isOne
                // holds only when the value equals exactly 1 in its own type, so 0 and 1.5 are
                // plural.
                if (param == null) continue;
                if (param is int) isOne = 1 == (int)param;
                else if (param is double) isOne = 1.0 == (double)param;
                else if (param is float) isOne = 1.0f == (float)param;
                else if (param is decimal) isOne = 1 == (decimal)param;
                else if (param is byte) isOne = 1 == (byte)param;
                else if (param is sbyte) isOne = 1 == (sbyte)param;
                else if (param is short) isOne = 1 == (short)param;
                else if (param is ushort) isOne = 1 == (ushort)param;
                else if (param is uint) isOne = 1 == (uint)param;
                else if (param is long) isOne = 1 == (long)param;
                else if (param is ulong) isOne = 1 == (ulong)param;
                else continue;

                // perform replacement, if replacement text is in the next " token" (or several next tokens)
                for (int j = i + 1; j < list.Count; j++)
                {
                    // Each literal token after the placeholder is rewritten until one holding '{'
                    // is met. The next placeholder token always holds one, so a count governs only
                    // the text up to the following placeholder.
                    String part2 = list[j];
                    if (part2.IndexOf('{') >= 0)
                        // next token is another plural replacement
                        break;
                    // Split and rejoin use single spaces, so runs of spaces are preserved.
                    String[] parts3 = part2.Split(' ');
                    for (int k = 0; k < parts3.Length; k++)
                    {
                        // x(y)
                        String part3 = parts3[k];

                        // s(es), y(ies), ears(s), ren(children), "quarter(s)-inch pipe"
                        int indexOpen = part3.IndexOf('(');
                        int indexClose = part3.IndexOf(')', indexOpen + 1);
                        if (indexOpen >= 0 && indexClose >= 0)
                        {
                            String fromPart = part3.Substring(0, indexOpen);
                            String toPart = part3.Substring(indexClose + 1);
                            char lastChar = fromPart.Length > 0 ? fromPart[fromPart.Length - 1] : ' ';
                            // For one, the bracketed part is dropped; otherwise its text is kept.
                            // "file(s)" gives "file" or "files", "son(s)-in-law" gives
                            // "son-in-law" or "sons-in-law", and "error(s)." keeps its period.
                            String middlePart = (isOne ? "" : part3.Substring(indexOpen + 1, indexClose - indexOpen - 1));
                            // For "cherry(ies)" the y is removed so "cherr"+"ies" gives
                            // "cherries". TrimEnd removes every trailing y or Y, not only the last
                            // one.
                            if ((lastChar == 'y' || lastChar == 'Y') && String.Compare(middlePart, "ies", true) == 0)
                                fromPart = fromPart.TrimEnd('y', 'Y');
                            parts3[k] = fromPart + middlePart + toPart;
                            continue;
                        }

                        // foot/feet
                        int indexSlash = part3.IndexOf('/');
                        if (indexSlash >= 0 && part3.IndexOfAny(urlChars) < 0)
                        {
                            parts3[k] = (isOne ? part3.Substring(0, indexSlash) : part3.Substring(indexSlash + 1));
                            continue;
                        }
                    }
                    list[j] = String.Join(" ", parts3);
                }
            } // for tokens

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < list.Count; i++)
                sb.Append(list[i]);

            s = sb.ToString();
            // The same arguments fill the placeholders. Any index beyond counts, which the scan
            // above skipped, makes String.Format throw FormatException here.
            s = String.Format(s, counts);

            return s;
        }

        public static string Format2(this string s, params object[] args)
        {
            return String.Format(s, args);
        }

        /// <summary>
        /// Uppercases the first letter at the start and after any whitespace or non-letter, leaving
        /// other letters as they are: "o'neil smith" gives "O'Neil Smith", "HELLO" stays unchanged,
        /// and "3rd" gives "3Rd" because a digit counts as a boundary.
        /// </summary>
        public static string ToProperCase(this string s)
        {
            StringBuilder sb = new StringBuilder();
            bool isWhitespace = true;
            foreach (char ch in s)
            {
                if (Char.IsWhiteSpace(ch))
                {
                    // capitalize the first letter of the next word
                    isWhitespace = true;
                    sb.Append(ch);
                }
                else if (Char.IsLetter(ch))
                {
                    if (isWhitespace)
                    {
                        sb.Append(Char.ToUpper(ch));
                        isWhitespace = false;
                    }
                    else
                        sb.Append(ch);
                }
                else
                {
                    isWhitespace = true;
                    sb.Append(ch);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Matches are found with the given comparison and scanned left to right, each search
        /// resuming after the previous match, so matches never overlap: replacing "aa" with "x" in
        /// "aaa" gives "xa".
        /// </summary>
        public static String Replace(this String str, String oldValue, String newValue, StringComparison comparison)
        {
            StringBuilder sb = new StringBuilder();

            int previousIndex = 0;
            int index = str.IndexOf(oldValue, comparison);
            while (index != -1)
            {
                // Copies the unmatched text between the end of the previous match and this one.
                sb.Append(str.Substring(previousIndex, index - previousIndex));
                sb.Append(newValue);
                index += oldValue.Length;

                previousIndex = index;
                index = str.IndexOf(oldValue, index, comparison);
            }
            // Whatever follows the last match, or the whole string if nothing matched, is copied
            // unchanged.
            sb.Append(str.Substring(previousIndex));

            return sb.ToString();
        }

        // this "whole word" algorithm is for searching for identifers. the prefix and suffix must
        // be illegal in identifiers
        public static String ReplaceWholeWordsOnly(this String str, String oldValue, String newValue, StringComparison comparison, Func<char, bool> isWordChar)
        {
            StringBuilder sb = new StringBuilder();

            int prevIdx = 0;
            int idx = str.IndexOf(oldValue, comparison);
            while (idx != -1)
            {
                sb.Append(str.Substring(prevIdx, idx - prevIdx));

                // The left neighbour is read from the output built so far, not from str. After an
                // adjacent replacement it is newValue's last character. An empty output, the start
                // of the string, counts as a boundary.
                bool isWhole = sb.Length == 0 || !isWordChar(sb[sb.Length - 1]);
                if (isWhole)
                {
                    int idxEnd = idx + oldValue.Length;
                    // The right neighbour comes from the original text, and the end of the string
                    // counts as a boundary.
                    isWhole = (idxEnd == str.Length || !isWordChar(str[idxEnd]));
                }
                if (isWhole)
                {
                    sb.Append(newValue);
                    idx += oldValue.Length;

                    prevIdx = idx;
                }
                else
                {
                    // no match, no replacement
                    prevIdx = idx;
                    idx += oldValue.Length;
                }

                idx = str.IndexOf(oldValue, idx, comparison);
            }
            sb.Append(str.Substring(prevIdx));

            return sb.ToString();
        }

        /// <summary>
        /// String.Split's RemoveEmptyEntries drops only zero-length pieces, so pieces that are
        /// empty after trimming go in a second pass. "a, ,b" on ',' gives ["a","b"], or
        /// ["a","","b"] with removeEmpties false.
        /// </summary>
        public static String[] SplitAndTrim(this String s, bool removeEmpties, params char[] splitChars)
        {
            StringSplitOptions opt = (removeEmpties ? StringSplitOptions.RemoveEmptyEntries : 0);
            String[] tokens = s.Split(splitChars, opt);

            int emptyCount = 0;
            for (int i = 0; i < tokens.Length; i++)
            {
                String token = tokens[i].Trim();
                tokens[i] = token;
                if (token.Length == 0) emptyCount += 1;
            }

            if (emptyCount > 0 && removeEmpties)
            {
                // Sized exactly to the non-empty count, and n fills it in the original order.
                String[] nonEmptyTokens = new String[tokens.Length - emptyCount];
                for (int i = 0, n = 0; i < tokens.Length; i++)
                {
                    String token = tokens[i];
                    if (token.Length > 0)
                        nonEmptyTokens[n++] = tokens[i];
                }
                tokens = nonEmptyTokens;
            }

            return tokens;
        }

        /// <summary>
        /// This overload always removes empty tokens.
        /// </summary>
        public static String[] SplitAndTrim(this String s, params char[] splitChars)
        {
            return SplitAndTrim(s, true, splitChars);
        }

        /// <summary>
        /// Counts chars per line and ignores '\r', so CRLF and LF endings measure the same:
        /// "ab\r\ncde" gives 3. Null or empty gives 0, and a tab counts as one.
        /// </summary>
        public static int LongestLine(this String s)
        {
            if (s == null)
                return 0;

            int longest = 0, thisLine = 0;
            foreach (char c in s)
            {
                if (c == '\r')
                    continue;
                else if (c == '\n')
                {
                    if (thisLine > longest)
                        longest = thisLine;
                    thisLine = 0;
                }
                else
                {
                    thisLine++;
                }
            }
            // The last line usually has no newline after it, so it is measured after the loop.
            if (thisLine > longest)
                longest = thisLine;
            return longest;
        }

        /// <summary>
        /// Drops leading and trailing pieces and collapses each run of separators into one joinStr:
        /// "  a   b " gives "a b". Trim always strips whitespace, even when other separators are
        /// given, and no separators means a space.
        /// </summary>
        public static String Clean(this String s, String joinStr = " ", params char[] separators)
        {
            if (separators == null || separators.Length == 0)
                separators = new char[] { ' ' };

            s = s.Trim();

            String[] tokens = s.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            return String.Join(joinStr, tokens);
        }

        /// <summary>
        /// FormD splits accented letters. With skipNonConvertibleChars true, only chars up to 127
        /// survive, so "café" gives "cafe" and "straße" gives "strae". With false, only combining
        /// marks go and other non-ASCII chars remain. The output is not recomposed, and null or
        /// empty gives "".
        /// </summary>
        public static String ConvertToAscii(this String unicodeStr, bool skipNonConvertibleChars = true)
        {
            if (String.IsNullOrEmpty(unicodeStr))
                return "";

            // first normalize the string
            String normalized = unicodeStr.Normalize(NormalizationForm.FormD);

            if (skipNonConvertibleChars)
            {
                return new string(normalized.ToCharArray().Where(c => c <= 127).ToArray());
            }
            else
            {
                return new string(normalized.Where(c =>
                {
                    UnicodeCategory cat = CharUnicodeInfo.GetUnicodeCategory(c);
                    return (cat != UnicodeCategory.NonSpacingMark);
                }).ToArray());
            }
        }

        /// <summary>
        /// Combining marks are dropped and ASCII chars are copied. Each run of other chars is
        /// converted on its own through ToPunyCode when an ASCII char or the end closes it, so the
        /// encoding covers the run alone, not the word around it.
        /// </summary>
        public static String ConvertToPunyCode(this String normalizedStr)
        {
            StringBuilder sb = new StringBuilder(), sbUrlChars = new StringBuilder();
            foreach (char c in normalizedStr)
            {
                var cat = CharUnicodeInfo.GetUnicodeCategory(c);
                if (cat == UnicodeCategory.NonSpacingMark)
                    continue;
                if (c <= 127)
                {
                    if (sbUrlChars.Length > 0)
                    {
                        sb.Append(sbUrlChars.ToString().ToPunyCode());
                        sbUrlChars.Length = 0;
                    }
                    sb.Append(c);
                }
                else
                {
                    sbUrlChars.Append(c);
                }
            }
            // Converts the final run. If no run is pending, ToPunyCode returns "" for the empty
            // string.
            sb.Append(sbUrlChars.ToString().ToPunyCode());
            return sb.ToString();
        }

        /// <summary>
        /// IdnMapping.GetAscii turns Unicode domain text into its ASCII "xn--" form. Any failure is
        /// rethrown as an Exception naming the input, with the original as inner exception. Null or
        /// empty gives "".
        /// </summary>
        public static String ToPunyCode(this String s)
        {
            if (String.IsNullOrEmpty(s))
                return "";
            try
            {
                var idnMapping = new IdnMapping();
                var ascii = idnMapping.GetAscii(s);
                return ascii;
            }
            catch(Exception ex)
            {
                throw new Exception(String.Format("Cannot convert {0} to punycode.", s), ex);
            }
        }

        public static String EscapeHtml(this String s)
        {
            // Only angle brackets are replaced; '&' and quotes pass through. Applying it twice
            // gives the same result, since "&lt;" contains no '<'.
            s = s.Replace("<", "&lt;");
            s = s.Replace(">", "&gt;");
            return s;
        }

        /// <summary>
        /// Decodes, ignoring case, "&amp;nbsp;" to a plain space, then "&amp;quot;", "&amp;gt;" and
        /// "&amp;lt;", then decimal references, and "&amp;amp;" last. Other named entities such as
        /// "&amp;apos;" stay as they are.
        /// </summary>
        public static String UnescapeHtml(this String s)
        {
            StringComparison sc = StringComparison.InvariantCultureIgnoreCase;
            s = Replace(s, "&nbsp;", " ", sc);
            s = Replace(s, "&quot;", "\"", sc);
            s = Replace(s, "&gt;", ">", sc);
            s = Replace(s, "&lt;", "<", sc);

            // &#039; ==> '
            StringBuilder sb = new StringBuilder();
            int prevIdx = 0;
            int idx2;
            // Only decimal references such as "&#039;" (39, an apostrophe) are converted.
            // "&#x27;", "&#;" and other non-numeric forms are copied through with their ';'.
            for (int idx = 0; (idx = s.IndexOf("&#", idx)) >= 0; idx = idx2)
            {
                // Takes the first ';' after "&#". With none, the loop ends and the final append
                // copies the rest.
                idx2 = s.IndexOf(";", idx);
                if (idx2 < 0)
                    break;
                bool isNum = true;
                for (int i = idx + 2; i < idx2; i++)
                {
                    char ch = s[i];
                    if (ch < '0' || ch > '9')
                    {
                        isNum = false;
                        break;
                    }
                }
                // idx2 > idx + 2 needs at least one digit, so "&#;" takes the else branch.
                if (isNum && idx2 > idx + 2)
                {
                    sb.Append(s.Substring(prevIdx, idx - prevIdx));
                    String numStr = s.Substring(idx + 2, idx2 - (idx + 2));
                    // Code points above 65535 take two chars; a number that is no code point
                    // stays as it is.
                    int code;
                    if (int.TryParse(numStr, out code) && code <= 0x10FFFF && (code < 0xD800 || code > 0xDFFF))
                        sb.Append(char.ConvertFromUtf32(code));
                    else
                        sb.Append(s.Substring(idx, idx2 + 1 - idx));
                }
                else
                {
                    // Copies everything from prevIdx through the ';'. As that ';' is the first
                    // after "&#", "&#a &#39;" is copied through the later ';' and its reference
                    // stays encoded.
                    String tok = s.Substring(prevIdx, idx2 + 1 - prevIdx);
                    sb.Append(tok);
                }
                // The next search starts at the ';' position, and the following copy starts after
                // it.
                prevIdx = idx2 + 1;
            }
            sb.Append(s.Substring(prevIdx));

            // "&amp;" goes last, so an escaped entity such as "&amp;lt;" becomes "&lt;" and is
            // not decoded a second time.
            return Replace(sb.ToString(), "&amp;", "&", sc);
        }

        /// <summary>
        /// Reverses UTF-16 code units, not text elements; the superscript digits used here are all
        /// single units.
        /// </summary>
        public static String Reverse(String s)
        {
            char[] arr = s.ToCharArray();
            Array.Reverse(arr);
            return new String(arr);
        }

        /// <summary>
        /// Collects digits from least significant, maps each to its superscript char, then
        /// reverses: 305 gives "⁵⁰³" and then "³⁰⁵". Zero and negatives give "" since the loop
        /// needs n &gt; 0.
        /// </summary>
        public static String ToSuperscript(Int32 n)
        {
            String slast = "";
            while (n > 0)
            {
                int i = (n % 10);
                n /= 10;
                char c;

                if (i == 0) c = '⁰';
                else if (i == 1) c = '¹';
                else if (i == 2) c = '²';
                else if (i == 3) c = '³';
                else if (i == 4) c = '⁴';
                else if (i == 5) c = '⁵';
                else if (i == 6) c = '⁶';
                else if (i == 7) c = '⁷';
                else if (i == 8) c = '⁸';
                else c = '⁹';
                slast += c;
            }

            return Reverse(slast);
        }

        /// <summary>
        /// Characters that keep Pluralize's slash rule off a word, such as one in a URL or markup.
        /// </summary>
        private static char[] urlChars = new char[] { ':', '<', '>' };
    }




}

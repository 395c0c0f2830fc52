/*
 * Encodes a Unicode string as RFC 3492 Punycode. ToAscii collects the code points and copies the
 * ASCII ones first. It then emits each non-ASCII code point, lowest first, as a variable-length
 * base-36 number that encodes how far the encoder moved since the previous one. EncodeDigit turns
 * each digit into a letter or a figure, and Adapt recomputes the bias after every emitted code
 * point. Null or empty input gives an empty string, and all-ASCII input comes back unchanged,
 * without the prefix.
 */
using System.Collections.Generic;
using System.Text;

namespace Keysight.Ccl.Api.SystemManagement
{
    /// <summary>
    /// RFC 3492 Punycode, used to hand host and service names to mDNS as ASCII.
    /// </summary>
    internal static class Punycode
    {
        /// <summary>
        /// These constants are the RFC's bootstring parameters; changing any of them yields output
        /// that standard decoders cannot read.
        /// </summary>
        private const int Base = 36;
        private const int TMin = 1;
        private const int TMax = 26;
        private const int Skew = 38;
        private const int Damp = 700;
        private const int InitialBias = 72;
        private const int InitialN = 0x80;
        private const string AcePrefix = "xn--";

        /// <summary>
        /// Returns the string unchanged when it is all ASCII, else "xn--" and its Punycode form.
        /// </summary>
        internal static string ToAscii(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            List<int> codePoints = new List<int>();
            for (int i = 0; i < text.Length; i++)
            {
                // A valid surrogate pair is joined into one code point; an unpaired surrogate is
                // kept as its own value.
                if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    codePoints.Add(char.ConvertToUtf32(text[i], text[i + 1]));
                    i++;
                }
                else
                {
                    codePoints.Add(text[i]);
                }
            }

            StringBuilder output = new StringBuilder();
            foreach (int c in codePoints)
            {
                if (c < InitialN)
                {
                    output.Append((char)c);
                }
            }
            // Example: for "bücher" the basic output is "bcher", so basicCount is 5 and a '-'
            // delimiter follows.
            int basicCount = output.Length;
            if (basicCount == codePoints.Count)
            {
                return text;
            }
            if (basicCount > 0)
            {
                output.Append('-');
            }

            long n = InitialN;
            long delta = 0;
            int bias = InitialBias;
            int handled = basicCount;
            while (handled < codePoints.Count)
            {
                // next becomes the smallest code point that is at least n, which is the lowest one
                // not yet emitted.
                int next = int.MaxValue;
                foreach (int c in codePoints)
                {
                    if (c >= n && c < next)
                    {
                        next = c;
                    }
                }
                // Moving n up to next costs (next - n) steps at each of the handled + 1 insertion
                // positions; for "bücher", (252 - 128) * 6 gives 744.
                delta += (next - n) * (handled + 1);
                n = next;
                foreach (int c in codePoints)
                {
                    if (c < n)
                    {
                        delta++;
                    }
                    else if (c == n)
                    {
                        // This writes delta as a variable-length integer. For "bücher", delta
                        // reaches 745 after the 'b' before 'ü', and the digits come out as k, v,
                        // a, giving "xn--bcher-kva".
                        long q = delta;
                        for (int k = Base; ; k += Base)
                        {
                            // The threshold t is kept within 1..26 by the current bias, and a
                            // digit below t ends the number.
                            int t = k <= bias ? TMin : (k >= bias + TMax ? TMax : k - bias);
                            if (q < t)
                            {
                                break;
                            }
                            output.Append(EncodeDigit((int)(t + (q - t) % (Base - t))));
                            q = (q - t) / (Base - t);
                        }
                        output.Append(EncodeDigit((int)q));
                        // The first adaptation divides delta by Damp (700) and later ones divide
                        // by 2; handled == basicCount holds only for the first non-ASCII code
                        // point.
                        bias = Adapt(delta, handled + 1, handled == basicCount);
                        delta = 0;
                        handled++;
                    }
                }
                // After a full pass, delta and n both step past the code point just handled.
                delta++;
                n++;
            }
            return AcePrefix + output.ToString();
        }

        private static char EncodeDigit(int digit)
        {
            // 0..25 are a..z, 26..35 are 0..9.
            return (char)(digit < 26 ? 'a' + digit : '0' + digit - 26);
        }

        private static int Adapt(long delta, int pointCount, bool firstTime)
        {
            delta = firstTime ? delta / Damp : delta / 2;
            delta += delta / pointCount;
            int k = 0;
            // The threshold here is (35 * 26) / 2 = 455; each division by 35 adds one Base to k.
            while (delta > ((Base - TMin) * TMax) / 2)
            {
                delta /= Base - TMin;
                k += Base;
            }
            return (int)(k + (Base - TMin + 1) * delta / (delta + Skew));
        }
    }
}

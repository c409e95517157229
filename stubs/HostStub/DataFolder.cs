// A stand-in for the card-clearing host (not the real host): its data folder and small helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace HostStub
{
    // One line of download/list.txt: name|version|manuf id|model.
    class ListedFile
    {
        public string Name, Version, ManufId, Model, Path;
    }

    public partial class Host
    {
        // The highest N of the neg<N>.txt files, 0 when there is none.
        int CurrentGen()
        {
            int gen = 0;
            foreach (string f in Directory.GetFiles(dataFolder, "neg*.txt"))
            {
                Match m = Regex.Match(Path.GetFileName(f), @"^neg(\d{1,8})\.txt$");
                if (m.Success)
                    gen = Math.Max(gen, int.Parse(m.Groups[1].Value));
            }
            return gen;
        }

        // The cards of neg<gen>.txt, null when it does not exist.
        List<string> ReadNeg(int gen)
        {
            string f = Path.Combine(dataFolder, "neg" + gen + ".txt");
            if (gen <= 0 || !File.Exists(f))
                return null;
            return File.ReadAllLines(f).Select(l => l.Trim()).Where(l => l.Length <= 20 && Digits(l)).Distinct().ToList();
        }

        List<ListedFile> ReadList()
        {
            string f = Path.Combine(dataFolder, "download", "list.txt");
            if (!File.Exists(f))
                return new List<ListedFile>();
            return File.ReadAllLines(f).Select(l => l.Trim().Split('|')).Where(p => p.Length == 4 && p[0] != "")
                .Select(p => new ListedFile
                {
                    Name = p[0], Version = p[1], ManufId = p[2], Model = p[3], Path = Path.Combine(dataFolder, "download", p[0])
                }).ToList();
        }

        // Uppercase hex of the hash of the bytes.
        static string Hash(HashAlgorithm h, byte[] data)
        {
            using (h)
                return BitConverter.ToString(h.ComputeHash(data)).Replace("-", "");
        }

        // System.Version order when both parse, else ordinal.
        static int CompareVersions(string a, string b)
        {
            Version va, vb;
            if (Version.TryParse(a, out va) && Version.TryParse(b, out vb))
                return va.CompareTo(vb);
            return Math.Sign(string.CompareOrdinal(a, b));
        }

        static bool Digits(string s)
        {
            return s.Length > 0 && s.All(c => c >= '0' && c <= '9');
        }

        static bool Luhn(string pan)
        {
            int sum = 0;
            for (int i = 0; i < pan.Length; i++)
            {
                int d = (pan[pan.Length - 1 - i] - '0') * (i % 2 + 1);
                sum += d > 9 ? d - 9 : d;
            }
            return sum % 10 == 0;
        }

        // The card number in BCD, padded with F nibbles to 10 bytes.
        static byte[] Bcd(string card)
        {
            string s = card.PadRight(20, 'F');
            return Enumerable.Range(0, 10).Select(i => Convert.ToByte(s.Substring(2 * i, 2), 16)).ToArray();
        }

        // The first 6 and last 4 digits, '*' between.
        static string Mask(string pan)
        {
            return pan.Length <= 10 ? pan : pan.Substring(0, 6) + new string('*', pan.Length - 10) + pan.Substring(pan.Length - 4);
        }

        // Logical to visual order (and back): reverse the line, then each run of non-Hebrew characters.
        static string Visual(string line)
        {
            char[] a = line.ToCharArray();
            Array.Reverse(a);
            for (int i = 0; i < a.Length; i++)
            {
                int j = i;
                while (j < a.Length && (a[j] < '\u0590' || a[j] > '\u05FF'))
                    j++;
                Array.Reverse(a, i, j - i);
                i = j;
            }
            return new string(a);
        }
    }
}

// Stand-in for I2 Localization (I2.Loc): terms looked up in the terms table Resources/Terms.tsv, one column a language.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace I2.Loc
{
    /// <summary>
    /// The current language and the terms table. The table is a tab-separated text file: the header is "Term"
    /// then one "Name [code]" cell a language (e.g. "English [en]"); each further line is a term ("category/key")
    /// and its text in each language. The first language is current until another is chosen.
    /// </summary>
    public static class LocalizationManager
    {
        static List<string> codes;
        static Dictionary<string, string[]> terms;
        static int current;

        /// <summary>The language code; setting a code the table lacks selects the first language.</summary>
        public static string CurrentLanguageCode
        {
            get { Load(); return codes[current]; }
            set { Load(); current = Math.Max(0, codes.IndexOf(value)); }
        }

        /// <summary>The term's text in the current language, or "" for a term the table lacks.</summary>
        internal static string Translate(string term)
        {
            Load();
            return terms.TryGetValue(term, out string[] texts) && current < texts.Length ? texts[current] : "";
        }

        static void Load()
        {
            if (terms != null) return;
            codes = new List<string>();
            terms = new Dictionary<string, string[]>();
            string[] lines = Resources.Load<TextAsset>("Terms").text.Split('\n');
            string[] header = lines[0].TrimEnd('\r').Split('\t');
            for (int i = 1; i < header.Length; i++)
                codes.Add(header[i].Substring(header[i].IndexOf('[') + 1).TrimEnd(']'));
            for (int i = 1; i < lines.Length; i++)
            {
                string[] cells = lines[i].TrimEnd('\r').Split('\t');
                if (cells[0].Length > 0) terms[cells[0]] = cells[1..];
            }
        }
    }

    public static class ScriptLocalization
    {
        /// <summary>The text of a "category/key" term in the current language, or "" when the table lacks it.</summary>
        public static string Get(string term) { return LocalizationManager.Translate(term); }
    }
}

/*
 * Checks that both language dictionaries hold every key the source uses and the same key set.
 * SourceFolder walks up from the test output to the folder holding RALNOVIA.sln. DictionaryKeys
 * collects each x:Key from a Lan_ XAML file. UsedKeys gathers literal keys from FindLangValue
 * calls in .cs files and DynamicResource names in .xaml files, skipping bin and obj, then adds the
 * LanManualItem keys built at runtime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace RALNOVIA.Tests
{
    /// <summary>
    /// The two language dictionaries of the main program hold the same keys, and every key the code looks up
    /// (FindLangValue literals, the LanManualItem01..12 built by MenuModel and ManualViewModel, DynamicResource in XAML).
    /// Read as files from the repository, so no WPF is needed.
    /// </summary>
    public class LanguageKeysTests
    {
        /// <summary>
        /// The XAML language namespace; its Key attribute is x:Key.
        /// </summary>
        private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

        private static string SourceFolder()
        {
            var repo = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "RALNOVIA.sln")))
            {
                // GetDirectoryName returns null at the root, which ends the search with an
                // exception.
                repo = Path.GetDirectoryName(repo.TrimEnd(Path.DirectorySeparatorChar)) ?? throw new DirectoryNotFoundException("RALNOVIA.sln");
            }
            return Path.Combine(repo, "002_RALNOVIAUpdateAssistant", "src");
        }

        private static IEnumerable<string> Files(string folder, string pattern)
        {
            string sep = Path.DirectorySeparatorChar.ToString();
            // Build output under bin and obj is skipped, so generated copies are not scanned.
            return Directory.GetFiles(folder, pattern, SearchOption.AllDirectories)
                .Where(f => !f.Contains(sep + "bin" + sep) && !f.Contains(sep + "obj" + sep));
        }

        private static HashSet<string> DictionaryKeys(string src, string code)
        {
            var doc = XDocument.Load(Path.Combine(src, "Styles", "Langs", $"Lan_{code}.xaml"));
            return doc.Root.Elements().Select(e => (string)e.Attribute(Xaml + "Key")).ToHashSet();
        }

        private static HashSet<string> UsedKeys(string src)
        {
            var keys = new HashSet<string>();
            // Matches the two literal call forms, FindLangValue("Key") in group 1 and
            // "Key".FindLangValue( in group 2; keys built from variables are not seen.
            var code = new Regex(@"FindLangValue\(\s*""([^""]+)""\s*\)|""([^""]+)""\.FindLangValue\(");
            foreach (var file in Files(src, "*.cs"))
            {
                foreach (Match m in code.Matches(File.ReadAllText(file)))
                {
                    keys.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
                }
            }
            for (int i = 1; i <= 12; i++)
            {
                // "D2" gives LanManualItem01 through LanManualItem12.
                keys.Add("LanManualItem" + i.ToString("D2"));
            }
            // Takes the first token after DynamicResource, up to whitespace or the closing brace.
            var xaml = new Regex(@"\{DynamicResource\s+([^}\s]+)\s*\}");
            foreach (var file in Files(src, "*.xaml"))
            {
                foreach (Match m in xaml.Matches(File.ReadAllText(file)))
                {
                    keys.Add(m.Groups[1].Value);
                }
            }
            return keys;
        }

        [Fact]
        public void BothDictionariesHoldEveryUsedKeyAndTheSameKeys()
        {
            string src = SourceFolder();
            var zh = DictionaryKeys(src, "zh-CN");
            var en = DictionaryKeys(src, "en-US");
            var used = UsedKeys(src);

            // Checks that each scan found keys, so an empty used set cannot pass the checks below.
            Assert.Contains("LanTipsCloseApp", used);
            Assert.Contains("Manual_M830_11_S01", used);
            // Sorted so a failure lists the missing keys in a stable order.
            Assert.Empty(used.Except(zh).OrderBy(k => k));
            Assert.Empty(used.Except(en).OrderBy(k => k));
            Assert.Empty(zh.Except(en).OrderBy(k => k));
            Assert.Empty(en.Except(zh).OrderBy(k => k));
        }
    }
}

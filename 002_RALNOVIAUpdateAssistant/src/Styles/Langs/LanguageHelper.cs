/*
 * Changes the UI language by swapping merged resource dictionaries. Any dictionary with "Lang" in
 * its source and without "zh-CN" is removed, so the zh-CN dictionary stays as the base. For
 * another language code, one Lan_{code}.xaml is added on top. IsChinese is then updated and
 * LanguageChanged is raised with that flag. The string extensions look up keys through the
 * application resources.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;

namespace RALNOVIA.UpdateAssistant.Styles.Langs
{
    public static class LanguageHelper
    {
        public static bool IsChinese = true;
        public static event EventHandler<bool> LanguageChanged;

        public static void SetLanguage(string langCode = "zh-CN")
        {
            List<ResourceDictionary> items = new List<ResourceDictionary>();
            foreach (ResourceDictionary item in Application.Current.Resources.MergedDictionaries)
            {
                // The matches are collected first and removed afterwards, because removing items
                // while enumerating MergedDictionaries would break the enumeration.
                if (item.Source.OriginalString.Contains("Lang") && !item.Source.OriginalString.Contains("zh-CN"))
                {
                    items.Add(item);
                }
            }
            foreach (ResourceDictionary item in items)
            {
                Application.Current.Resources.MergedDictionaries.Remove(item);
            }

            // For "en-US" this loads Styles/Langs/Lan_en-US.xaml. It is added last, so its keys
            // override the zh-CN entries that have the same names.
            if (langCode != "zh-CN")
            {
                ResourceDictionary dic = new ResourceDictionary();
                dic.Source = new Uri($"pack://application:,,,/RALNOVIA.UpdateAssistant;component/Styles/Langs/Lan_{langCode}.xaml", UriKind.Absolute);
                Application.Current.Resources.MergedDictionaries.Add(dic);
            }

            IsChinese = langCode == "zh-CN";
            LanguageChanged?.Invoke(null, IsChinese);
        }

        public static string FindLangValue(this string key)
        {
            // A key that is not found gives null, and the interpolation turns null into an empty
            // string.
            return $"{GetResourceByName(key)}";
        }

        public static object GetResourceByName(this string key)
        {            
            return Application.Current.TryFindResource(key);
        }
    }
}

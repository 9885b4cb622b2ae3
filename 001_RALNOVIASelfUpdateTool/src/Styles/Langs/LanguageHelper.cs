/*
 * Switches the UI language by swapping merged resource dictionaries on the running application,
 * then raises LanguageChanged with whether Chinese is now active. The zh-CN dictionaries are never
 * removed; any other language is added from its Lan_{code}.xaml pack URI. FindLangValue resolves a
 * key through Application.TryFindResource and formats it as a string, so dialogs and view models
 * get text in the current language.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace RALNOVIA.SelfUpdateTool.Styles.Langs
{
    /// <summary>
    /// 多语言帮助类
    /// </summary>
    public static class LanguageHelper
    {
        public static event EventHandler<bool> LanguageChanged;
        /// <summary>
        /// 设置语言代码
        /// </summary>
        /// <param name="langCode">语言代码 zh-CN en ja</param>
        public static void SetLanguage(string langCode = "zh-CN")
        {
            // Matches are collected first and removed in a second loop, because removing inside
            // the foreach would change the collection being enumerated.
            var langDict = new List<ResourceDictionary>();
            foreach (ResourceDictionary dict in Application.Current.Resources.MergedDictionaries)
            {
                // Any dictionary whose source contains "Lang" but not "zh-CN" counts as a
                // removable language pack; every merged dictionary must have a non-null Source for
                // this test.
                if (dict.Source.OriginalString.Contains("Lang") && !dict.Source.OriginalString.Contains("zh-CN"))
                {
                    langDict.Add(dict);
                }
            }
            // 移除非中文语言包
            foreach (var dict in langDict)
            {
                Application.Current.Resources.MergedDictionaries.Remove(dict);
            }
            if (langCode != "zh-CN")
            {
                var newLanguage = new ResourceDictionary
                {
                    Source = new Uri($"pack://application:,,,/RALNOVIA.SelfUpdateTool;component/Styles/Langs/Lan_{langCode}.xaml", UriKind.Absolute)
                };
                // 添加到资源中
                Application.Current.Resources.MergedDictionaries.Add(newLanguage);
            }
            IsChinese = langCode == "zh-CN";
            LanguageChanged?.Invoke(null,IsChinese);
        }
        public static bool IsChinese = true;
        /// <summary>
        /// TryFindResource returns null for an unknown key, and null interpolates to an empty
        /// string.
        /// </summary>
        public static string FindLangValue(this string key) => $"{GetResourceByName(key)}";
        public static object GetResourceByName(this string key) => Application.Current.TryFindResource(key);
    }
}

/*
 * A numbered manual menu entry whose text is looked up by language key, e.g. Index 3 uses
 * "LanManualItem03" and shows as "3、" followed by that text.
 */
using Prism.Mvvm;
using RALNOVIA.UpdateAssistant.Styles.Langs;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleManual.Models;

internal class MenuModel : BindableBase
{
    private int _index;
    public int Index
    {
        set
        {
            // Name and TitleName are raised even when Index is unchanged, so re-setting the same
            // value refreshes the text after a language switch.
            SetProperty(ref _index, value);
            RaisePropertyChanged(nameof(Name));
            RaisePropertyChanged(nameof(TitleName));
        }
        get => _index;
    }

    public string Name => LanguageHelper.FindLangValue("LanManualItem" + Index.ToString("D2"));

    public string TitleName => string.Format("{0}、{1}", Index, Name);
}

/*
 * Backs the manual viewer with twelve menu entries and two model variants: ModelType 0 selects M8
 * pages and any other value selects M830 pages. MenuIndex -1 shows the intro page, and 0–11 select
 * an item. Changing the model resets the selection to -1. PageTitle and CurrentPage are computed
 * on every read from these two values, and a language change re-sets the menu indexes to refresh
 * their names.
 */
using System.Collections.ObjectModel;
using System.Windows;
using RALNOVIA.UpdateAssistant.Modules.ModuleManual.Models;
using RALNOVIA.UpdateAssistant.Modules.ModuleManual.Views.M8;
using RALNOVIA.UpdateAssistant.Modules.ModuleManual.Views.M830;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleManual.ViewModels
{
    internal class ManualViewModel : Base.RALNOVIAViewBase
    {
        private int _modelType;
        public int ModelType
        {
            set
            {
                if (SetProperty(ref _modelType, value))
                {
                    // Returns to the intro page, so an item chosen for one model is not carried
                    // over to the other.
                    MenuIndex = -1;
                    RaisePropertyChanged(nameof(CurrentPage));
                    RaisePropertyChanged(nameof(PageTitle));
                }
            }
            get => _modelType;
        }

        private ObservableCollection<MenuModel> _menuList = new ObservableCollection<MenuModel>();
        public ObservableCollection<MenuModel> MenuList
        {
            set => SetProperty(ref _menuList, value);
            get => _menuList;
        }

        private int _menuIndex = -1;

        public int MenuIndex
        {
            set
            {
                if (SetProperty(ref _menuIndex, value))
                {
                    RaisePropertyChanged(nameof(CurrentPage));
                    RaisePropertyChanged(nameof(PageTitle));
                }
            }
            get => _menuIndex;
        }

        public string? PageTitle
        {
            get
            {
                if (MenuIndex == -1)
                {
                    if (ModelType == 0)
                    {
                       return Styles.Langs.LanguageHelper.FindLangValue("Manual_M8_00_S01");
                    }
                    else
                    {
                       return Styles.Langs.LanguageHelper.FindLangValue("Manual_M830_00_S01");
                    }
                }
                else
                {
                    // MenuIndex is zero-based while the keys are one-based, e.g. MenuIndex 0 gives
                    // "LanManualItem01", matching the MenuModel with Index 1.
                    return Styles.Langs.LanguageHelper.FindLangValue(
                        "LanManualItem" + (this.MenuIndex + 1).ToString("D2"));
                }
            }
        }
        
        public UIElement? CurrentPage
        {
            get
            {
                // A new view is built on every read; the intro view is kept for -1 and for any
                // index the switch does not match.
                UIElement? view = ModelType == 0 ? new ManualM8_00View() : new ManualM830_00View();

                switch (MenuIndex)
                {

                    case 0:
                        view = ModelType == 0 ? new ManualM8_01View() : new ManualM830_01View();
                        break;
                    case 1:
                        view = ModelType == 0 ? new ManualM8_02View() : new ManualM830_02View();
                        break;
                    case 2:
                        view = ModelType == 0 ? new ManualM8_03View() : new ManualM830_03View();
                        break;
                    case 3:
                        view = ModelType == 0 ? new ManualM8_04View() : new ManualM830_04View();
                        break;
                    case 4:
                        view = ModelType == 0 ? new ManualM8_05View() : new ManualM830_05View();
                        break;
                    case 5:
                        view = ModelType == 0 ? new ManualM8_06View() : new ManualM830_06View();
                        break;
                    case 6:
                        view = ModelType == 0 ? new ManualM8_07View() : new ManualM830_07View();
                        break;
                    case 7:
                        view = ModelType == 0 ? new ManualM8_08View() : new ManualM830_08View();
                        break;
                    case 8:
                        view = ModelType == 0 ? new ManualM8_09View() : new ManualM830_09View();
                        break;
                    case 9:
                        // Cases 9 and 11 return the M8 page for either model.
                        view = new ManualM8_10View();
                        break;
                    case 10:
                        view = ModelType == 0 ? new ManualM8_11View() : new ManualM830_11View();
                        break;
                    case 11:
                        view = new ManualM8_12View();
                        break;
                }

                return view;
            }
        }

        public ManualViewModel()
        {
            // Indexes 1–12 line up with MenuIndex 0–11 through the +1 in PageTitle.
            for (int i = 1; i <= 12; i++)
            {
                MenuList.Add(new MenuModel()
                {
                    Index = i
                });
            }

            // LanguageChanged is subscribed through the type name, as a static event.
            Styles.Langs.LanguageHelper.LanguageChanged += LanguageChanged;
        }
        
         private void LanguageChanged(object? sender, bool e)
         {
             for (int i = 1; i <= 12; i++)
             {
                 // Assigning the same Index relies on MenuModel raising Name and TitleName
                 // unconditionally, so every entry's text reloads in the new language.
                 MenuList[i - 1].Index = i;
             }
        
             // Only PageTitle is raised here; CurrentPage is not refreshed by a language change.
             RaisePropertyChanged(nameof(PageTitle));
         }
    }
}

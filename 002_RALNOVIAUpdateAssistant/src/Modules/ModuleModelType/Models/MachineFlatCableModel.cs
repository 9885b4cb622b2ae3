/*
 * Bindable list entry for one brand, with change notification on Name and on a hex Background that
 * starts as white.
 */
using Prism.Mvvm;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleModelType.Models
{
    class MachineFlatCableModel : BindableBase
    {
        private string _name;

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public string Background
        {
            get => _background; 
            set => SetProperty(ref _background, value);
        }
        string _background = "#FFFFFF";
    }
}

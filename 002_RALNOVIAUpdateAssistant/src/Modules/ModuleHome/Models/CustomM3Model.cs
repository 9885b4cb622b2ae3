/*
 * Bindable item pairing an index, which starts at 1, with a file path. Both setters go through
 * SetProperty, which raises a change notification only when the new value differs.
 */
using Prism.Mvvm;
using System;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleHome.Models
{
    class CustomM3Model : BindableBase
    {
        private int _index;
        /// <summary>
        /// 界面序列号，从1开始
        /// </summary>
        public int Index
        {
            get { return _index; }
            set { SetProperty(ref _index, value); }
        }

        private string _filePath;

        public string FilePath
        {
            get { return _filePath; }
            set { SetProperty(ref _filePath, value); }
        }
    }
}

/*
 * Shows one product image at a time, chosen by ImgIndex out of ten numbered pictures for each
 * language. CurrentImage builds a relative path from the language code and ImgIndex + 1; for
 * example, index 0 in English gives "/Styles/Images/Product/en/1.png". It is raised again whenever
 * the index or the language changes. ListSource holds the numbers 1 to 10 for the view.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;
using RALNOVIA.UpdateAssistant.Base;
using RALNOVIA.UpdateAssistant.Styles.Langs;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleProduct.ViewModels
{
    class ProductViewModel : RALNOVIAViewBase
    {
        public int ImgIndex
        {
            get => _imgIndex;
            set
            {
                if (SetProperty(ref _imgIndex, value))
                {
                    RaisePropertyChanged(nameof(CurrentImage));
                }
            }
        }

        public BitmapImage CurrentImage
        {
            get
            {
                var code = LanguageHelper.IsChinese ? "zh" : "en";
                // A new image object is created each time this property is read.
                return new BitmapImage(new Uri($"/Styles/Images/Product/{code}/{ImgIndex + 1}.png", UriKind.Relative));
            }
        }

        public List<int> ListSource
        {
            get => _listSource; 
            set => SetProperty(ref _listSource, value);
        }
        /// <summary>
        /// Starts at -1 so that the constructor's assignment of 0 is a change and raises
        /// CurrentImage.
        /// </summary>
        int _imgIndex = -1;
        List<int> _listSource = [];
        public ProductViewModel()
        {
            for (int i = 1; i <= 10; i++)
            {
                ListSource.Add(i);
            }
            ImgIndex = 0;
            LanguageHelper.LanguageChanged+= LanguageChanged;
        }

        private void LanguageChanged(object? sender, bool e)
        {
            RaisePropertyChanged(nameof(CurrentImage));
        }
    }
}

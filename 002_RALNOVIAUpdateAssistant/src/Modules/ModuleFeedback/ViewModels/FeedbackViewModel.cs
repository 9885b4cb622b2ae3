/*
 * Backs a feedback form: it loads a country, area and city tree from the API into cascading lists,
 * lets the user attach up to five images, and submits everything as one JSON request. OnLoaded
 * flattens the address JSON into _areaSource and _citySource, where each entry points at its
 * parent through ParentId. UpdateAddressList then filters these into AreaList and CityList for the
 * selected country and area. Changing CountryIndex or AreaIndex re-runs that filtering. OnSubmit
 * validates the text fields, reads and base64-encodes the chosen images, and sends them with
 * FeedbackAddress, which joins the current selections.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using RALNOVIA.UpdateAssistant.Base;
using RALNOVIA.UpdateAssistant.Base.Api;
using RALNOVIA.UpdateAssistant.Helpers;
using RALNOVIA.UpdateAssistant.Modules.ModuleFeedback.Models;
using RALNOVIA.UpdateAssistant.Services;
using RALNOVIA.UpdateAssistant.Styles.Langs;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleFeedback.ViewModels
{
    internal class FeedbackViewModel : RALNOVIAViewBase
    {
        private readonly ClientDialogService _dialogService;
        private readonly ApiService _apiService;

        /// <summary>
        /// _apiService supplies the address data and accepts submissions, and _dialogService shows
        /// every validation and result message.
        /// </summary>
        public FeedbackViewModel(ApiService apiService, ClientDialogService dialogService)
        {
            _apiService = apiService;
            _dialogService = dialogService;
        }

        #region Property
        /// <summary>
        /// Sent unchanged as Type in the submit request and reset to 0 after a successful submit.
        /// </summary>
        private int _feedbackType;
        public int FeedbackType
        {
            get { return _feedbackType; }
            set { SetProperty(ref _feedbackType, value); }
        }

        private string _feedbackContent;
        public string FeedbackContent
        {
            get { return _feedbackContent; }
            set { SetProperty(ref _feedbackContent, value); }
        }

        private string _feedbackName;
        public string FeedbackName
        {
            get { return _feedbackName; }
            set { SetProperty(ref _feedbackName, value); }
        }

        private string _feedbackPhone;
        public string FeedbackPhone
        {
            get { return _feedbackPhone; }
            set { SetProperty(ref _feedbackPhone, value); }
        }

        /// <summary>
        /// Joins the selected country, area and city with '-', so country A, area B and city C give
        /// "A-B-C".
        /// </summary>
        public string FeedbackAddress
        {
            get
            {
                // Empty while CountryList is empty, e.g. when the address request failed.
                string country = CountryList.ElementAtOrDefault(CountryIndex)?.Title ?? "";

                string area = AreaList.Any() ? "-" + AreaList[AreaIndex].Title : "";
                string city = CityList.Any() ? "-" + CityList[CityIndex].Title : "";

                // A part made only of dashes is dropped, so a "--" placeholder from OnLoaded turns
                // "-" + "--" into "---" and then into "", leaving just "A".
                if (area.All(p => p == '-'))
                {
                    area = "";
                }
                if (city.All(p => p == '-'))
                {
                    city = "";
                }
                return country + area + city;
            }
        }

        /// <summary>
        /// Holds full file paths; OnSelectImage caps it at five entries, and OnSubmit reads each
        /// path from disk only when submitting.
        /// </summary>
        private ObservableCollection<string> _imageList = new ObservableCollection<string>();
        public ObservableCollection<string> ImageList
        {
            get { return _imageList; }
            set { SetProperty(ref _imageList, value); }
        }

        private int _countryIndex;
        public int CountryIndex
        {
            get { return _countryIndex; }
            set
            {
                // SetProperty returns true only when the value changes, so picking the same
                // country again does not rebuild AreaList and CityList.
                if (SetProperty(ref _countryIndex, value))
                {
                    UpdateAddressList(0);
                }
            }
        }

        private ObservableCollection<AddressModel> _countryList = new ObservableCollection<AddressModel>();

        /// <summary>
        /// 国家
        /// </summary>
        public ObservableCollection<AddressModel> CountryList
        {
            get { return _countryList; }
            set { SetProperty(ref _countryList, value); }
        }

        private int _areaIndex;
        public int AreaIndex
        {
            get { return _areaIndex; }
            set
            {
                // Rebuilds only CityList and leaves the country as it is.
                if (SetProperty(ref _areaIndex, value))
                {
                    UpdateAddressList(1);
                }
            }
        }

        private ObservableCollection<AddressModel> _areaList = new ObservableCollection<AddressModel>();
        /// <summary>
        /// 省份
        /// </summary>
        public ObservableCollection<AddressModel> AreaList
        {
            get { return _areaList; }
            set { SetProperty(ref _areaList, value); }
        }

        private int _cityIndex;
        public int CityIndex
        {
            get { return _cityIndex; }
            set
            {
                // No cascade here, because the city is the last level and FeedbackAddress reads it
                // on demand.
                SetProperty(ref _cityIndex, value);
            }
        }

        private ObservableCollection<AddressModel> _cityList = new ObservableCollection<AddressModel>();
        /// <summary>
        /// 市区
        /// </summary>
        public ObservableCollection<AddressModel> CityList
        {
            get { return _cityList; }
            set { SetProperty(ref _cityList, value); }
        }
        #endregion


        #region Command

        #region LoadedCommand
        /// <summary>
        /// Each read of this property builds a new DelegateCommand around OnLoaded.
        /// </summary>
        public ICommand LoadedCommand => new DelegateCommand<object>(OnLoaded);

        /// <summary>
        /// Flat lists of every area and city across all countries, where ParentId points to the
        /// owning country or area; AreaList and CityList hold only the subset for the current
        /// selection.
        /// </summary>
        private List<AddressModel> _areaSource = new List<AddressModel>();
        private List<AddressModel> _citySource = new List<AddressModel>();
        /// <summary>
        /// Expects a JSON object whose property names are countries, each country's value being an
        /// object whose property names are areas, with each area's value holding its city entries.
        /// Prefills the contact name, rebuilds all address lists, then tries to preselect the
        /// user's location from Global.LocalAddress.
        /// </summary>
        private async void OnLoaded(object obj)
        {
            FeedbackName = Global.UserName;

            var result = await _apiService.GetCountryAddress(Global.Token);
            //存在网络请求异常的情况，如果地址请求有问题，由于地区列表在此处获取，异常会导致意见反馈页白屏。
            if (!result.status || result.data == null || result.data == "")
            {
                return;
            }
            JObject jobject = JObject.Parse(result.data);
            CountryList.Clear();
            _areaSource.Clear();
            _citySource.Clear();
            foreach (var item in jobject)
            {
                AddressModel countryItem = new AddressModel();
                // Country Ids follow the same count-before-Add rule as areas and cities, so they
                // run 0, 1, 2 and match positions in CountryList.
                countryItem.Id = CountryList.Count;
                countryItem.Title = item.Key;
                countryItem.ParentId = -1;
                CountryList.Add(countryItem);

                // A country with no areas still gets one "--" area and one "--" city, so its lists
                // are not empty, and FeedbackAddress later drops these placeholders.
                if (item.Value == null || item.Value.Count() == 0)
                {
                    AddressModel areaItem = new AddressModel();
                    areaItem.Id = _areaSource.Count;
                    areaItem.Title = "--";
                    areaItem.ParentId = countryItem.Id;
                    _areaSource.Add(areaItem);

                    AddressModel cityItem = new AddressModel();
                    cityItem.Id = _citySource.Count;
                    cityItem.Title = "--";
                    cityItem.ParentId = areaItem.Id;
                    _citySource.Add(cityItem);
                }
                else
                {
                    foreach (var areaToken in item.Value)
                    {
                        AddressModel areaItem = new AddressModel();
                        areaItem.Id = _areaSource.Count;
                        // Each area is a property of the country object, named after the area.
                        areaItem.Title = ((JProperty)areaToken).Name;
                        areaItem.ParentId = countryItem.Id;
                        _areaSource.Add(areaItem);

                        // An area without city entries adds nothing to _citySource, so CityList
                        // stays empty while it is selected and the city part of FeedbackAddress is
                        // left out.
                        if (areaToken.Values().Count() != 0)
                        {
                            foreach (var cityToken in areaToken.Values())
                            {
                                AddressModel cityItem = new AddressModel();
                                cityItem.Id = _citySource.Count;
                                cityItem.Title = cityToken.ToString();
                                cityItem.ParentId = areaItem.Id;
                                _citySource.Add(cityItem);
                            }
                        }
                    }
                }
            }
            // Fills AreaList and CityList for the current CountryIndex before any preselection,
            // because the area and city searches below read those lists.
            UpdateAddressList(0);

            //地域选择
            AddressModel addressModel;
            // Matching is by substring, so the first country whose title occurs anywhere in
            // Global.LocalAddress wins. Setting CountryIndex rebuilds AreaList through its setter,
            // which has to happen before the area search, and likewise the area before the city.
            addressModel = CountryList.FirstOrDefault(country => Global.LocalAddress.Contains(country.Title));
            if (addressModel != null)
            {
                CountryIndex = CountryList.IndexOf(addressModel);
            }

            addressModel = AreaList.FirstOrDefault(area => Global.LocalAddress.Contains(area.Title));
            if (addressModel != null)
            {
                AreaIndex = AreaList.IndexOf(addressModel);
            }

            addressModel = CityList.FirstOrDefault(city => Global.LocalAddress.Contains(city.Title));
            if (addressModel != null)
            {
                CityIndex = CityList.IndexOf(addressModel);
            }
        }

        /// <summary>
        /// Type 0 rebuilds AreaList for the selected country and then CityList; any other value
        /// rebuilds only CityList for the selected area. Any exception is swallowed, leaving the
        /// list that was just cleared empty or partly filled.
        /// </summary>
        private void UpdateAddressList(int type)
        {
            try
            {
                if (type == 0)
                {
                    this.AreaList.Clear();
                    int countryId = this.CountryList[this.CountryIndex].Id;
                    // Ids equal the position in _areaSource and _citySource, so ParentId matching
                    // relies on Ids being assigned from Count before each Add.
                    var areas = new List<AddressModel>(this._areaSource).FindAll(p => p.ParentId == countryId);
                    if (areas == null)
                    {
                        return;
                    }
                    foreach (var item in areas)
                    {
                        this.AreaList.Add(item);
                    }
                    // If AreaIndex was already 0 its setter does nothing, so the explicit call
                    // below is what refreshes CityList; if it was not 0, both the setter and the
                    // call rebuild CityList.
                    this.AreaIndex = 0;
                    UpdateAddressList(1);
                }
                else
                {
                    this.CityList.Clear();
                    // Cities are matched on the Id of the area at AreaIndex; with an empty
                    // AreaList this indexer throws and the catch leaves CityList empty.
                    var cities = new List<AddressModel>(this._citySource).FindAll(p => p.ParentId == AreaList[AreaIndex].Id);
                    if (cities == null)
                    {
                        return;
                    }
                    foreach (var item in cities)
                    {
                        this.CityList.Add(item);
                    }
                    this.CityIndex = 0;
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region SelectImageCommand
        public ICommand SelectImageCommand => new DelegateCommand<object>(OnSelectImage);

        /// <summary>
        /// Opens a multi-select picker for jpg, png and bmp files and appends the chosen paths
        /// until ImageList holds five; further files are ignored without a message.
        /// </summary>
        private void OnSelectImage(object obj)
        {
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Title = "Select Image",
                Filter = "Image Files (*.jpg;*.png;*.bmp)|*.jpg;*.png;*.bmp",
                RestoreDirectory = true,
                Multiselect = true
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            var files = dialog.FileNames;

            foreach (var file in files)
            {
                if (ImageList.Count < 5)
                {
                    ImageList.Add(file);
                }
            }
        }
        #endregion

        #region SubmitCommand
        public ICommand SubmitCommand => new DelegateCommand<object>(OnSubmit);

        /// <summary>
        /// Checks content, name and phone in that order and reports only the first missing one; a
        /// string of spaces counts as filled. Images are read and size-checked here, and a failed
        /// read or request ends in the catch below.
        /// </summary>
        private async void OnSubmit(object obj)
        {
            //校验
            if (string.IsNullOrEmpty(FeedbackContent))
            {
                _dialogService.Show(LanguageHelper.FindLangValue("LanTipsContentIsNull"));
                return;
            }
            if (string.IsNullOrEmpty(FeedbackName))
            {
                _dialogService.Show(LanguageHelper.FindLangValue("LanTipsContactNameIsNull"));
                return;
            }
            if (string.IsNullOrEmpty(FeedbackPhone))
            {
                _dialogService.Show(LanguageHelper.FindLangValue("LanTipsPhoneIsNull"));
                return;
            }

            try
            {
                var imageList = new List<object>();
                foreach (var item in this.ImageList)
                {
                    // Each file is read whole; one over 1,048,576 bytes cancels the whole submit
                    // before anything is sent, while exactly 1,048,576 bytes passes.
                    var bytes = File.ReadAllBytes(item);

                    //判断图片大小(限制最大1M)
                    if (bytes.Length > 1048576)
                    {
                        _dialogService.Show(LanguageHelper.FindLangValue("LanTipsImgIsLimit"));
                        return;
                    }

                    // Path.GetExtension keeps the leading dot, so a PNG path gives ".png", and the
                    // content is the file's bytes as base64.
                    var data = new
                    {
                        Extension = Path.GetExtension(item),
                        Content = Convert.ToBase64String(bytes)
                    };
                    imageList.Add(data);
                }

                // These property names become the JSON field names sent to SubmitFeedback, and the
                // address is computed from the selections at this moment.
                var request = new
                {
                    Type = FeedbackType,
                    Content = FeedbackContent,
                    Name = FeedbackName,
                    Contact = FeedbackPhone,
                    Address = FeedbackAddress,
                    ImageList = imageList
                };
                string jsonRequest = JsonConvert.SerializeObject(request);
                bool result = await _apiService.SubmitFeedback(jsonRequest, Global.Token);
                if (result)
                {
                    _dialogService.Show(LanguageHelper.FindLangValue("LanTipsSubmitSuc"));
                    // After success the type, content, phone and images are reset, while the name
                    // and the address selection stay for the next entry.
                    FeedbackType = 0;
                    FeedbackContent = "";
                    FeedbackPhone = "";
                    ImageList.Clear();
                }
                else
                {
                    _dialogService.Show(LanguageHelper.FindLangValue("LanTipsSubmitFail"));
                }
            }
            catch (Exception ex)
            {
                // The error dialog appends the exception message to the localized failure text,
                // and the exception is also written to the log.
                _dialogService.Show(LanguageHelper.FindLangValue("LanTipsSubmitFail") + "：" + ex.Message, "", "", "", false, (int)ClientDialogEnum.Error);
                LogHelper.Instance.LogError("提交反馈", ex);
            }
        }
        #endregion

        #region ClearImageCommand
        public ICommand ClearImageCommand => new DelegateCommand<object>(OnClearImage);

        /// <summary>
        /// Removes all attached images at once.
        /// </summary>
        private void OnClearImage(object obj)
        {
            ImageList.Clear();
        }
        #endregion

        #endregion
    }
}

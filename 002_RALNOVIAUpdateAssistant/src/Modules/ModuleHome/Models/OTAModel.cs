/*
 * Bindable holder for an OTA upgrade: a directory name, a log message, one bin file path and a
 * list of img file paths. Every setter uses SetProperty, so bindings are notified only when a
 * different value is assigned. ImgFilePathList starts as an empty list, and adding to that list in
 * place raises no notification; only assigning a different list does.
 */
using Prism.Mvvm;
using System.Collections.Generic;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleHome.Models
{
    class OTAModel : BindableBase
    {
        private string _dirName;
        public string DirName
        {
            get { return _dirName; }
            set { SetProperty(ref _dirName, value); }
        }

        private string _logMsg;
        public string LogMsg
        {
            get { return _logMsg; }
            set { SetProperty(ref _logMsg, value); }
        }


        #region OTA升级使用
        private string _binFilePath;
        /// <summary>
        /// bin文件路径
        /// </summary>
        public string BinFilePath
        {
            get { return _binFilePath; }
            set { SetProperty(ref _binFilePath, value); }
        }
        private List<string> _imgFilePathList = new List<string>();
        /// <summary>
        /// img文件路径
        /// </summary>
        public List<string> ImgFilePathList
        {
            get { return _imgFilePathList; }
            set { SetProperty(ref _imgFilePathList, value); }
        } 
        #endregion

    }
}

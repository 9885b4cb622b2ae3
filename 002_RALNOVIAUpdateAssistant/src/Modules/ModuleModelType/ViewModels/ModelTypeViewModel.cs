/*
 * Loads flat-cable tables for three machine types from spreadsheets held in object storage, cuts
 * each sheet into per-brand blocks and gives the selected brand's header and rows to the view.
 * OnLoaded lists the stored objects, downloads each type's newest .xlsx when it is not on disk
 * yet, then has GetProductModelListNew parse it, or read the JSON cache beside it, into
 * ProductModelItem blocks named by SetBrandData. SelectedModelIndex picks the type list (0, 1 or
 * any other value) and refills ModelList. ModelIndex then picks a brand and copies its Rows and
 * Header into bound properties. Language changes rename the list entries from Name or NameEN.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Aliyun.OSS;
using Newtonsoft.Json;
using NPOI.SS.Formula;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Prism.Commands;
using RALNOVIA.UpdateAssistant.Base;
using RALNOVIA.UpdateAssistant.Helpers;
using RALNOVIA.UpdateAssistant.Modules.ModuleModelType.Entities;
using RALNOVIA.UpdateAssistant.Modules.ModuleModelType.Models;
using RALNOVIA.UpdateAssistant.Services;
using RALNOVIA.UpdateAssistant.Styles.Langs;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleModelType.ViewModels
{
    internal class ModelTypeViewModel : RALNOVIAViewBase
    {
        private readonly OssService _ossService;
        private ObservableCollection<MachineFlatCableModel> _modelList = [];
        private ObservableCollection<ProductModelRow>? _flatCableData = [];
        /// <summary>
        /// Starts at -1 so that the first assignment of 0 counts as a change and fills the table.
        /// </summary>
        private int _modelIndex = -1;
        private ProductModelRow? _header;
        /// <summary>
        /// Starts at 1, so the second list (M8DataItems) is the default type; its setter has not
        /// run for that value, which is why OnLoaded fills ModelList for it directly.
        /// </summary>
        private int _selectedModelIndex = 1;
        /// <summary>
        /// Set while OnLoaded is working, so that loads do not overlap.
        /// </summary>
        private bool _isLoad;
        public ObservableCollection<MachineFlatCableModel> ModelList
        {
            get => _modelList;
            set => SetProperty(ref _modelList, value);
        }

        public ObservableCollection<ProductModelRow>? FlatCableData
        {
            get => _flatCableData;
            set => SetProperty(ref _flatCableData, value);
        }

        /// <summary>
        /// The setter acts only when the value changes. An index outside the selected list, -1
        /// included, is stored but leaves FlatCableData and Header as they were; with 5 brand
        /// items, 5 changes nothing while 4 shows item 4.
        /// </summary>
        public int ModelIndex
        {
            get => _modelIndex;
            set
            {
                if (SetProperty(ref _modelIndex, value))
                {
                    // Type mapping used throughout: 0 selects M3DataItems, 1 selects M8DataItems
                    // and any other value selects M9DataItems.
                    var dataItems = SelectedModelIndex == 0 ? M3DataItems : SelectedModelIndex == 1 ? M8DataItems : M9DataItems;
                    if (value >= 0 && value < dataItems.Count)
                    {
                        // The rows are copied into a new collection, so the view gets a new object
                        // and the item's own Rows list is not bound.
                        FlatCableData = new ObservableCollection<ProductModelRow>(dataItems[value].Rows);
                        Header = dataItems[value].Header;
                        // MachineModel and ModelBackground are computed from ModelIndex and raise
                        // no change on their own, so they are raised here.
                        RaisePropertyChanged(nameof(MachineModel));
                        RaisePropertyChanged(nameof(ModelBackground));
                    }
                }
            }
        }

        public ProductModelRow? Header
        {
            get => _header;
            set => SetProperty(ref _header, value);
        }
        /// <summary>
        /// Name or NameEN of the item at ModelIndex in the selected type list, picked by the
        /// current UI language; an empty list gives an empty string.
        /// </summary>
        public string MachineModel
        {
            get
            {
                var dataItems = SelectedModelIndex == 0 ? M3DataItems : SelectedModelIndex == 1 ? M8DataItems : M9DataItems;
                if (dataItems.Any())
                {
                    return LanguageHelper.IsChinese ? dataItems[ModelIndex].Name : dataItems[ModelIndex].NameEN;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Hex background of the brand item at ModelIndex; an empty list gives white.
        /// </summary>
        public string ModelBackground
        {
            get
            {
                var dataItems = SelectedModelIndex == 0 ? M3DataItems : SelectedModelIndex == 1 ? M8DataItems : M9DataItems;
                if (dataItems.Any())
                {
                    return dataItems[ModelIndex].Background;
                }
                return "#FFFFFF";
            }
        }
        public bool IsLoad
        {
            get { return _isLoad; }
            set { SetProperty(ref _isLoad , value); }
        }

        public int SelectedModelIndex
        {
            get => _selectedModelIndex;
            set
            {
                if (SetProperty(ref _selectedModelIndex, value))
                {
                    // Same mapping as elsewhere: 1 is M8, 0 is M3 and any other value falls to M9.
                    var dataItems = value switch { 1 => M8DataItems, 0 => M3DataItems, _ => M9DataItems };
                    // ModelList is cleared and refilled in place, so the view keeps bound to the
                    // same collection object.
                    ModelList.Clear();
                    foreach (var item in dataItems)
                    {
                        ModelList.Add(new MachineFlatCableModel() { Name = LanguageHelper.IsChinese ? item.Name : item.NameEN  });
                    }
                    // 先置 -1，原本就选第一个品牌时也要换成新机型的表格
                    _modelIndex = -1;
                    ModelIndex = 0;
                }
            }
        }

        /// <summary>
        /// The three type lists are filled by OnLoaded, which replaces each list with the one
        /// GetProductModelListNew returns.
        /// </summary>
        public List<ProductModelItem> M3DataItems { get; set; } = [];
        public List<ProductModelItem> M8DataItems { get; set; } = [];
        public List<ProductModelItem> M9DataItems { get; set; } = [];

        public ModelTypeViewModel(OssService ossService)
        {
            _ossService = ossService;
            // Subscribes to the shared language event so that the brand names and MachineModel
            // follow the UI language.
            LanguageHelper.LanguageChanged+= LanguageChanged;
        }

        /// <summary>
        /// Name and NameEN stay as loaded; Title takes the name in the new language, the ModelList
        /// entries of the selected machine type are renamed from it and MachineModel is refreshed.
        /// </summary>
        private void LanguageChanged(object? sender, bool e)
        {
            for (int i = 0; i < M3DataItems.Count; i++)
            {
                M3DataItems[i].Title = LanguageHelper.IsChinese ? M3DataItems[i].Name : M3DataItems[i].NameEN;
                M3DataItems[i].Background = M3DataItems[i].Background;
            }
            for (int i = 0; i < M8DataItems.Count; i++)
            {
                M8DataItems[i].Title = LanguageHelper.IsChinese ? M8DataItems[i].Name : M8DataItems[i].NameEN;
                M8DataItems[i].Background = M8DataItems[i].Background;
            }
            for (int i = 0; i < M9DataItems.Count; i++)
            {
                M9DataItems[i].Title = LanguageHelper.IsChinese ? M9DataItems[i].Name : M9DataItems[i].NameEN;
                M9DataItems[i].Background = M9DataItems[i].Background;
            }
            var dataItems = SelectedModelIndex == 0 ? M3DataItems : SelectedModelIndex == 1 ? M8DataItems : M9DataItems;
            // The loop stops at the shorter of the two lists, so entries are renamed only as far
            // as both lists reach.
            for (int i = 0; i < ModelList.Count && i < dataItems.Count; i++)
            {
                ModelList[i].Name = dataItems[i].Title;
            }
            RaisePropertyChanged(nameof(MachineModel));
        }

        /// <summary>
        /// A new DelegateCommand is created each time this property is read.
        /// </summary>
        public ICommand LoadedCommand => new DelegateCommand<object>(OnLoaded);
        void OnLoaded(object obj)
        {
            // The flag is set here on the UI thread, before the task starts, so a second quick
            // call sees it and returns.
            if(IsLoad) return;
            IsLoad = true;
            // The work runs on a thread-pool thread; the changes to ModelList and ModelIndex are
            // sent to the UI thread through the dispatcher.
            _ = Task.Run(async () =>
            {
                // The listing gives each object's Key and LastModified; the three picks below use
                // them.
                var list = await _ossService.ListObjectsAsync("mx-cn-sz", "client/datafile");
                // The newest .xlsx object whose key contains the machine code is used, with case
                // ignored. If none matches, the Key access below throws; the continuation logs it
                // and clears IsLoad so a later load can try again.
                var latestM3Data = list.OrderByDescending(d => d.LastModified).FirstOrDefault(d => d.Key.ToLower().Contains(".xlsx") && d.Key.ToLower().Contains("m3"));
                var latestM8Data = list.OrderByDescending(d => d.LastModified).FirstOrDefault(d => d.Key.ToLower().Contains(".xlsx") && d.Key.ToLower().Contains("m8"));
                var latestM9Data = list.OrderByDescending(d => d.LastModified).FirstOrDefault(d => d.Key.ToLower().Contains(".xlsx") && d.Key.ToLower().Contains("m9"));
                // The local file is named after the last part of the key only, so a newly uploaded
                // file name causes a new download while an unchanged name reuses the copy already
                // on disk.
                var localM3FilePath = Path.Combine(Global.DataFilePath, Path.GetFileName(latestM3Data.Key));
                var localM8FilePath = Path.Combine(Global.DataFilePath, Path.GetFileName(latestM8Data.Key));
                var localM9FilePath = Path.Combine(Global.DataFilePath, Path.GetFileName(latestM9Data.Key));
                if (!File.Exists(localM3FilePath))
                {
                    // Clearing the list before a download makes the Any check below parse the new
                    // file; when the file already exists, a list filled by an earlier load is kept
                    // as it is.
                    M3DataItems.Clear();
                    await _ossService.DownloadFileAsync(latestM3Data.Key, localM3FilePath, "mx-cn-sz");
                }
                if (!File.Exists(localM8FilePath))
                {
                    M8DataItems.Clear();
                    await _ossService.DownloadFileAsync(latestM8Data.Key, localM8FilePath, "mx-cn-sz");
                }
                if (!File.Exists(localM9FilePath))
                {
                    M9DataItems.Clear();
                    await _ossService.DownloadFileAsync(latestM9Data.Key, localM9FilePath, "mx-cn-sz");
                }

                // Any list that is still empty is parsed, so on a first load files already on
                // disk, or their JSON caches, are read too.
                if (!M3DataItems.Any())
                {
                    M3DataItems = GetProductModelListNew(localM3FilePath);
                }
                if (!M9DataItems.Any())
                {
                    M9DataItems = GetProductModelListNew(localM9FilePath);
                }
                // Only the M8 list is pushed into ModelList here, since SelectedModelIndex starts
                // at 1; setting ModelIndex to 0 then fills the table.
                if (!M8DataItems.Any())
                {
                    M8DataItems = GetProductModelListNew(localM8FilePath);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        foreach (var item in M8DataItems)
                        {
                            ModelList.Add(new MachineFlatCableModel() { Name = LanguageHelper.IsChinese ? item.Name : item.NameEN });
                        }
                        ModelIndex = 0;
                    });
                }
                // Cleared here on success; the fault-only continuation clears it when the task
                // throws.
                IsLoad = false;
            }).ContinueWith(t =>
            {
                LogHelper.Instance.LogError("加载型号列表异常", t.Exception);
                IsLoad = false;
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Turns the first sheet of a spreadsheet into brand blocks, one ProductModelItem for each
        /// three-column group. A JSON cache, when present, is returned instead of parsing;
        /// otherwise the sheet is parsed and the cache written. Any exception is logged and the
        /// items built so far are returned, which may be an empty list.
        /// </summary>
        internal List<ProductModelItem> GetProductModelListNew(string fileName)
        {
            List<ProductModelItem> items = [];
            try
            {
                // The whole lower-cased path is searched for "m3", and the result decides both the
                // dropped column and the brand numbering below.
                var isM3File = fileName.ToLower().Contains("m3");
                var directoryPath = Path.GetDirectoryName(fileName);
                var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
                // The JSON cache sits next to the spreadsheet, for example
                // "data/M8_v2.xlsx" becomes "data/M8_v2.json".
                var jsonCachePath = Path.Combine(directoryPath, $"{fileNameWithoutExtension}.json");
                // Once a cache exists it is read in place of the spreadsheet, so the spreadsheet
                // is parsed only for a file name that has no cache yet.
                if(File.Exists(jsonCachePath))
                {
                    var content = File.ReadAllText(jsonCachePath);
                    items = JsonConvert.DeserializeObject<List<ProductModelItem>>(content);
                    return items;
                }
                using (IWorkbook workbook = new XSSFWorkbook(new FileStream(fileName, FileMode.Open), false))
                {
                    List<ProductModelRow> rowModels = [];
                    // Only the first sheet is read.
                    ISheet sheet = workbook.GetSheetAt(0);
                    // Rows run up to the last row number; a missing (blank) row has no row object
                    // and is skipped.
                    for (int i = 0; i <= sheet.LastRowNum; i++)
                    {
                        IRow row = sheet.GetRow(i);
                        if (row == null)
                        {
                            continue;
                        }
                        var rowModel = new ProductModelRow { Cells = [] };
                        // previousIndex is the next column the list expects. Null entries fill
                        // gaps so that list positions follow column numbers: cells at columns 0, 1
                        // and 4 give two nulls at positions 2 and 3.
                        int previousIndex = 0;
                        foreach (ICell cell in row.Cells)
                        {
                            if (previousIndex != cell.ColumnIndex)
                            {
                                for (int j = 0;j < cell.ColumnIndex - previousIndex; j++ )
                                {
                                    rowModel.Cells.Add(null);
                                }
                            }
                            // Column 21 on M3 sheets and column 30 on the others is dropped: the
                            // columns after it move one place left, so the last block lines up.
                            if (cell.ColumnIndex == (isM3File ? 21 : 30) )
                            {
                                previousIndex = cell.ColumnIndex + 1;
                                continue;
                            }
                            ProductModelCell cellModel = new() { Contents = [] };

                            // Only solid fills give a background, with the RGB bytes written as
                            // hex; for example 0xD4, 0xE5, 0xFF gives "#D4E5FF". Other fill
                            // patterns keep white.
                            if (cell.CellStyle.FillPattern == FillPattern.SolidForeground)
                            {
                                byte[] rgb = cell.CellStyle.FillForegroundColorColor.RGB;
                                cellModel.Background = $"#{rgb[0]:X2}{rgb[1]:X2}{rgb[2]:X2}";
                            }

                            switch (cell.CellType)
                            {
                                // A numeric cell becomes a single text piece from the cell's
                                // string form.
                                case CellType.Numeric:
                                    cellModel.Contents.Add(new()
                                    {
                                        Text = cell.ToString()
                                    });
                                    break;

                                // 非文本单元格没有富文本；公式取缓存的结果
                                case CellType.Boolean:
                                case CellType.Error:
                                case CellType.Formula when cell.CachedFormulaResultType != CellType.String:
                                    cellModel.Contents.Add(new()
                                    {
                                        Text = new DataFormatter { UseCachedValuesForFormulaCells = true }.FormatCellValue(cell)
                                    });
                                    break;

                                // Covers string cells, blank cells and formulas whose cached
                                // result is a string; text without formatting runs becomes a
                                // single piece.
                                default:
                                    if (cell.RichStringCellValue.NumFormattingRuns == 0)
                                    {
                                        cellModel.Contents.Add(new()
                                        {
                                            Text = cell.RichStringCellValue.ToString()
                                        });
                                    }
                                    else
                                    {
                                        var richText = (XSSFRichTextString)cell.RichStringCellValue;
                                        // Each formatting run becomes its own text piece with its
                                        // font colour; "ABC" with runs at 0 (length 1) and 1
                                        // (length 2) gives "A" and "BC".
                                        for (var j = 0; j < cell.RichStringCellValue.NumFormattingRuns; j++)
                                        {
                                            var index = richText.GetIndexOfFormattingRun(j);
                                            var length = richText.GetLengthOfFormattingRun(j);
                                            ProductModelCellText cellText = new();
                                            cellText.Text = richText.String.Substring(index, length);
                                            var font = richText.GetFontOfFormattingRun(j) as XSSFFont;
                                            if (font is not null)
                                            {
                                                var color = font.GetXSSFColor();
                                                if (color != null)
                                                {
                                                    var rgb = color.RGB;
                                                    // Only a three-byte RGB colour is used; other
                                                    // colours, and runs with no font or colour, keep the
                                                    // default black.
                                                    if (rgb.Length == 3)
                                                    {
                                                        if (rgb[0] != 0 || rgb[1] != 0 || rgb[2] != 0)
                                                        {
                                                            cellText.Foreground = $"#{rgb[0]:X2}{rgb[1]:X2}{rgb[2]:X2}";
                                                        }
                                                    }
                                                }
                                            }
                                            cellModel.Contents.Add(cellText);
                                        }
                                    }
                                    break;
                            }
                            rowModel.Cells.Add(cellModel);
                            previousIndex = cell.ColumnIndex + 1;
                        }
                        rowModels.Add(rowModel);
                    }
                    // The first row's cell count sets the number of blocks, stepping three columns
                    // at a time; 36 cells give blocks at 0, 3 … 33, so 12 items.
                    for (int i = 0; i < rowModels[0].Cells.Count; i += 3)
                    {
                        var blockRows = new List<ProductModelRow>();
                        ProductModelRow itemRow = new();
                        for (int j = 0; j < rowModels.Count; j++)
                        {
                            try
                            {
                                itemRow = new ProductModelRow();
                                itemRow.Cells = [];
                                var itemRowCell = rowModels[j].Cells[i];
                                // A row joins a block only when the block's first cell exists and
                                // its first text is not empty.
                                if (itemRowCell == null || string.IsNullOrEmpty(itemRowCell.Contents[0].Text))
                                {
                                    continue;
                                }
                                // Three cells are copied per row; when a row is too short, or the
                                // first cell has no text pieces, the exception is caught and that
                                // row is left out of the block.
                                for (int k = 0; k < 3; k++)
                                {
                                    itemRow.Cells.Add(rowModels[j].Cells[i + k]);
                                }
                                blockRows.Add(itemRow);
                            }
                            catch (Exception)
                            {
                            }
                        }
                        // A block is added even when none of its rows passed the check.
                        items.Add(new ProductModelItem() { Rows = blockRows });
                    }
                }
                // Names and colours follow block position, except in M3 files, where block 6 takes
                // case 11 and block 7 takes case 10.
                for (int i = 0; i < items.Count; i++)
                {
                    if (isM3File)
                    {
                        if (i == 6)
                        {
                            SetBrandData(items[i],11);
                        }
                        else if (i == 7)
                        {
                            SetBrandData(items[i],10);
                        }
                        else
                        {
                            SetBrandData(items[i],i); 
                        }
                    }
                    else
                    {
                        SetBrandData(items[i], i);
                    }
                }

                // The cache is written only after a parse with no exception, next to the
                // spreadsheet.
                var json = JsonConvert.SerializeObject(items);
                File.WriteAllText(jsonCachePath, json);
            }
            catch (Exception ex)
            {
                LogHelper.Instance.LogError("序列化型号列表异常",ex);
            }
            return items;
        }
       /// <summary>
       /// The first row of each block becomes its header and is removed from the data rows (a block
       /// without rows gets no header), then the name and colour come from the index. Indexes above
       /// 11 keep empty names.
       /// </summary>
       void SetBrandData(ProductModelItem item,int index)
        {
            var header = item.Rows.FirstOrDefault();
            item.Header = header;
            item.Rows.Remove(header);
            switch (index)
            {
                case 0:
                    item.Name = "Apple系列";
                    item.Background = "#D4E5FF";
                    item.NameEN = "Apple Series";
                    break;
                case 1:
                    item.Name = "三星系列";
                    item.Background = "#9A99FF";
                    item.NameEN = "SAMSUNG Series";
                    break;
                case 2:
                    item.Name = "小米系列";
                    item.Background = "#FF9146";
                    item.NameEN = "Xiaomi Series";
                    break;
                case 3:
                    item.Name = "华为系列";
                    item.Background = "#FF5353";
                    item.NameEN = "Huawei Series";
                    break;
                case 4:
                    item.Name = "VIVO系列";
                    item.Background = "#A1F5A0";
                    item.NameEN = "VIVO Series";
                    break;
                case 5:
                    item.Name = "OPPO系列";
                    item.Background = "#67B369";
                    item.NameEN = "OPPO Series";
                    break;
                case 6:
                    item.Name = "MOTO系列";
                    item.Background = "#B2F0FF";
                    item.NameEN = "MOTO Series";
                    break;
                case 7:
                    item.Name = "传音系列";
                    item.Background = "#FFFEA1";
                    item.NameEN = "TRANSSION Series";
                    break;
                case 8:
                    item.Name = "LG系列";
                    item.Background = "#FF83B9";
                    item.NameEN = "LG Series";
                    break;
                case 9:
                    item.Name = "诺基亚系列";
                    item.Background = "#B1B0FE";
                    item.NameEN = "Nokia Series";
                    break;
                case 10:
                    item.Name = "其他";
                    item.Background = "#CDB2FF";
                    item.NameEN = "Other Series";
                    break;
                case 11:
                    item.Name = "联想系列";
                    item.Background = "#B2F0FF";
                    item.NameEN = "Lenovo Series";
                    break;
            }
        }
    }
}

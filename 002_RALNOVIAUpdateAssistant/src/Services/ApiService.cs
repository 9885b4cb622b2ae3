/*
 * Wraps the updater's HTTP calls: two IP-location lookups, plus login, country, feedback,
 * test-report and firmware-update endpoints under the configured ServiceAPI base URL. Requests go
 * through HttpHelper, JSON is handled by Newtonsoft.Json, and the caller's token is passed on to
 * HttpHelper. Every method except SubmitFeedback catches exceptions and returns a fallback: an
 * empty or partial address, false, or an error message.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using RALNOVIA.UpdateAssistant.Helpers;

namespace RALNOVIA.UpdateAssistant.Services
{
  internal class ApiService
  {
    /// <summary>
    /// Tries the first IP service and joins its four location fields with no separator, so "X",
    /// "Y", "Z" and "W" give "XYZW". If that reply is empty, it asks the second service, whose
    /// reply uses different field names. On an exception the error is logged and the address built
    /// so far is returned.
    /// </summary>
    public async Task<string> GetLocalAddress()
    {
      string address = "";
      try
      {
        string response = await HttpHelper.GetWebRequestAsync(Properties.Settings.Default.FirstIPAPI, null);
        if (!string.IsNullOrEmpty(response))
        {
          dynamic json = JsonConvert.DeserializeObject(response);
          address = string.Format("{0}{1}{2}{3}", json.data.country, json.data.prov, json.data.city, json.data.district);
          string ip = json.ip;
          return address;
        }
        response = await HttpHelper.GetWebRequestAsync(Properties.Settings.Default.SecondIPAPI, null);
        dynamic result = JsonConvert.DeserializeObject(response);
        address = string.Format("{0}{1}{2}{3}", result.country, result.province, result.city, result.area);
        string resultIp = result.ip;
      }
      catch (Exception ex)
      {
        LogHelper.Instance.LogError("获取本地IP归属地", ex);
      }
      return address;
    }

    public async Task<ApiResult<LoginApiResult>> Login(string username,string password)
    {
      ApiResult<LoginApiResult> res = new ApiResult<LoginApiResult>();
      try
      {
        // The anonymous object serializes to {"username":...,"password":...}, using the parameter
        // names as keys.
        var data = new { username, password };
        var json = JsonConvert.SerializeObject(data);
        string url = Properties.Settings.Default.ServiceAPI + "/LoginAndQueryVersion";
        string response = await HttpHelper.PostWebRequestAsync(url, json, null);
        // On success the default result built above is replaced by the server's reply (kept for an
        // empty reply); on failure only its Message is set.
        res = JsonConvert.DeserializeObject<ApiResult<LoginApiResult>>(response) ?? res;
      }
      catch (Exception ex)
      {
        res.Message = ex.Message;
      }
      return res;
    }

    /// <summary>
    /// Returns an anonymous object with status and data, read by callers as dynamic. On success
    /// data is the raw reply text. On failure status is false and data is the exception message.
    /// </summary>
    public async Task<dynamic> GetCountryAddress(string token)
    {
      bool isSuccess = false;
      string tip = null;
      try
      {
        string url = Properties.Settings.Default.ServiceAPI + "/Country";
        string response= await HttpHelper.GetWebRequestAsync(url, token);
        tip = response;
        isSuccess = true;
      }
      catch (Exception ex)
      {
        tip = ex.Message;
      }
      return new { status = isSuccess, data = tip };
    }

    /// <summary>
    /// Has no try/catch, so request or parsing exceptions reach the caller. The JSON body is posted
    /// exactly as given.
    /// </summary>
    public async Task<bool> SubmitFeedback(string json, string token)
    {
      bool res = false;
      string url = Properties.Settings.Default.ServiceAPI + "/Feedback";
      string response = await HttpHelper.PostWebRequestAsync(url, json, token);
      dynamic result = JsonConvert.DeserializeObject(response);
      res = result.success;
      return res;
    }

    public async Task<bool> UploadTestReport(TestRecordDto dto, string token)
    {
      ApiResult res = new ApiResult();
      try
      {
        string url = Properties.Settings.Default.ServiceAPI + "/UploadTestRecord";
        // Wraps the single dto in a list, so the server receives a JSON array with one record.
        string json = JsonConvert.SerializeObject(new List<TestRecordDto>() { dto });
        string response = await HttpHelper.PostWebRequestAsync(url, json, token);
        res = JsonConvert.DeserializeObject<ApiResult>(response) ?? res;
      }
      catch (Exception ex)
      {
        LogHelper.Instance.LogError("上传测试报告接口", ex);
      }
      // If the request or parsing fails or the reply is empty, the default ApiResult is returned,
      // so Success keeps its default value.
      return res.Success;
    }

    /// <summary>
    /// Posts the request to FirmwareUpdateV2 and reads the reply's success field. Any exception is
    /// logged and false is returned.
    /// </summary>
    public async Task<bool> UpdateFWVersion(FirmwareUpdateRequestDto dto, string token)
    {
      bool isSuccess = false;
      try
      {
        string url = Properties.Settings.Default.ServiceAPI + "/FirmwareUpdateV2";
        string json = JsonConvert.SerializeObject(dto);
        string response = await HttpHelper.PostWebRequestAsync(url, json, token);
        dynamic res = JsonConvert.DeserializeObject(response);
        isSuccess = res.success;
      }
      catch (Exception ex)
      {
        LogHelper.Instance.LogError("上传测试报告接口", ex);
      }
      return isSuccess;
    }
  }

  public class TestRecordDto
  {
    public string DeviceId { get; set; }

    /// <summary>
    /// Unless the caller sets them, Ip and Remark are serialized with these default strings.
    /// </summary>
    public string Ip { get; set; } = "UnKnow";

    public string Remark { get; set; } = "NoSetting";

    public List<ProductTypeRq> Records { get; set; }
  }

  public class ProductTypeRq
  {
    public string ProductType { get; set; }
    public int Count { get; set; }
  }

  public class FirmwareUpdateRequestDto
  {
    /// <summary>
    /// Both flags default to false, so only the ones set to true are sent as true.
    /// </summary>
    public bool IsUpdateM8 { get; set; } = false;

    public bool IsUpdateM9 { get; set; } = false;

    public string UpdateLogs { get; set; }

    public string UpdateRemark { get; set; }
  }
}

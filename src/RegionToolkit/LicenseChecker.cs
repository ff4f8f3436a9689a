/*
 * Decides whether the tool may run and which named features are on. State lives in static fields
 * guarded by one lock and is saved under a per-user registry key. Initialize loads the saved code,
 * expiry and last-validation stamp to set a status without any network call. ValidateLicense or
 * ValidateLicenseAsync send the code to the activation endpoint, pick the status, expire and
 * features fields out of the reply, and on success write them back to the registry. Has and
 * IsLicensed read that state; a NetworkError status still counts as licensed while the registry
 * shows an unexpired expiry and a validation at most seven days old.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RegionToolkit
{
    /// <summary>
    /// Static, so every caller in the process shares one status, one cached code and expiry, and
    /// one feature dictionary.
    /// </summary>
    public static class LicenseChecker
    {
        /// <summary>
        /// Starts as NotLicensed, so IsLicensed and Has return false until Initialize or a
        /// validation sets another status.
        /// </summary>
        private static LicenseStatus _currentStatus = LicenseStatus.NotLicensed;
        /// <summary>
        /// Makes the registry load in Initialize run at most once per process; the TLS setting
        /// placed before this check runs on every call.
        /// </summary>
        private static bool _initOnce = false;
        /// <summary>
        /// Filled by the registry load and by UpdateStatus; IsLocalLicenseValid compares the
        /// entered code against this value.
        /// </summary>
        private static string _cachedLicenseCode = null;
        /// <summary>
        /// Expiry paired with the cached code; a value later than now lets a matching code skip the
        /// network call.
        /// </summary>
        private static DateTime? _cachedExpireDate = null;
        
        // 功能缓存
        private static readonly object _lockObject = new object();
        /// <summary>
        /// Used only by the async path; the synchronous path builds its own HttpWebRequest per call
        /// instead.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        // 功能字典 - 使用字典加速查找
        private static Dictionary<string, bool> _featureDict = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        // 注册表路径
        private const string REGISTRY_KEY = @"Software\RegionToolkit";
        /// <summary>
        /// Value names inside the key; the expire and last-validation values are stored as
        /// "yyyy-MM-dd HH:mm:ss" text and read back with DateTime.TryParse.
        /// </summary>
        private const string LICENSE_CODE_VALUE = "LicenseCode";
        private const string LICENSE_EXPIRE_VALUE = "LicenseExpire";
        private const string LAST_VALIDATION_VALUE = "LastValidation";
        private const string FEATURES_VALUE = "Features";
        /// <summary>
        /// Offline window in days, counted from the last-validation stamp: a stamp 5 days old gives
        /// 5 &lt;= 7 and passes, one 7.5 days old fails.
        /// </summary>
        private const int OFFLINE_GRACE_DAYS = 7;

        // API配置
        private static readonly string API_URL = ServiceUrl.Resolve("https://pelnolin.example/api/activate.php");
        /// <summary>
        /// Inserted into the Expired status text built by GetStatusText.
        /// </summary>
        private const string WECHAT_ACCOUNT = "fensalix";

        #region 公共属性

        /// <summary>
        /// 获取当前授权状态
        /// </summary>
        public static LicenseStatus CurrentStatus
        {
            get
            {
                // Reads under the same lock that UpdateStatus and the loaders write under, so a
                // caller never sees a half-updated state.
                lock (_lockObject)
                {
                    return _currentStatus;
                }
            }
        }

        /// <summary>
        /// 是否已授权
        /// </summary>
        public static bool IsLicensed
        {
            get
            {
                // Goes through CurrentStatus so the lock is taken; Has calls this while already
                // holding the lock, which works because a C# lock can be re-entered by the same
                // thread.
                var status = CurrentStatus;
                // Only Valid passes at once; NotLicensed, Expired and ServerError all fall through
                // to false.
                if (status == LicenseStatus.Valid)
                    return true;
                else if (status == LicenseStatus.NetworkError)
                {
                    // 网络错误时检查是否在宽限期内
                    return IsWithinGracePeriod();
                }

                return false;
            }
        }

        /// <summary>
        /// 检查是否拥有特定功能权限
        /// </summary>
        /// <param name="feature">功能名称（如Area、Length、Query）</param>
        public static bool Has(string feature)
        {
            // The whole check runs under the lock so ParseFeatures or ClearLicense on another
            // thread cannot clear the dictionary between the licence test and the lookup.
            lock (_lockObject)
            {
                System.Diagnostics.Debug.WriteLine($"[LicenseChecker.Has] 检查功能: {feature}");
                System.Diagnostics.Debug.WriteLine($"[LicenseChecker.Has] 授权状态: {_currentStatus}");
                // Evaluating IsLicensed here already does the full licence test, including a
                // registry read when the status is NetworkError.
                System.Diagnostics.Debug.WriteLine($"[LicenseChecker.Has] IsLicensed: {IsLicensed}");
                System.Diagnostics.Debug.WriteLine($"[LicenseChecker.Has] 当前功能列表: {string.Join(",", _featureDict.Keys)}");

                if (!IsLicensed)
                {
                    System.Diagnostics.Debug.WriteLine($"[LicenseChecker.Has] 未授权，返回false");
                    return false;
                }

                // A null or empty feature name is never granted, even when licensed.
                if (string.IsNullOrEmpty(feature))
                {
                    System.Diagnostics.Debug.WriteLine($"[LicenseChecker.Has] 功能名为空，返回false");
                    return false;
                }

                // The dictionary compares names ignoring case, so "area" finds an "Area" entry;
                // names not present return false.
                if (_featureDict.TryGetValue(feature, out bool enabled))
                {
                    System.Diagnostics.Debug.WriteLine($"[LicenseChecker.Has] 找到功能 {feature}: {enabled}");
                    return enabled;
                }

                System.Diagnostics.Debug.WriteLine($"[LicenseChecker.Has] 未找到功能 {feature}，返回false");
                return false;
            }
        }

        /// <summary>
        /// 获取缓存的内测邀请码
        /// </summary>
        public static string CachedLicenseCode
        {
            get
            {
                lock (_lockObject)
                {
                    return _cachedLicenseCode;
                }
            }
        }

        /// <summary>
        /// 获取缓存的过期时间
        /// </summary>
        public static DateTime? CachedExpireDate
        {
            get
            {
                lock (_lockObject)
                {
                    return _cachedExpireDate;
                }
            }
        }

        /// <summary>
        /// 获取最后验证日期
        /// </summary>
        public static DateTime? LastValidationDate
        {
            // Read fresh from the registry on every access, not from a cached field; null when the
            // key or value is missing, unparsable, or the read throws.
            get
            {
                try
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY))
                    {
                        if (key != null)
                        {
                            var validationStr = key.GetValue(LAST_VALIDATION_VALUE) as string;
                            // TryParse returns false for a null string, so a missing value falls
                            // through to null.
                            if (DateTime.TryParse(validationStr, out DateTime validationDate))
                            {
                                return validationDate;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"获取最后验证时间失败: {ex.Message}");
                }

                return null;
            }
        }


        #endregion

        #region 公共方法

        /// <summary>
        /// 初始化授权检查器
        /// </summary>
        public static void Initialize()
        {
            // 启用TLS 1.2，确保与HTTPS服务器的兼容性
            System.Net.ServicePointManager.SecurityProtocol |= 
                SecurityProtocolType.Tls12;
            
            // The protocol flag is OR-ed in before this check, so it keeps any protocols already
            // enabled and is reapplied on every call.
            if (_initOnce) return;
            // Set before loading, so a load that fails is not tried again on a later call.
            _initOnce = true;

            try
            {
                // 直接从注册表加载，不显示弹窗
                LoadLicenseFromRegistryQuiet();
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"LicenseChecker初始化失败: {ex.Message}");
                // Leaves the process unlicensed if loading threw, so Has returns false for every
                // feature.
                _currentStatus = LicenseStatus.NotLicensed;
            }
        }

        /// <summary>
        /// 验证内测邀请码（同步方式，兼容具体项目）
        /// </summary>
        public static LicenseStatus ValidateLicense(string licenseCode, bool forceValidate = false)
        {
            // 检查空码
            if (string.IsNullOrWhiteSpace(licenseCode))
            {
                // A blank or whitespace-only code changes only the status; the cached code and
                // expiry stay because UpdateStatus ignores null arguments.
                UpdateStatus(LicenseStatus.NotLicensed);
                return LicenseStatus.NotLicensed;
            }

            // 如果不是强制验证，先检查本地内测是否有效
            if (!forceValidate && IsLocalLicenseValid(licenseCode))
            {
                Debug.WriteLine("本地内测有效，跳过网络验证");
                // Returns Valid without calling UpdateStatus, so the stored status keeps whatever
                // value it had before this call.
                return LicenseStatus.Valid;
            }

            try
            {
                // 构建请求URL
                var requestUrl = $"{API_URL}?code={Uri.EscapeDataString(licenseCode)}";

                // 发送GET请求 - 同步阻塞方式
                string responseJson;

                // 使用 HttpWebRequest 替代 HttpClient.GetStringAsync() 避免死锁
                var request = (HttpWebRequest)WebRequest.Create(requestUrl);
                // Timeout is in milliseconds, so 8000 is eight seconds; running out raises
                // WebException, which the network branch below handles.
                request.Timeout = 8000; // 8秒超时
                request.UserAgent = "RegionToolkit/1.0";

                // GetResponse also throws WebException for error status codes, so a 4xx or 5xx
                // reply takes the network branch, not the ServerError branch.
                using (var webResponse = (HttpWebResponse)request.GetResponse())
                using (var stream = webResponse.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {
                    responseJson = reader.ReadToEnd();
                }

                // 解析响应
                var response = ParseLicenseResponse(responseJson);
                // Null only when the body was empty or parsing threw; a reply lacking fields still
                // yields an object with those fields null.
                if (response == null)
                {
                    UpdateStatus(LicenseStatus.ServerError);
                    return LicenseStatus.ServerError;
                }

                // 检查授权状态
                if (response.Status?.ToLower() != "ok")
                {
                    UpdateStatus(LicenseStatus.NotLicensed);
                    return LicenseStatus.NotLicensed;
                }

                // 解析功能权限
                ParseFeatures(response.Features);

                // 更新本地缓存
                SaveFeaturesToRegistry(response.Features);

                // 解析过期时间
                if (DateTime.TryParse(response.Expire, out DateTime expireDate))
                {
                    // 检查是否已过期
                    if (expireDate > DateTime.Now)
                    {
                        // 内测有效，保存到注册表
                        SaveLicenseToRegistry(licenseCode, expireDate);
                        UpdateStatus(LicenseStatus.Valid, licenseCode, expireDate);
                        return LicenseStatus.Valid;
                    }
                    else
                    {
                        // Caches the code and expiry in memory only; nothing about an expired code
                        // is written to the registry.
                        UpdateStatus(LicenseStatus.Expired, licenseCode, expireDate);
                        return LicenseStatus.Expired;
                    }
                }
                else
                {
                    // 服务器返回的OK但expire格式异常
                    UpdateStatus(LicenseStatus.ServerError);
                    return LicenseStatus.ServerError;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is WebException)
            {
                // 网络错误或超时
                Debug.WriteLine($"网络请求失败: {ex.Message}");

                // 如果内测本地有效，可以允许离线使用
                if (IsLocalLicenseValid(licenseCode))
                {
                    Debug.WriteLine("网络验证失败，但本地内测有效");
                    return LicenseStatus.NetworkError;
                }

                // From here IsLicensed depends on the registry grace window rather than on the
                // status alone.
                UpdateStatus(LicenseStatus.NetworkError);
                return LicenseStatus.NetworkError;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"授权验证失败: {ex.Message}");
                UpdateStatus(LicenseStatus.ServerError);
                return LicenseStatus.ServerError;
            }
        }

        /// <summary>
        /// 验证内测邀请码（异步方式）
        /// </summary>
        public static async Task<LicenseStatus> ValidateLicenseAsync(string licenseCode, bool forceValidate = false)
        {
            // 检查空码
            if (string.IsNullOrWhiteSpace(licenseCode))
            {
                // Same flow as the synchronous method; only the transport and the caught exception
                // types differ.
                UpdateStatus(LicenseStatus.NotLicensed);
                return LicenseStatus.NotLicensed;
            }

            // 如果不是强制验证，先检查本地内测是否有效
            if (!forceValidate && IsLocalLicenseValid(licenseCode))
            {
                Debug.WriteLine("本地内测有效，跳过网络验证");
                return LicenseStatus.Valid;
            }

            try
            {
                // 构建请求URL
                var requestUrl = $"{API_URL}?code={Uri.EscapeDataString(licenseCode)}";

                // 发送GET请求 - 使用异步方式
                var responseJson = await _httpClient.GetStringAsync(requestUrl);

                // 解析响应
                var response = ParseLicenseResponse(responseJson);
                if (response == null)
                {
                    UpdateStatus(LicenseStatus.ServerError);
                    return LicenseStatus.ServerError;
                }

                // 检查授权状态
                if (response.Status?.ToLower() != "ok")
                {
                    UpdateStatus(LicenseStatus.NotLicensed);
                    return LicenseStatus.NotLicensed;
                }

                // 解析功能权限
                ParseFeatures(response.Features);

                // 更新本地缓存
                SaveFeaturesToRegistry(response.Features);

                // 解析过期时间
                if (DateTime.TryParse(response.Expire, out DateTime expireDate))
                {
                    // 检查是否已过期
                    if (expireDate > DateTime.Now)
                    {
                        // 内测有效，保存到注册表
                        SaveLicenseToRegistry(licenseCode, expireDate);
                        UpdateStatus(LicenseStatus.Valid, licenseCode, expireDate);
                        return LicenseStatus.Valid;
                    }
                    else
                    {
                        UpdateStatus(LicenseStatus.Expired, licenseCode, expireDate);
                        return LicenseStatus.Expired;
                    }
                }
                else
                {
                    // 服务器返回的OK但expire格式异常
                    UpdateStatus(LicenseStatus.ServerError);
                    return LicenseStatus.ServerError;
                }
            }
            catch (HttpRequestException ex)
            {
                // 网络错误或超时
                Debug.WriteLine($"网络请求失败: {ex.Message}");

                // 如果内测本地有效，可以允许离线使用
                if (IsLocalLicenseValid(licenseCode))
                {
                    Debug.WriteLine("网络验证失败，但本地内测有效");
                    // As in the synchronous path, the status is left unchanged when the cached
                    // code still matches.
                    return LicenseStatus.NetworkError;
                }

                UpdateStatus(LicenseStatus.NetworkError);
                return LicenseStatus.NetworkError;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"授权验证失败: {ex.Message}");
                UpdateStatus(LicenseStatus.ServerError);
                return LicenseStatus.ServerError;
            }
        }

        /// <summary>
        /// 检查本地内测是否有效
        /// </summary>
        private static bool IsLocalLicenseValid(string licenseCode)
        {
            // Uses only the in-memory cache, no registry read; the code comparison is ordinal, so
            // "abc" does not match a cached "ABC".
            try
            {
                // 检查缓存的内测是否匹配
                if (string.IsNullOrEmpty(_cachedLicenseCode) ||
                    string.IsNullOrEmpty(licenseCode))
                    return false;

                if (_cachedLicenseCode != licenseCode)
                    return false;

                // 检查是否过期
                if (!_cachedExpireDate.HasValue)
                    return false;

                // True only for an expiry strictly in the future; a cached code with no expiry was
                // rejected just above.
                return _cachedExpireDate.Value > DateTime.Now;
            }
            catch
            {
                return false;
            }
        }



        /// <summary>
        /// 显示内测邀请码输入对话框
        /// </summary>
        public static string ShowLicenseInputDialog()
        {
            // Builds a modal form and returns the trimmed text on OK, or null on cancel, close or
            // error; spaces-only input comes back as an empty string, which validation treats as
            // unlicensed.
            try
            {
                using (var form = new Form())
                {
                    form.Text = "输入内测邀请码";
                    form.Size = new System.Drawing.Size(400, 200);
                    form.StartPosition = FormStartPosition.CenterScreen;
                    form.FormBorderStyle = FormBorderStyle.FixedDialog;
                    form.MaximizeBox = false;
                    form.MinimizeBox = false;

                    var label = new Label
                    {
                        Text = "请输入从微信公众号『fensalix』领取的内测邀请码：",
                        Location = new System.Drawing.Point(20, 20),
                        Size = new System.Drawing.Size(350, 40),
                        Font = new System.Drawing.Font("Microsoft YaHei UI", 9F)
                    };

                    // MaxLength caps input at 50 characters.
                    var textBox = new TextBox
                    {
                        Location = new System.Drawing.Point(20, 70),
                        Size = new System.Drawing.Size(350, 25),
                        Font = new System.Drawing.Font("Microsoft YaHei UI", 9F),
                        MaxLength = 50
                    };

                    var btnOK = new Button
                    {
                        Text = "确定",
                        Location = new System.Drawing.Point(200, 120),
                        Size = new System.Drawing.Size(75, 30),
                        DialogResult = DialogResult.OK
                    };

                    var btnCancel = new Button
                    {
                        Text = "取消",
                        Location = new System.Drawing.Point(295, 120),
                        Size = new System.Drawing.Size(75, 30),
                        DialogResult = DialogResult.Cancel
                    };

                    form.Controls.AddRange(new Control[] { label, textBox, btnOK, btnCancel });
                    // Enter presses OK and Esc presses Cancel through these two properties.
                    form.AcceptButton = btnOK;
                    form.CancelButton = btnCancel;

                    textBox.Focus();

                    // ShowDialog blocks until a button sets DialogResult; closing with the
                    // title-bar button yields Cancel.
                    if (form.ShowDialog() == DialogResult.OK)
                    {
                        return textBox.Text?.Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"显示内测邀请码输入对话框失败: {ex.Message}");
                // Any failure building or showing the form is reported to the user, and the method
                // then returns null.
                System.Windows.Forms.MessageBox.Show("显示内测邀请码输入对话框失败，请重试。", "错误",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }

            return null;
        }

        /// <summary>
        /// 显示内测过期提示对话框
        /// </summary>
        public static void ShowExpiredLicenseDialog()
        {
            try
            {
                // Shown only when called; nothing in the validation methods calls this itself.
                var message = "您的内测邀请码已过期，请前往公众号『fensalix』免费领取新的内测邀请码。";
                MessageBox.Show(message, "内测过期", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"显示内测过期对话框失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 显示内测状态信息
        /// </summary>
        public static void ShowLicenseStatusDialog()
        {
            try
            {
                // Text and icon each read CurrentStatus separately, so both follow the status at
                // the moment of the call.
                var statusText = GetStatusText();
                var title = "内测状态";
                var icon = GetStatusIcon();

                MessageBox.Show(statusText, title, MessageBoxButtons.OK, icon);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"显示内测状态对话框失败: {ex.Message}");
            }

        }

        #endregion

        #region 私有方法

        /// <summary>
        /// 解析内测验证响应
        /// </summary>
        private static LicenseResponse ParseLicenseResponse(string json)
        {
            // Pulls fields with regular expressions instead of a JSON parser; only quoted string
            // values match, so {"status":"ok","features":"Area,Length"} gives Status "ok" and
            // Features "Area,Length", while unquoted or missing fields stay null.
            try
            {
                if (string.IsNullOrEmpty(json))
                    return null;

                var response = new LicenseResponse();

                // 使用正则表达式解析 JSON 字段
                var statusMatch = Regex.Match(json, "\"status\"\\s*:\\s*\"([^\"]*)\"");
                if (statusMatch.Success)
                    response.Status = statusMatch.Groups[1].Value;

                var expireMatch = Regex.Match(json, "\"expire\"\\s*:\\s*\"([^\"]*)\"");
                if (expireMatch.Success)
                    response.Expire = expireMatch.Groups[1].Value;

                var messageMatch = Regex.Match(json, "\"message\"\\s*:\\s*\"([^\"]*)\"");
                if (messageMatch.Success)
                    response.Message = messageMatch.Groups[1].Value;

                var featuresMatch = Regex.Match(json, "\"features\"\\s*:\\s*\"([^\"]*)\"");
                if (featuresMatch.Success)
                    response.Features = featuresMatch.Groups[1].Value;

                return response;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 解析功能列表字符串，构建功能字典
        /// </summary>
        private static void ParseFeatures(string features)
        {
            // Clears first, so a new list replaces the old one rather than merging; a null or
            // empty string leaves the dictionary empty and Has then returns false for every name
            // even when licensed.
            lock (_lockObject)
            {
                _featureDict.Clear();

                if (string.IsNullOrEmpty(features))
                    return;

                // 解析逗号分隔的功能列表
                var featureList = features.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var item in featureList)
                {
                    var feature = item.Trim();
                    if (!string.IsNullOrEmpty(feature))
                    {
                        // Every listed name is stored as true; names differing only in case
                        // collapse into one key because of the dictionary's comparer.
                        _featureDict[feature] = true;
                    }
                }
            }
        }

        /// <summary>
        /// Called while the caller already holds the lock; a missing or empty stored list, or a
        /// read failure, gives the default Area, Length and Query set.
        /// </summary>
        private static void LoadFeaturesFromRegistry(RegistryKey key)
        {
            try
            {
                var featuresStr = key.GetValue(FEATURES_VALUE) as string;
                if (!string.IsNullOrEmpty(featuresStr))
                {
                    // A stored string of only separators, such as ",,", parses to an empty
                    // dictionary rather than the defaults.
                    ParseFeatures(featuresStr);
                }
                else
                {
                    // 如果没有保存的功能列表，使用默认配置
                    lock (_lockObject)
                    {
                        _featureDict.Clear();
                        _featureDict["Area"] = true;
                        _featureDict["Length"] = true;
                        _featureDict["Query"] = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"从注册表加载功能列表失败: {ex.Message}");
                // 出错时使用默认功能列表
                lock (_lockObject)
                {
                    _featureDict.Clear();
                    _featureDict["Area"] = true;
                    _featureDict["Length"] = true;
                    _featureDict["Query"] = true;
                }
            }
        }

        /// <summary>
        /// 检查是否在离线宽限期内
        /// </summary>
        private static bool IsWithinGracePeriod()
        {
            // Reads the registry directly; both stored values must parse, the expiry must still be
            // in the future, and the last validation must be at most seven days old, e.g. three
            // days old with a later expiry returns true.
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY))
                {
                    if (key != null)
                    {
                        var lastValidationStr = key.GetValue(LAST_VALIDATION_VALUE) as string;
                        var expireDateStr = key.GetValue(LICENSE_EXPIRE_VALUE) as string;

                        if (DateTime.TryParse(lastValidationStr, out DateTime lastValidation) &&
                            DateTime.TryParse(expireDateStr, out DateTime expireDate))
                        {
                            // 检查内测是否已过期
                            if (expireDate <= DateTime.Now)
                                return false;

                            // 检查是否在宽限期内
                            var timeSinceValidation = DateTime.Now - lastValidation;
                            return timeSinceValidation.TotalDays <= OFFLINE_GRACE_DAYS;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"检查宽限期失败: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// 清除内测信息
        /// </summary>
        public static void ClearLicense()
        {
            try
            {
                // Passing false means a missing key is not an error; if the delete throws, the
                // in-memory state below is left as it was because it sits in the same try.
                Registry.CurrentUser.DeleteSubKeyTree(REGISTRY_KEY, false);
                lock (_lockObject)
                {
                    _cachedLicenseCode = null;
                    _cachedExpireDate = null;
                    _currentStatus = LicenseStatus.NotLicensed;
                    _featureDict.Clear();
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"清除内测信息失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 从注册表静默加载内测信息（不显示弹窗）- 启动时使用
        /// </summary>
        private static void LoadLicenseFromRegistryQuiet()
        {
            // Sets the fields directly under the lock instead of through UpdateStatus; when the
            // key is absent or the code or expiry is empty or unparsable, nothing changes and the
            // status stays as it was.
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY))
                {
                    if (key != null)
                    {
                        var licenseCode = key.GetValue(LICENSE_CODE_VALUE) as string;
                        var expireDateStr = key.GetValue(LICENSE_EXPIRE_VALUE) as string;

                        if (!string.IsNullOrEmpty(licenseCode) && !string.IsNullOrEmpty(expireDateStr))
                        {
                            if (DateTime.TryParse(expireDateStr, out DateTime expireDate))
                            {
                                lock (_lockObject)
                                {
                                    _cachedLicenseCode = licenseCode;
                                    _cachedExpireDate = expireDate;

                                    // Only that the last-validation stamp parses matters here; its
                                    // age is checked only by IsWithinGracePeriod.
                                    if (expireDate > DateTime.Now)
                                    {
                                        var lastValidationStr = key.GetValue(LAST_VALIDATION_VALUE) as string;
                                        if (!string.IsNullOrEmpty(lastValidationStr) && DateTime.TryParse(lastValidationStr, out DateTime lastValidation))
                                        {
                                            // 内测处于有效期
                                            _currentStatus = LicenseStatus.Valid;
                                            // Feature loading re-enters the lock already held
                                            // here, which a C# lock allows.
                                            LoadFeaturesFromRegistry(key); // 从注册表加载功能列表

                                            // 为现有用户添加Query功能支持 - 兼容性处理
                                            lock (_lockObject)
                                            {
                                                // A stored list without Query gains it, and the
                                                // joined keys are written back, so "Area,Length"
                                                // becomes "Area,Length,Query".
                                                if (!_featureDict.ContainsKey("Query"))
                                                {
                                                    _featureDict["Query"] = true;
                                                    Debug.WriteLine("[LicenseChecker] 为现有用户自动添加Query功能");
                                                    // 更新注册表中的功能列表
                                                    try
                                                    {
                                                        var updatedFeatures = string.Join(",", _featureDict.Keys);
                                                        key.SetValue(FEATURES_VALUE, updatedFeatures);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Debug.WriteLine($"保存Query功能到注册表失败: {ex.Message}");
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // 没有验证记录，需要重新验证
                                            _currentStatus = LicenseStatus.NetworkError;
                                        }
                                    }
                                    else
                                    {
                                        // 内测已过期
                                        _currentStatus = LicenseStatus.Expired;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"从注册表加载内测信息失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 从注册表加载内测信息
        /// </summary>
        private static void LoadLicenseFromRegistry()
        {
            // Same decisions as the quiet loader, but the Valid status is set through UpdateStatus
            // after the feature step, and the Query write-back opens its own key for writing.
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY))
                {
                    if (key != null)
                    {
                        var licenseCode = key.GetValue(LICENSE_CODE_VALUE) as string;
                        var expireDateStr = key.GetValue(LICENSE_EXPIRE_VALUE) as string;

                        if (!string.IsNullOrEmpty(licenseCode) && !string.IsNullOrEmpty(expireDateStr))
                        {
                            if (DateTime.TryParse(expireDateStr, out DateTime expireDate))
                            {
                                lock (_lockObject)
                                {
                                    _cachedLicenseCode = licenseCode;
                                    _cachedExpireDate = expireDate;

                                    if (expireDate > DateTime.Now)
                                    {
                                        var lastValidationStr = key.GetValue(LAST_VALIDATION_VALUE) as string;
                                        if (!string.IsNullOrEmpty(lastValidationStr) && DateTime.TryParse(lastValidationStr, out DateTime lastValidation))
                                        {
                                            LoadFeaturesFromRegistry(key); // 从注册表加载功能列表

                                            // 为现有用户添加Query功能支持 - 兼容性处理
                                            lock (_lockObject)
                                            {
                                                if (!_featureDict.ContainsKey("Query"))
                                                {
                                                    _featureDict["Query"] = true;
                                                    Debug.WriteLine("[LicenseChecker] 为现有用户自动添加Query功能");
                                                    // 更新注册表中的功能列表
                                                    try
                                                    {
                                                        var updatedFeatures = string.Join(",", _featureDict.Keys);
                                                        // CreateSubKey opens the key writable and creates it
                                                        // if it is absent.
                                                        using (var updateKey = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY))
                                                        {
                                                            updateKey?.SetValue(FEATURES_VALUE, updatedFeatures);
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Debug.WriteLine($"保存Query功能到注册表失败: {ex.Message}");
                                                    }
                                                }
                                            }

                                            // Called while the lock is already held; UpdateStatus
                                            // takes it again on the same thread.
                                            UpdateStatus(LicenseStatus.Valid, licenseCode, expireDate);
                                        }
                                        else
                                        {
                                            // 没有验证记录，需要重新验证
                                            _currentStatus = LicenseStatus.NetworkError;
                                        }
                                    }
                                    else
                                    {
                                        // 内测已过期
                                        _currentStatus = LicenseStatus.Expired;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"从注册表加载内测信息失败: {ex.Message}");
            }
        }



        /// <summary>
        /// 保存内测信息到注册表
        /// </summary>
        private static void SaveLicenseToRegistry(string licenseCode, DateTime expireDate)
        {
            // A failed write is only logged, so memory can say Valid while the registry keeps
            // older values that a later start would load.
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY))
                {
                    if (key != null)
                    {
                        key.SetValue(LICENSE_CODE_VALUE, licenseCode);
                        // Written in a fixed pattern that DateTime.TryParse reads back in the
                        // loaders and the grace check.
                        key.SetValue(LICENSE_EXPIRE_VALUE, expireDate.ToString("yyyy-MM-dd HH:mm:ss"));
                        // This stamp is the start of the seven-day offline window.
                        key.SetValue(LAST_VALIDATION_VALUE, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"保存内测信息到注册表失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 保存功能列表到注册表
        /// </summary>
        private static void SaveFeaturesToRegistry(string features)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY))
                {
                    if (key != null)
                    {
                        // A null list is saved as the three defaults, while ParseFeatures leaves
                        // the in-memory dictionary empty for null, so the two differ until the
                        // next start loads the saved list.
                        key.SetValue(FEATURES_VALUE, features ?? "Area,Length,Query");  // 默认功能列表
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"保存功能列表到注册表失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 更新状态
        /// </summary>
        public static void UpdateStatus(LicenseStatus status, string licenseCode = null, DateTime? expireDate = null)
        {
            // Null or missing arguments leave the cached code and expiry as they are, so only
            // ClearLicense resets them to null.
            lock (_lockObject)
            {
                _currentStatus = status;

                if (licenseCode != null)
                {
                    _cachedLicenseCode = licenseCode;
                }

                if (expireDate.HasValue)
                {
                    _cachedExpireDate = expireDate.Value;
                }
            }
        }

        /// <summary>
        /// 获取状态文本
        /// </summary>
        private static string GetStatusText()
        {
            // Each LastValidationDate access is a separate registry read.
            var lastValidationTime = LastValidationDate.HasValue
                ? $"\n最后验证：{LastValidationDate:yyyy-MM-dd HH:mm:ss}"
                : "\n最后验证：未知";

            switch (CurrentStatus)
            {
                case LicenseStatus.Valid:
                    return $"内测状态：有效\n内测邀请码：{CachedLicenseCode}\n过期时间：{CachedExpireDate:yyyy-MM-dd HH:mm:ss}{lastValidationTime}";

                case LicenseStatus.Expired:
                    return $"内测状态：已过期\n内测邀请码：{CachedLicenseCode}\n过期时间：{CachedExpireDate:yyyy-MM-dd HH:mm:ss}{lastValidationTime}\n请前往公众号『{WECHAT_ACCOUNT}』领取新的内测邀请码";

                case LicenseStatus.NotLicensed:
                    return "内测状态：未内测\n请前往公众号『fensalix』领取内测邀请码";

                case LicenseStatus.NetworkError:
                    // Uses the same grace test as IsLicensed, so the text says offline mode
                    // exactly when Has can still return true.
                    if (IsWithinGracePeriod())
                    {
                        return $"内测状态：离线模式（宽限期内）\n内测邀请码：{CachedLicenseCode}\n过期时间：{CachedExpireDate:yyyy-MM-dd HH:mm:ss}{lastValidationTime}\n注意：网络连接失败，正在使用离线内测";
                    }
                    return $"内测状态：网络连接失败\n请检查网络连接后重试{lastValidationTime}";

                case LicenseStatus.ServerError:
                    return $"内测状态：服务器错误\n请稍后重试或联系客服{lastValidationTime}";

                // Reached only for a status value with no case above.
                default:
                    return "内测状态：未知错误";
            }
        }

        /// <summary>
        /// 获取状态对应的图标
        /// </summary>
        private static MessageBoxIcon GetStatusIcon()
        {
            // Valid shows information, NotLicensed and Expired a warning, NetworkError and
            // ServerError an error, and any other value information.
            switch (CurrentStatus)
            {
                case LicenseStatus.Valid:
                    return MessageBoxIcon.Information;
                case LicenseStatus.NotLicensed:
                case LicenseStatus.Expired:
                    return MessageBoxIcon.Warning;
                case LicenseStatus.NetworkError:
                case LicenseStatus.ServerError:
                    return MessageBoxIcon.Error;
                default:
                    return MessageBoxIcon.Information;
            }
        }

        #endregion
    }
}

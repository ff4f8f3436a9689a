/*
 * Registers AutoCAD commands that drive and display the shared static licence state held in
 * LicenseChecker. INPUTLICENSE gets a code from a dialog, validates it and maps the resulting
 * status to messages. ACTIVATELICENSE asks for confirmation before repeating that flow when the
 * status is already Valid, and REVALIDATELICENSE resends the cached code. The status, test,
 * diagnostic, debug and user-info commands only read CurrentStatus, IsLicensed, the cached code
 * and dates, and the per-feature Has results, while CLEARLICENSE wipes the state after a Y
 * confirmation. Most commands wrap their work in a try block and report exceptions as command-line
 * messages.
 */
using System;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;

namespace RegionToolkit
{
    /// <summary>
    /// Class holding commands related to Internal Beta licensing.
    /// </summary>
    public class LicenseCommands
    {
        /// <summary>
        /// 输入内测码并验证
        /// </summary>
        [CommandMethod("INPUTLICENSE")]
        public void InputLicense()
        {
            // The Editor taken from the active document is the only output channel. These two
            // lines run before the try block, so a failure here is not reported by the handlers
            // below.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            try
            {
                // A null or empty return from the dialog counts as the user cancelling, so an
                // empty code is never sent for validation.
                string licenseCode = LicenseChecker.ShowLicenseInputDialog();
                if (string.IsNullOrEmpty(licenseCode))
                {
                    ed.WriteMessage("\n内测码输入已取消。");
                    return;
                }

                // The wait notice is written first because ValidateLicense is a synchronous call
                // that holds this command until a status comes back.
                ed.WriteMessage("\n正在验证内测码，请稍候...");
                LicenseStatus status;
                try
                {
                    // If validation throws, its message is printed and the command ends here. This
                    // leaves the outer handler to catch only failures from the dialog or the
                    // Editor.
                    status = LicenseChecker.ValidateLicense(licenseCode, true);
                }
                catch (Exception ex)
                {
                    // Ensure validation result is handled
                    status = LicenseStatus.ServerError;
                    ed.WriteMessage($"\n内测验证失败：{ex.Message}");
                    return;
                }

                // The translated status label always comes first, followed by one of four hints.
                // For example, ServerError and NotLicensed both fall through to the last, generic
                // hint.
                ed.WriteMessage($"\n内测验证结果：{GetStatusMessage(status)}");
                
                if (status == LicenseStatus.Valid)
                {
                    ed.WriteMessage("\n验证成功！功能已激活。");
                }
                else if (status == LicenseStatus.Expired)
                {
                    ed.WriteMessage("\n内测邀请码已过期，请获取新的邀请码。");
                }
                else if (status == LicenseStatus.NetworkError)
                {
                    ed.WriteMessage("\n网络连接失败，请检查网络后重试。");
                }
                else
                {
                    ed.WriteMessage("\n验证失败，请检查邀请码是否正确。");
                }
            }
            catch (Exception ex)
            {
                // Debug.WriteLine writes to an attached debugger's output, not the command line,
                // so the exception type and stack trace are visible only there.
                ed.WriteMessage($"\n输入内测码时出错：{ex.Message}");
                System.Diagnostics.Debug.WriteLine("[INPUTLICENSE.OUTER] " + ex.GetType().Name + ": " + ex.Message);
                System.Diagnostics.Debug.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// 查看内测状态
        /// </summary>
        [CommandMethod("LICENSESTATUS")]
        public void ShowLicenseStatus()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            try
            {
                // Only cached values are read here and no validation request is made. What is
                // shown is whatever the last ValidateLicense, UpdateStatus or ClearLicense call
                // left behind.
                LicenseStatus currentStatus = LicenseChecker.CurrentStatus;
                
                ed.WriteMessage($"\n当前内测状态：{GetStatusMessage(currentStatus)}");
                
                // The expiry and code lines are left out when their values are missing. The
                // last-validation line always appears and falls back to 未知 when no date is held.
                if (LicenseChecker.CachedExpireDate.HasValue)
                {
                    ed.WriteMessage($"\n过期时间：{LicenseChecker.CachedExpireDate:yyyy-MM-dd HH:mm:ss}");
                }
                
                if (!string.IsNullOrEmpty(LicenseChecker.CachedLicenseCode))
                {
                    ed.WriteMessage($"\n内测码：{LicenseChecker.CachedLicenseCode}");
                }
                
                if (LicenseChecker.LastValidationDate.HasValue)
                {
                    ed.WriteMessage($"\n最后验证：{LicenseChecker.LastValidationDate:yyyy-MM-dd HH:mm:ss}");
                }
                else
                {
                    ed.WriteMessage("\n最后验证：未知");
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n获取内测状态时出错：{ex.Message}");
            }
        }

        /// <summary>
        /// 清除内测信息
        /// </summary>
        [CommandMethod("CLEARLICENSE")]
        public void ClearLicense()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            try
            {
                // Only an OK prompt whose text is exactly Y, in either case, clears the data. Esc,
                // an empty answer (the shown default N) or a longer reply such as "yes" all take
                // the cancel branch.
                PromptResult result = ed.GetString("\n确定要清除内测信息吗？(Y/N) <N>: ");
                if (result.Status == PromptStatus.OK && 
                    result.StringResult.Equals("Y", StringComparison.OrdinalIgnoreCase))
                {
                    LicenseChecker.ClearLicense();
                    ed.WriteMessage("\n内测信息已清除。");
                }
                else
                {
                    ed.WriteMessage("\n操作已取消。");
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n清除内测信息时出错：{ex.Message}");
            }
        }

        /// <summary>
        /// 重新验证内测
        /// </summary>
        [CommandMethod("REVALIDATELICENSE")]
        public void RevalidateLicense()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            try
            {
                // With no cached code there is nothing to resend, so the user is told to enter a
                // code first and no validation runs.
                if (string.IsNullOrEmpty(LicenseChecker.CachedLicenseCode))
                {
                    ed.WriteMessage("\n没有缓存的内测码，请先输入内测码。");
                    return;
                }

                ed.WriteMessage("\n正在重新验证内测码，请稍候...");
                try
                {
                    // The cached code goes through the same ValidateLicense call that INPUTLICENSE
                    // uses. Here only Valid adds an extra line; every other status shows just its
                    // label.
                    LicenseStatus status = LicenseChecker.ValidateLicense(LicenseChecker.CachedLicenseCode, true);
                    
                    ed.WriteMessage($"\n重新验证结果：{GetStatusMessage(status)}");
                    if (status == LicenseStatus.Valid)
                    {
                        ed.WriteMessage("\n验证成功！功能已激活。");
                    }
                }
                catch (Exception ex)
                {
                    // Ensure validation result is handled
                    ed.WriteMessage($"\n重新验证失败：{ex.Message}");
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n重新验证内测时出错：{ex.Message}");
            }
        }

        /// <summary>
        /// 获取状态描述文本
        /// </summary>
        private string GetStatusMessage(LicenseStatus status)
        {
            // Maps each LicenseStatus to the Chinese label used in command output. Any value not
            // listed falls to the default label 未知状态.
            switch (status)
            {
                case LicenseStatus.Valid:
                    return "有效";
                case LicenseStatus.Expired:
                    return "已过期";
                case LicenseStatus.NotLicensed:
                    return "未内测";
                case LicenseStatus.NetworkError:
                    return "网络错误";
                case LicenseStatus.ServerError:
                    return "服务器错误";
                default:
                    return "未知状态";
            }
        }

        /// <summary>
        /// 测试内测系统
        /// </summary>
        [CommandMethod("TESTLICENSE")]
        public void TestLicense()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            try
            {
                ed.WriteMessage("\n=== 内测系统测试 ===");
                // Unlike LICENSESTATUS, this prints the raw enum name and the IsLicensed boolean
                // rather than translated labels, so the two commands can word the same state
                // differently.
                ed.WriteMessage($"\n当前内测状态：{LicenseChecker.CurrentStatus}");
                ed.WriteMessage($"\n是否已内测：{LicenseChecker.IsLicensed}");
                
                if (!string.IsNullOrEmpty(LicenseChecker.CachedLicenseCode))
                {
                    ed.WriteMessage($"\n缓存的内测码：{LicenseChecker.CachedLicenseCode}");
                }
                
                if (LicenseChecker.CachedExpireDate.HasValue)
                {
                    ed.WriteMessage($"\n过期时间：{LicenseChecker.CachedExpireDate:yyyy-MM-dd HH:mm:ss}");
                }
                
                if (LicenseChecker.LastValidationDate.HasValue)
                {
                    ed.WriteMessage($"\n最后验证：{LicenseChecker.LastValidationDate:yyyy-MM-dd HH:mm:ss}");
                }
                else
                {
                    ed.WriteMessage("\n最后验证：未知");
                }

                ed.WriteMessage("\n=== 测试完成 ===");
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n测试过程中出现异常：{ex.Message}");
            }
        }

        /// <summary>
        /// 测试命令
        /// </summary>
        [CommandMethod("TESTCMD")]
        public void TestCommand()
        {
            // There is no try block because the body only writes fixed text. Seeing this output is
            // itself the evidence that the class loaded and the command was dispatched.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            ed.WriteMessage("\n=== 命令注册测试 ===");
            ed.WriteMessage("\n✅ LicenseCommands 类已成功加载！");
            ed.WriteMessage("\n✅ 命令注册正常工作！");
            ed.WriteMessage("\n=== 测试完成 ===");
        }

        /// <summary>
        /// 列出所有内测命令
        /// </summary>
        [CommandMethod("LISTLICENSECMDS")]
        public void ListLicenseCommands()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            // The list is fixed text and is not read from the registered attributes, so an added
            // or renamed command has to be edited here as well.
            ed.WriteMessage("\n=== 内测系统命令列表 ===");
            ed.WriteMessage("\nINPUTLICENSE     - 输入内测码");
            ed.WriteMessage("\nLICENSESTATUS    - 查看内测状态");
            ed.WriteMessage("\nCLEARLICENSE     - 清除内测信息");
            ed.WriteMessage("\nREVALIDATELICENSE - 重新验证内测");
            ed.WriteMessage("\nTESTLICENSE      - 测试内测系统");
            ed.WriteMessage("\nTESTGRACEPERIOD  - 测试宽限期功能");
            ed.WriteMessage("\nTESTCMD          - 测试命令注册");
            ed.WriteMessage("\nDIAGNOSELICENSE  - 诊断内测问题");
            ed.WriteMessage("\nLISTLICENSECMDS  - 列出所有命令");
            ed.WriteMessage("\n=== 命令列表结束 ===");
        }

        /// <summary>
        /// 诊断内测问题
        /// </summary>
        [CommandMethod("DIAGNOSELICENSE")]
        public void DiagnoseLicense()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            try
            {
                ed.WriteMessage("\n=== 内测系统诊断 ===");
                
                // 检查LicenseChecker状态
                ed.WriteMessage($"\n1. LicenseChecker 状态：{LicenseChecker.CurrentStatus}");
                // IsLicensed is printed next to the status because the two can differ, for example
                // when NetworkError is reported while IsLicensed still returns true.
                ed.WriteMessage($"\n2. 是否已内测：{LicenseChecker.IsLicensed}");
                
                // 检查命令类
                ed.WriteMessage("\n3. 命令类检查：");
                // These type and assembly names come from reflection, showing which loaded
                // assembly actually answered the command.
                ed.WriteMessage($"   - LicenseCommands 类型：{typeof(LicenseCommands).FullName}");
                ed.WriteMessage($"   - LicenseChecker 类型：{typeof(LicenseChecker).FullName}");
                ed.WriteMessage($"   - 程序集：{typeof(LicenseCommands).Assembly.GetName().Name}");
                
                // 检查编译状态
                ed.WriteMessage("\n4. 编译状态：");
                // This line is written unconditionally, because reaching it already means the
                // command was registered and ran.
                ed.WriteMessage("   - 如果看到此消息，说明命令已成功注册");
                
                ed.WriteMessage("\n=== 诊断完成 ===");
                ed.WriteMessage("\n如果命令无法识别，请尝试：");
                ed.WriteMessage("\n1. 重新编译项目");
                ed.WriteMessage("\n2. 重新加载插件");
                ed.WriteMessage("\n3. 重启 AutoCAD");
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n诊断过程中出现异常：{ex.Message}");
                ed.WriteMessage($"\n异常类型：{ex.GetType().Name}");
            }
        }

        /// <summary>
        /// 测试宽限期功能
        /// </summary>
        [CommandMethod("TESTGRACEPERIOD")]
        public void TestGracePeriod()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            try
            {
                ed.WriteMessage("\n=== 宽限期功能测试 ===");
                
                // 显示当前状态
                ed.WriteMessage($"\n当前内测状态：{LicenseChecker.CurrentStatus}");
                ed.WriteMessage($"\n是否已内测：{LicenseChecker.IsLicensed}");
                
                if (!string.IsNullOrEmpty(LicenseChecker.CachedLicenseCode))
                {
                    ed.WriteMessage($"\n缓存的内测码：{LicenseChecker.CachedLicenseCode}");
                }
                
                if (LicenseChecker.CachedExpireDate.HasValue)
                {
                    ed.WriteMessage($"\n过期时间：{LicenseChecker.CachedExpireDate:yyyy-MM-dd HH:mm:ss}");
                }

                // 检查网络错误状态下的宽限期
                if (LicenseChecker.CurrentStatus == LicenseStatus.NetworkError)
                {
                    // The grace rule itself lives in IsLicensed. This command only reads it while
                    // the status is NetworkError: true there means use is still allowed despite
                    // the failed check.
                    ed.WriteMessage("\n当前处于网络错误状态，检查宽限期...");
                    ed.WriteMessage($"\n宽限期内允许使用：{LicenseChecker.IsLicensed}");
                    
                    if (LicenseChecker.IsLicensed)
                    {
                        ed.WriteMessage("\n✅ 宽限期功能正常工作！");
                    }
                    else
                    {
                        ed.WriteMessage("\n❌ 宽限期已过或无有效内测");
                    }
                }
                else
                {
                    // For any status other than NetworkError the check is skipped entirely, so
                    // this command says nothing about grace behaviour in those states.
                    ed.WriteMessage("\n当前不在网络错误状态，宽限期功能暂不适用");
                }

                ed.WriteMessage("\n=== 测试完成 ===");
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n测试过程中出现异常：{ex.Message}");
            }
        }
        /// <summary>
        /// 激活内测（统一入口）
        /// </summary>
        [CommandMethod("ACTIVATELICENSE")]
        public void ActivateLicense()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            
            // InputLicense is called as a plain method and reports its own errors through its own
            // try block. This handler therefore covers only the status check and the keyword
            // prompt.
            try
            {
                ed.WriteMessage("\n=== 图量大师内测激活 ===");
                ed.WriteMessage("\n关注微信公众号：示例公众号，内测激活");
                
                // 检查当前状态
                LicenseStatus currentStatus = LicenseChecker.CurrentStatus;
                // Only a Valid status asks whether to reactivate. Every other status, including
                // Expired and NetworkError, goes straight to code entry.
                if (currentStatus == LicenseStatus.Valid)
                {
                    ed.WriteMessage($"\n当前内测已激活，到期时间：{LicenseChecker.CachedExpireDate:yyyy-MM-dd}");
                    PromptKeywordOptions reactivate = new PromptKeywordOptions("\n是否重新激活？")
                    {
                        AllowNone = true
                    };
                    // Keywords.Add takes a global name, a local name and a display string.
                    // GetKeywords returns the global name, which is why the check below compares
                    // the result with 否.
                    reactivate.Keywords.Add("是", "是", "Y");
                    reactivate.Keywords.Add("否", "否", "N");
                    reactivate.Keywords.Default = "否";
                    
                    PromptResult res = ed.GetKeywords(reactivate);
                    // A cancelled prompt, any non-OK status or choosing 否 ends the command without
                    // reaching InputLicense.
                    if (res.Status != PromptStatus.OK || res.StringResult == "否")
                    {
                        return;
                    }
                }
                
                // 调用现有的输入内测码功能
                InputLicense();
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n激活过程中出错：{ex.Message}");
            }
        }

        /// <summary>
        /// 查看用户信息
        /// </summary>
        [CommandMethod("USERINFO")]
        public void ShowUserInfo()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            
            try
            {
                ed.WriteMessage("\n=== 用户信息 ===");
                
                // 获取当前状态
                LicenseStatus status = LicenseChecker.CurrentStatus;
                // The status is shown through GetStatusMessage, so it uses the same Chinese labels
                // as LICENSESTATUS.
                ed.WriteMessage($"\n内测状态：{GetStatusMessage(status)}");
                
                // 获取内测码信息
                if (!string.IsNullOrEmpty(LicenseChecker.CachedLicenseCode))
                {
                    ed.WriteMessage($"\n内测码：{LicenseChecker.CachedLicenseCode}");
                }
                else
                {
                    ed.WriteMessage("\n内测码：未设置");
                }
                
                // 获取过期时间
                if (LicenseChecker.CachedExpireDate.HasValue)
                {
                    ed.WriteMessage($"\n到期时间：{LicenseChecker.CachedExpireDate:yyyy-MM-dd HH:mm:ss}");
                    
                    // 计算剩余天数
                    TimeSpan remaining = LicenseChecker.CachedExpireDate.Value - DateTime.Now;
                    // The remaining time is the cached expiry minus the local time now. For
                    // example, 2.7 days left prints 2 because the cast truncates, and zero or less
                    // prints the expired line even though the status itself is not consulted.
                    if (remaining.TotalDays > 0)
                    {
                        ed.WriteMessage($"\n剩余天数：{(int)remaining.TotalDays} 天");
                    }
                    else
                    {
                        ed.WriteMessage("\n状态：已过期");
                    }
                }
                
                // 显示功能权限
                ed.WriteMessage("\n=== 功能权限 ===");
                // Each feature is checked by passing a plain string to LicenseChecker.Has, so
                // these names must match the names that Has recognises.
                ed.WriteMessage($"\n长度提取：{(LicenseChecker.Has("Length") ? "✓ 已内测" : "✗ 未内测")}");
                ed.WriteMessage($"\n面积提取：{(LicenseChecker.Has("Area") ? "✓ 已内测" : "✗ 未内测")}");
                ed.WriteMessage($"\n反查功能：{(LicenseChecker.Has("Query") ? "✓ 已内测" : "✗ 未内测")}");
                
                // 最后验证时间
                if (LicenseChecker.LastValidationDate.HasValue)
                {
                    ed.WriteMessage($"\n最后验证：{LicenseChecker.LastValidationDate:yyyy-MM-dd HH:mm:ss}");
                }
                
                ed.WriteMessage("\n=== 联系方式 ===");
                ed.WriteMessage("\n官网：https://vendor-site.example");
                ed.WriteMessage("\n微信公众号：示例公众号");
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n获取用户信息时出错：{ex.Message}");
            }
        }

        /// <summary>
        /// 调试内测授权状态
        /// </summary>
        [CommandMethod("DEBUGLICENSE")]
        public void DebugLicense()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            
            try
            {
                ed.WriteMessage("\n=== 授权调试信息 ===");
                
                // 显示当前状态
                ed.WriteMessage($"\n当前状态：{LicenseChecker.CurrentStatus}");
                ed.WriteMessage($"\nIsLicensed：{LicenseChecker.IsLicensed}");
                // The ?? fallback covers only null. An empty cached code prints as an empty value,
                // not 无.
                ed.WriteMessage($"\n邀请码：{LicenseChecker.CachedLicenseCode ?? "无"}");
                // The ?. operator formats a date only when one is present, and the ?? fallback
                // turns a missing date into 无 instead of an empty string.
                ed.WriteMessage($"\n过期时间：{LicenseChecker.CachedExpireDate?.ToString("yyyy-MM-dd HH:mm:ss") ?? "无"}");
                ed.WriteMessage($"\n最后验证：{LicenseChecker.LastValidationDate?.ToString("yyyy-MM-dd HH:mm:ss") ?? "无"}");
                
                // 显示功能权限测试
                ed.WriteMessage("\n=== 功能测试 ===");
                ed.WriteMessage($"\nArea功能：{LicenseChecker.Has("Area")}");
                ed.WriteMessage($"\nLength功能：{LicenseChecker.Has("Length")}");
                ed.WriteMessage($"\nQuery功能：{LicenseChecker.Has("Query")}");
                
                ed.WriteMessage("\n请查看AutoCAD的输出窗口或调试输出以获取详细的调试信息。");
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n调试授权时出错：{ex.Message}");
            }
        }
    }
} 

/*
 * Provides developer commands that exercise LicenseChecker without the normal input dialog.
 * TESTLICENSE and TESTSERVER start validations of fixed codes that the command does not wait for,
 * so their result lines can appear after the command's own closing lines. TESTLICENSECODE prompts
 * for a code and passes it to a local simulator that sleeps, prints a canned response and writes
 * the matching status into LicenseChecker through UpdateStatus. A simulated run therefore changes
 * the same cached state that the real commands read. CLEARTEST wipes that state after a Y
 * confirmation.
 */
using System;
using System.Threading.Tasks;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;

namespace RegionToolkit
{
    /// <summary>
    /// 内测系统完整测试类
    /// </summary>
    public class LicenseTest
    {
        [CommandMethod("TESTLICENSE")]
        public void TestLicense()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            try
            {
                ed.WriteMessage("\n=== 内测系统测试 ===");
                
                // 1. 检查当前内测状态
                ed.WriteMessage($"\n1. 当前内测状态：{LicenseChecker.CurrentStatus}");
                ed.WriteMessage($"\n   是否已内测：{LicenseChecker.IsLicensed}");
                
                if (!string.IsNullOrEmpty(LicenseChecker.CachedLicenseCode))
                {
                    ed.WriteMessage($"\n   缓存的内测码：{LicenseChecker.CachedLicenseCode}");
                }
                
                if (LicenseChecker.CachedExpireDate.HasValue)
                {
                    ed.WriteMessage($"\n   过期时间：{LicenseChecker.CachedExpireDate:yyyy-MM-dd HH:mm:ss}");
                }

                // 2. 测试内测码验证（使用测试码）
                ed.WriteMessage("\n\n2. 测试内测码验证...");
                
                // This fixed code is sent through the real asynchronous validation path, not
                // through the local simulator further down.
                string testCode = "TEST123456"; // 测试内测码
                // Starts on the command's thread: the validation runs on the thread pool and the
                // await comes back here, so the Editor is written from the main thread.
                new Func<Task>(async () =>
                {
                    try
                    {
                        // Task.Run unwraps the task returned by ValidateLicenseAsync, so the await
                        // yields the validation result directly and not a nested task.
                        var status = await Task.Run(() => LicenseChecker.ValidateLicenseAsync(testCode, false));
                        doc.Editor.WriteMessage($"\n   测试内测码验证结果：{status}");
                    }
                    catch (Exception ex)
                    {
                        doc.Editor.WriteMessage($"\n   测试内测码验证异常：{ex.Message}");
                    }
                })();

                // 3. 显示内测状态对话框
                ed.WriteMessage("\n\n3. 显示内测状态对话框...");
                // The validation started above is not awaited. The dialog opens, and the
                // completion line is written, possibly before the result line appears.
                LicenseChecker.ShowLicenseStatusDialog();

                ed.WriteMessage("\n\n=== 测试完成 ===");
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n测试过程中出现异常：{ex.Message}");
            }
        }

        [CommandMethod("TESTSERVER")]
        public void TestServer()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            try
            {
                ed.WriteMessage("\n=== 服务器响应测试 ===");
                
                // 测试不同类型的服务器响应
                string[] testCodes = { 
                    "VALID123",      // 有效内测码
                    "EXPIRED456",     // 过期内测码
                    "INVALID789",     // 无效内测码
                    "NETWORK_ERROR"   // 网络错误
                };

                // Each foreach pass gets its own code variable, so every lambda validates the code
                // of its own pass. The calls run concurrently and the result lines carry no code
                // label, so they may arrive in a different order from the codes printed above
                // them.
                foreach (var code in testCodes)
                {
                    ed.WriteMessage($"\n测试内测码：{code}");
                    // As in TESTLICENSE: validated on the thread pool, written on the main thread.
                    new Func<Task>(async () =>
                    {
                        try
                        {
                            var status = await Task.Run(() => LicenseChecker.ValidateLicenseAsync(code, false));
                            doc.Editor.WriteMessage($"\n   结果：{status}");
                        }
                        catch (Exception ex)
                        {
                            doc.Editor.WriteMessage($"\n   异常：{ex.Message}");
                        }
                    })();
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n服务器测试异常：{ex.Message}");
            }
        }

        [CommandMethod("CLEARTEST")]
        public void ClearTest()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            try
            {
                ed.WriteMessage("\n=== 清除测试数据 ===");
                
                // Same confirmation rule as CLEARLICENSE: only an OK answer of exactly Y, in
                // either case, clears the data, and everything else cancels.
                PromptResult result = ed.GetString("\n确定要清除所有内测数据吗？(Y/N) <N>: ");
                if (result.Status == PromptStatus.OK && 
                    result.StringResult.Equals("Y", StringComparison.OrdinalIgnoreCase))
                {
                    // This calls the same LicenseChecker.ClearLicense as CLEARLICENSE, so it wipes
                    // the real cached state, not a separate test store.
                    LicenseChecker.ClearLicense();
                    ed.WriteMessage("\n内测数据已清除。");
                }
                else
                {
                    ed.WriteMessage("\n操作已取消。");
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n清除测试数据异常：{ex.Message}");
            }
        }

        [CommandMethod("TESTLICENSECODE")]
        public void TestLicenseCode()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;

            try
            {
                ed.WriteMessage("\n=== 内测码测试模式 ===");
                ed.WriteMessage("\n请输入测试内测码（支持以下格式）：");
                ed.WriteMessage("\n1. TEST123 - 测试有效内测码");
                ed.WriteMessage("\n2. EXPIRED - 测试过期内测码");
                ed.WriteMessage("\n3. INVALID - 测试无效内测码");
                ed.WriteMessage("\n4. NETWORK - 测试网络错误");
                ed.WriteMessage("\n5. SERVER - 测试服务器错误");
                ed.WriteMessage("\n6. 其他任意代码 - 测试正常验证流程");
                ed.WriteMessage("\n\n请输入内测码：");

                var promptOptions = new PromptStringOptions("\n请输入内测码：");
                // AllowSpaces lets a code contain spaces instead of the space key ending the
                // input. Trim then strips only leading and trailing whitespace, keeping any inner
                // spaces.
                promptOptions.AllowSpaces = true;
                
                var result = ed.GetString(promptOptions);

                if (result.Status == PromptStatus.OK)
                {
                    string testCode = result.StringResult.Trim();
                    
                    ed.WriteMessage($"\n正在测试内测码：{testCode}");
                    
                    // 直接模拟不同响应，不依赖网络
                    TestLicenseValidation(testCode, ed);
                }
                else
                {
                    ed.WriteMessage("\n测试已取消。");
                }
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n测试过程中出现异常：{ex.Message}");
            }
        }

        /// <summary>
        /// Simulates a server check locally and sends nothing over the network. Each branch prints
        /// a canned reply and then writes the matching status into LicenseChecker, so later
        /// commands see the simulated outcome.
        /// </summary>
        private void TestLicenseValidation(string licenseCode, Editor ed)
        {
            try
            {
                // The Thread.Sleep that follows blocks the command thread for one second, and
                // AutoCAD does not respond during that time.
                ed.WriteMessage("\n正在模拟网络验证...");
                
                // 模拟网络延迟
                System.Threading.Thread.Sleep(1000);
                
                // ToUpper makes the match case-insensitive, so "test123" reaches the TEST123
                // branch. UpdateStatus still stores the code as typed, here "test123".
                switch (licenseCode.ToUpper())
                {
                    case "TEST123":
                        ed.WriteMessage("\n✅ 验证成功！");
                        ed.WriteMessage("\n内测状态：有效");
                        ed.WriteMessage("\n过期时间：2025-12-31");
                        ed.WriteMessage("\n模拟响应：{\"status\":\"ok\",\"expire\":\"2025-12-31\"}");
                        LicenseChecker.UpdateStatus(LicenseStatus.Valid, licenseCode, new DateTime(2025, 12, 31));
                        break;
                        
                    case "EXPIRED":
                        ed.WriteMessage("\n⚠️ 验证失败！");
                        ed.WriteMessage("\n内测状态：已过期");
                        ed.WriteMessage("\n过期时间：2024-01-01");
                        ed.WriteMessage("\n模拟响应：{\"status\":\"expired\",\"expire\":\"2024-01-01\"}");
                        LicenseChecker.UpdateStatus(LicenseStatus.Expired, licenseCode, new DateTime(2024, 1, 1));
                        break;
                        
                    case "INVALID":
                        ed.WriteMessage("\n❌ 验证失败！");
                        ed.WriteMessage("\n内测状态：无效");
                        ed.WriteMessage("\n模拟响应：{\"status\":\"invalid\",\"message\":\"内测码无效\"}");
                        // An invalid code maps to NotLicensed, so LICENSESTATUS will afterwards
                        // show 未内测 for it.
                        LicenseChecker.UpdateStatus(LicenseStatus.NotLicensed);
                        break;
                        
                    case "NETWORK":
                        ed.WriteMessage("\n🌐 网络错误！");
                        ed.WriteMessage("\n内测状态：网络错误");
                        ed.WriteMessage("\n模拟响应：网络连接失败");
                        LicenseChecker.UpdateStatus(LicenseStatus.NetworkError);
                        break;
                        
                    case "SERVER":
                        ed.WriteMessage("\n🔧 服务器错误！");
                        ed.WriteMessage("\n内测状态：服务器错误");
                        ed.WriteMessage("\n模拟响应：{\"status\":\"error\",\"message\":\"服务器内部错误\"}");
                        LicenseChecker.UpdateStatus(LicenseStatus.ServerError);
                        break;
                        
                    // Any code not named above is treated as a successful check. Arbitrary input
                    // therefore sets the cached status to Valid with a fixed expiry.
                    default:
                        ed.WriteMessage("\n🔍 正常验证流程...");
                        ed.WriteMessage($"\n内测码：{licenseCode}");
                        ed.WriteMessage("\n模拟发送到：https://vendor-site.example/api/check");
                        ed.WriteMessage("\n模拟响应：{\"status\":\"ok\",\"expire\":\"2025-06-30\"}");
                        LicenseChecker.UpdateStatus(LicenseStatus.Valid, licenseCode, new DateTime(2025, 6, 30));
                        ed.WriteMessage("\n✅ 验证成功！");
                        break;
                }
                
                ed.WriteMessage("\n=== 测试完成 ===");
                // This reads back from LicenseChecker instead of reusing the branch's values, so
                // it shows what the shared state actually holds after UpdateStatus.
                ed.WriteMessage($"\n当前内测状态：{LicenseChecker.CurrentStatus}");
                ed.WriteMessage($"\n是否已内测：{LicenseChecker.IsLicensed}");
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\n验证过程中出现异常：{ex.Message}");
            }
        }
    }
} 

/*
 * Runs a custom recovery by loading a DLL from the recovery folder under the common application
 * data folder, creating the named type and calling its Recover method, which must return bool.
 * Both constructors set the name and type and log the creation. Recover expects exactly two items,
 * the DLL name and the type name. It reports RecoveryCompletion or, on any failure,
 * RecoveryFailure through WatchdogGlobal.WriteResult.
 */
using System;
using System.Collections;
using System.Reflection;
using ElneBex;
using ZennoTo.Interop;
using ZennoTo.BaseComponents;
using ZennoTo.WatchdogService.Global;

namespace ZennoTo.WatchdogService.Recoveries
{
    /// <summary>
    /// カスタムリカバリー(WS側)
    /// </summary>
    public class WSRecoveryCustom : WSRecovery
    {
        //--------------------------------------------------
        // メソッド
        //--------------------------------------------------

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="log">ログ</param>
        public WSRecoveryCustom(ref ElneBex.Log log)
            : base(ref log)
        {
            Name = "Custom";
            Type = RecoveryType.Custom;
            Log.Write(Log.ERROR, string.Format("{0} (Recovery Object) : Recovery is instantiated. : Type={1}", Name, Type.ToString()), "WSRecoveryCustom::WSRecoveryCustom");
        }


        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="result">結果データ</param>
        /// <param name="actionResult">アクション結果</param>
        /// <param name="log">ログ</param>
        public WSRecoveryCustom(ResultGeneral result, ActionResult actionResult, ref ElneBex.Log log)
            : base(result, actionResult, ref log)
        {
            Name = "Custom";
            Type = RecoveryType.Custom;
            Log.Write(Log.ERROR, string.Format("{0} (Recovery Object) : Recovery is instantiated. : Type={1}", Name, Type.ToString()), "WSRecoveryCustom::WSRecoveryCustom");
        }


        /// <summary>
        /// リカバリー
        /// </summary>
        /// <param name="infoList">情報リスト</param>
        public override void Recover(ArrayList infoList)
        {
            try
            {
                // [0] is the DLL path relative to the recovery folder and [1] the full type name;
                // any other count is reported as RecoveryFailure.
                if (infoList.Count != 2)
                {
                    throw new Exception("データが無効です。");
                }

                string directory = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "ExampleVendor\\ExampleProduct\\recovery"));
                string file = System.IO.Path.GetFullPath(System.IO.Path.Combine(directory, (string)infoList[0]));
                // GetFullPath resolves .. segments before the check, and the prefix ends in a
                // separator. With folder X\recovery, "..\a.dll" resolves to X\a.dll and
                // "..\recovery2\a.dll" to X\recovery2\a.dll, and both are rejected; the comparison
                // ignores case.
                string directoryPrefix = directory.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                if (!file.StartsWith(directoryPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception("データが無効です。");
                }
                // GetModule and GetType return null when nothing matches. The resulting
                // NullReferenceException, like a missing Recover method, a type without a public
                // parameterless constructor or a non-bool return, ends in the catch as
                // RecoveryFailure.
                Assembly asm = Assembly.LoadFrom(file);
                Module mod = asm.GetModule((string)infoList[0]);
                Type type = mod.GetType((string)infoList[1]);
                MethodInfo mi = type.GetMethod("Recover");
                object obj = Activator.CreateInstance(type);
                // Recover is invoked with no arguments on a fresh instance.
                bool boolResult = (bool)mi.Invoke(obj, null);

                if (boolResult)
                {
                    Log.Write(Log.ERROR, string.Format("{0} (Recovery Object) : Custom Recovery succeeded. : DLL={1}", Name, (string)infoList[0]), "WSRecoveryCustom::Recover");
                    // The info text is the recovery name followed by '|', e.g. "Custom|"; on
                    // failure the reason is appended after the bar.
                    string stringInfo = Name + "|";
                    WatchdogGlobal.WriteResult(ActionResultType.RecoveryCompletion, 0, stringInfo, Result, ActionResult, ref WatchdogGlobal.g_log);
                }
                else
                {
                    Log.Write(Log.ERROR, string.Format("{0} (Recovery Object) : Custom Recovery failed. : DLL={1}", Name, (string)infoList[0]), "WSRecoveryCustom::Recover");
                    // Throwing here routes a false result to the same RecoveryFailure report as
                    // any load or invoke error.
                    throw new Exception("カスタムリカバリーが失敗しました。");
                }
            }
            catch (Exception e)
            {
                Log.Write(Log.ERROR, string.Format("{0} (Recovery Object) : Error : {1}", Name, e.ToString()), "WSRecoveryCustom::Recover");
                string stringInfo = Name + "|";
                // CRLF pairs in the message are escaped to literal \r\n text.
                stringInfo += string.Format("理由: {0}", e.Message.Replace("\r\n", "\\r\\n"));
                WatchdogGlobal.WriteResult(ActionResultType.RecoveryFailure, 0L, stringInfo, Result, ActionResult, ref WatchdogGlobal.g_log);
            }
        }
    }
}

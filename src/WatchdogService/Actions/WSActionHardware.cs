/*
 * Samples CPU, physical memory and fixed-disk usage on each call to Do, compares each with its
 * percentage threshold and writes one result through WatchdogGlobal.WriteResult. A per-resource
 * counter tracks consecutive cycles over the limit. As soon as any one of them equals
 * ThresholdCount the result is CompleteFailure and all three counters are cleared; otherwise an
 * over-limit cycle is a Failure. The counters are instance fields, so the streaks carry across
 * calls on the same object. The detail text lists every reading with its threshold, and
 * GetSizeWithUnit formats the byte counts for it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ElneBex;
using ZennoTo.BaseComponents;
using ZennoTo.Interop;
using ZennoTo.WatchdogService.Global;

namespace ZennoTo.WatchdogService.Actions
{
    public class WSActionHardware : WSAction
    {
        /// <summary>
        /// Each counter counts consecutive over-threshold cycles for its own resource and drops to
        /// 0 as soon as that resource is back within its limit.
        /// </summary>
        private int m_internalCPUThresholdCount;
        private int m_internalRAMThresholdCount;
        private int m_internalHDDThresholdCount;

        #region プロパティ
        public int ThresholdCount { get; set; }
        /// <summary>
        /// Thresholds are percentages; a reading equal to its threshold still passes, since only
        /// values strictly greater fail.
        /// </summary>
        public int CPUThreshold { get; set; }
        public int RAMThreshold { get; set; }
        public int HDDThreshold { get; set; }
        #endregion

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public WSActionHardware(string name, int checkInterval, MMRecovery recovery, MonitoringManager.Configuration.MMTargetServer server, ref Log log,
                                int thresholdCount, int cpuThreshold, int ramThreshold, int hddThreshold)
                                : base(name, checkInterval, recovery, server, ref log)
        {
            Type = ActionType.Hardware;
            // Always Passive: every value is read on this machine.
            Direction = ActionDirection.Passive;
            Result.ActionType = Type;
            Result.ActionDirection = Direction;

            ThresholdCount = thresholdCount;
            CPUThreshold = cpuThreshold;
            RAMThreshold = ramThreshold;
            HDDThreshold = hddThreshold;
            m_internalCPUThresholdCount = 0;
            m_internalRAMThresholdCount = 0;
            m_internalHDDThresholdCount = 0;
        }

        public override void Do()
        {
            try
            {
                Log.Write(Log.INFORM, string.Format("{0} (Hardware Object) in {1} (TargetServer Object) : Hardware Utilization Checking...",
                                            Name, TargetServer.Name), "WSActionHardware::" + System.Reflection.MethodInfo.GetCurrentMethod().Name);

                //処理時間計測開始
                Stopwatch stopWatch = new Stopwatch();
                // The stopwatch covers the CPU sampling below, including its two 100 ms waits, so
                // a successful result reports at least about 200 ms.
                stopWatch.Start();

                //CPU使用率を計測する
                PerformanceCounter pcCpuLoad = new PerformanceCounter("Processor", "% Processor Time", "_Total", true);

                //CPU使用率を取得する為に、最初の初回は捨てる
                float usedCpuPercent = pcCpuLoad.NextValue();

                //ウエイト
                System.Threading.Thread.Sleep(100);

                //CPU使用率を取得する為に、少し待つ
                usedCpuPercent = pcCpuLoad.NextValue();

                //ウエイト
                System.Threading.Thread.Sleep(100);

                //再度CPU使用率を取得する
                usedCpuPercent = pcCpuLoad.NextValue();
                // A processor-time counter returns 0 on its first NextValue because it needs two
                // samples; the value kept is from the last of three reads, covering roughly the
                // final 100 ms.
                pcCpuLoad.Close();

                //メモリ使用率を計測する
                //メモリ量などの情報を取得
                var computerInfo = new Microsoft.VisualBasic.Devices.ComputerInfo();
                ulong totalRam = computerInfo.TotalPhysicalMemory;
                ulong usedRam = totalRam - computerInfo.AvailablePhysicalMemory;
                // Example: 8 GiB total and 2 GiB available gives 6 GiB used, which is 75 percent.
                float usedRamPercent = ((float)usedRam / (float)totalRam) * 100;

                //HDD使用率を計測する
                DriveInfo[] drives = DriveInfo.GetDrives();
                float totalUsedPercent;
                bool isDriveThresholdReached = false;
                // Only ready fixed drives are checked. The loop stops at the first one over
                // HDDThreshold, since one such drive is enough to fail the disk check.
                foreach (DriveInfo drive in drives)
                {
                    if (drive.IsReady == true && drive.DriveType == DriveType.Fixed)
                    {
                        // Example: 500 GB total and 100 GB free gives 80 percent used, which fails
                        // a threshold of 75.
                        totalUsedPercent = ((float)(drive.TotalSize - drive.TotalFreeSpace) / (float)drive.TotalSize) * 100;

                        if (totalUsedPercent > HDDThreshold)
                        {
                            //NOT OK
                            isDriveThresholdReached = true;

                            break;
                        }
                    }
                }

                stopWatch.Stop();

                // The readings are logged in every cycle, whatever the outcome.
                Log.Write(Log.ERROR, string.Format("{0} (Hardware Object) in {1} (TargetServer Object) : CPU Utilization : {2:f}%",
                                            Name, TargetServer.Name, usedCpuPercent), "WSActionHardware::" + System.Reflection.MethodInfo.GetCurrentMethod().Name);

                //詳細情報格納用
                string strDetail = "CPU使用率: " + string.Format("{0:f}% (閾値: " + CPUThreshold.ToString() + "%)",
                                                                 usedCpuPercent) + @"\r\n";

                Log.Write(Log.ERROR, string.Format("{0} (Hardware Object) in {1} (TargetServer Object) : RAM Utilization : {2:f}% ({3} / {4})",
                                            Name, TargetServer.Name, usedRamPercent, GetSizeWithUnit(usedRam), GetSizeWithUnit(totalRam)),
                                            "WSActionHardware::" + System.Reflection.MethodInfo.GetCurrentMethod().Name);

                // Each detail line ends with the verbatim @"\r\n", the four characters backslash,
                // r, backslash, n, not a real line break. This is why the detail is shortened by
                // four characters before each WriteResult.
                strDetail += "メモリ使用率: " + string.Format("{0:f}% ({1} / {2}) (閾値: " + RAMThreshold.ToString() + "%)",
                             usedRamPercent, GetSizeWithUnit(usedRam), GetSizeWithUnit(totalRam)) + @"\r\n";

                // This second pass reports every ready fixed drive, including those after the one
                // that stopped the first loop.
                foreach (DriveInfo drive in drives)
                {
                    if (drive.IsReady == true && drive.DriveType == DriveType.Fixed)
                    {
                        long totalUsedSize = drive.TotalSize - drive.TotalFreeSpace;
                        totalUsedPercent = ((float)totalUsedSize / (float)drive.TotalSize) * 100;

                        Log.Write(Log.ERROR, string.Format("{0} (Hardware Object) in {1} (TargetServer Object) : HDD Utilization : {2} ({3}) {4:f}% ({5} / {6})",
                                            Name, TargetServer.Name, drive.Name, drive.DriveFormat, totalUsedPercent,
                                            GetSizeWithUnit(Convert.ToUInt64(totalUsedSize)), GetSizeWithUnit(Convert.ToUInt64(drive.TotalSize))),
                                            "WSActionHardware::" + System.Reflection.MethodInfo.GetCurrentMethod().Name);

                        strDetail += "ディスク使用率: " + string.Format("{0} ({1}) {2:f}% ({3} / {4}) (閾値: " + HDDThreshold.ToString() + "%)",
                                     drive.Name, drive.DriveFormat, totalUsedPercent,
                                     GetSizeWithUnit(Convert.ToUInt64(totalUsedSize)), GetSizeWithUnit(Convert.ToUInt64(drive.TotalSize))) + @"\r\n";
                    }
                }

                // The cycle passes only when all three resources are within their limits, and a
                // pass clears all counters.
                if (usedCpuPercent <= CPUThreshold && usedRamPercent <= RAMThreshold && !isDriveThresholdReached)
                {
                    //OK
                    //連続失敗カウンタをクリア
                    m_internalCPUThresholdCount = 0;
                    m_internalRAMThresholdCount = 0;
                    m_internalHDDThresholdCount = 0;

                    //詳細情報文字列の最終改行コードを除去
                    strDetail = strDetail.Remove(strDetail.Length - 4);

                    // Only a passing cycle reports the measured time; failures report 0.
                    WatchdogGlobal.WriteResult(ActionResultType.Success, stopWatch.ElapsedMilliseconds, strDetail,
                                               Result, ActionResult, ref WatchdogGlobal.g_log);
                }
                else
                {
                    //NOT OK

                    //CPU使用率
                    if (usedCpuPercent > CPUThreshold)
                    {
                        //連続失敗カウンタを加える
                        m_internalCPUThresholdCount++;

                        // CPU, RAM and disk are judged separately, so one cycle can advance
                        // several counters while resetting the others.
                        Log.Write(Log.ERROR, string.Format("{0} (Hardware Object) in {1} (TargetServer Object) : CPU utilization is above threshold. : Failure Count={2} of {3}",
                                                    Name, TargetServer.Name, m_internalCPUThresholdCount.ToString(), ThresholdCount.ToString()),
                                                    "WSActionHardware::" + System.Reflection.MethodInfo.GetCurrentMethod().Name);

                        //詳細情報作成
                        strDetail += "CPU使用率が閾値を超えました。" + string.Format(" (連続失敗数: {0} (アラート閾値: {1}))",
                                     m_internalCPUThresholdCount.ToString(), ThresholdCount.ToString()) + @"\r\n";
                    }
                    else
                    {
                        //連続失敗カウンタをリセット
                        m_internalCPUThresholdCount = 0;
                    }

                    //メモリ使用率
                    if (usedRamPercent > RAMThreshold)
                    {
                        //連続失敗カウンタを加える
                        m_internalRAMThresholdCount++;

                        // Example with ThresholdCount 3: CPU is high in cycles one and two, then
                        // only RAM is high in cycle three. This leaves CPU at 0 and RAM at 1, so
                        // cycle three is a plain Failure.
                        Log.Write(Log.ERROR, string.Format("{0} (Hardware Object) in {1} (TargetServer Object) : RAM utilization is above threshold. : Failure Count={2} of {3}",
                                                    Name, TargetServer.Name, m_internalRAMThresholdCount.ToString(), ThresholdCount.ToString()),
                                                    "WSActionHardware::" + System.Reflection.MethodInfo.GetCurrentMethod().Name);

                        //詳細情報作成
                        strDetail += "メモリ使用率が閾値を超えました。" + string.Format(" (連続失敗数: {0} (アラート閾値: {1}))",
                                     m_internalRAMThresholdCount.ToString(), ThresholdCount.ToString()) + @"\r\n";
                    }
                    else
                    {
                        //連続失敗カウンタをリセット
                        m_internalRAMThresholdCount = 0;
                    }

                    //HDD使用率
                    if (isDriveThresholdReached)
                    {
                        //連続失敗カウンタを加える
                        m_internalHDDThresholdCount++;

                        // The disk counter follows the single flag from the first drive loop, not
                        // any one drive, so a different drive being full in each cycle still
                        // counts as consecutive.
                        Log.Write(Log.ERROR, string.Format("{0} (Hardware Object) in {1} (TargetServer Object) : HDD utilization is above threshold. : Failure Count={2} of {3}",
                                                    Name, TargetServer.Name, m_internalHDDThresholdCount.ToString(), ThresholdCount.ToString()),
                                                    "WSActionHardware::" + System.Reflection.MethodInfo.GetCurrentMethod().Name);

                        //詳細情報作成
                        strDetail += "ディスク使用率が閾値を超えました。" + string.Format(" (連続失敗数: {0} (アラート閾値: {1}))",
                                     m_internalHDDThresholdCount.ToString(), ThresholdCount.ToString()) + @"\r\n";
                    }
                    else
                    {
                        //連続失敗カウンタをリセット
                        m_internalHDDThresholdCount = 0;
                    }

                    //詳細情報文字列の最終改行コードを除去
                    strDetail = strDetail.Remove(strDetail.Length - 4);

                    //どのリソースが原因であれ、もし、カウントが到達していなければ
                    if (m_internalCPUThresholdCount != ThresholdCount && m_internalRAMThresholdCount != ThresholdCount &&
                        m_internalHDDThresholdCount != ThresholdCount)
                    {
                        //アクション失敗通知を行う
                        WatchdogGlobal.WriteResult(ActionResultType.Failure, 0, strDetail, Result, ActionResult, ref WatchdogGlobal.g_log);
                    }
                    else
                    {
                        //どのリソースが原因でしたにしろ、カウントが到達したので、全て再起動を行う
                        //↑だから、連続失敗カウンタを全てリセット！次回は再起動ではなく、まずアクション失敗通知
                        m_internalCPUThresholdCount = 0;
                        // The check uses equality with ThresholdCount and all counters restart at
                        // 0 afterwards. So a resource that stays over its limit triggers
                        // CompleteFailure once every ThresholdCount cycles; with 3, that is cycles
                        // 3, 6 and 9.
                        m_internalRAMThresholdCount = 0;
                        m_internalHDDThresholdCount = 0;

                        //アクション完全失敗通知を行う
                        WatchdogGlobal.WriteResult(ActionResultType.CompleteFailure, 0, strDetail, Result, ActionResult, ref WatchdogGlobal.g_log);
                    }
                }
            }
            catch (ThreadAbortException e)
            {
                // An aborted thread writes no result and leaves all counters unchanged.
                Log.Write(Log.ERROR, string.Format("{0} (Hardware Object) in {1} (TargetServer Object) : Action Thread is aborted. : {2}",
                                            Name, TargetServer.Name, e.ToString()), "WSActionHardware::" + System.Reflection.MethodInfo.GetCurrentMethod().Name);
            }
            catch (Exception e)
            {
                Log.Write(Log.ERROR, string.Format("{0} (Hardware Object) in {1} (TargetServer Object) : Error : {2}",
                                            Name, TargetServer.Name, e.ToString()), "WSActionHardware::" + System.Reflection.MethodInfo.GetCurrentMethod().Name);
                string strDetail = string.Format("実行時エラー: {0}", e.Message.Replace("\r\n", @"\r\n"));

                // Errors such as a failing performance counter or drive query end here as
                // NotificationOnly, with no readings in the detail and no change to the counters.
                WatchdogGlobal.WriteResult(ActionResultType.NotificationOnly, 0, strDetail, Result, ActionResult, ref WatchdogGlobal.g_log);
            }
        }

        /// <summary>
        /// サイズを見やすい文字列に変換して取得
        /// </summary>
        /// <returns></returns>
        private string GetSizeWithUnit(ulong bytes)
        {
            //Bytes
            if (bytes < 1000)
            {
                // Units switch once a value would reach 1000 of the current unit, while each unit
                // divides by 1024. Decimals drop from two to one to none as the number passes 10
                // and 100, so about three significant digits show.
                return bytes.ToString() + " Bytes";
            }
            //Kilobytes
            else if (1000 <= bytes && bytes < 10240)
            {
                // Example: 1500 bytes falls between 1000 and 10239 and shows as 1500 / 1024 =
                // "1.46 KB"; 1000 to 1023 bytes show below one, such as "0.98 KB".
                return string.Format("{0:f2} KB", ((float)bytes / 1024));
            }
            else if (10240 <= bytes && bytes < 102400)
            {
                return string.Format("{0:f1} KB", ((float)bytes / 1024));
            }
            else if (102400 <= bytes && bytes < 1024000)
            {
                // 1024000 bytes is 1000 KiB, the point where output moves to MB.
                return string.Format("{0:f0} KB", ((float)bytes / 1024));
            }
            //Megabytes
            else if (1024000 <= bytes && bytes < 10485760)
            {
                // Example: 5,000,000 bytes gives 5,000,000 / 1,048,576 = "4.77 MB".
                return string.Format("{0:f2} MB", ((float)bytes / 1024 / 1024));
            }
            else if (10485760 <= bytes && bytes < 104857600)
            {
                return string.Format("{0:f1} MB", ((float)bytes / 1024 / 1024));
            }
            else if (104857600 <= bytes && bytes < 1048576000)
            {
                return string.Format("{0:f0} MB", ((float)bytes / 1024 / 1024));
            }
            //Gigabytes
            else if (1048576000 <= bytes && bytes < 10737418240)
            {
                // 1048576000 is 1000 MiB; the GB bands mirror the MB ones with one more division
                // by 1024.
                return string.Format("{0:f2} GB", ((float)bytes / 1024 / 1024 / 1024));
            }
            else if (10737418240 <= bytes && bytes < 107374182400)
            {
                return string.Format("{0:f1} GB", ((float)bytes / 1024 / 1024 / 1024));
            }
            else if (107374182400 <= bytes && bytes < 1073741824000)
            {
                return string.Format("{0:f0} GB", ((float)bytes / 1024 / 1024 / 1024));
            }
            //Terabytes
            else if (1073741824000 <= bytes && bytes < 10995116277760)
            {
                // Values from 1000 GiB up use TB; for example, 2,000,000,000,000 bytes gives about
                // "1.82 TB".
                return string.Format("{0:f2} TB", ((float)bytes / 1024 / 1024 / 1024 / 1024));
            }
            else if (10995116277760 <= bytes && bytes < 109951162777600)
            {
                return string.Format("{0:f1} TB", ((float)bytes / 1024 / 1024 / 1024 / 1024));
            }
            else
            {
                // From 100 TiB up there is no larger unit, so the number simply grows with no
                // decimals, for example "250 TB".
                return string.Format("{0:f0} TB", ((float)bytes / 1024 / 1024 / 1024 / 1024));
            }
        }
    }
}

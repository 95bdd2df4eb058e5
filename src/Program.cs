/*
 * Runs one Excel import or export job chosen by RunMode.ini next to the executable, and writes the
 * outcome back to the same file. Main reads keys from the "Log" section through the Win32 profile
 * API. Import=1 turns the Excel path in "excelpath" into outTable.xml. Import=0 runs one of three
 * export classes, picked by Multi and AddSheet. Every finished job sets RunMode to 0 on success or
 * 1 on failure, and a failure also stores a message under Log.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace NPOI
{
    static class Program
    {
        /// <summary>
        /// The ANSI marshalling means any non-ASCII text, such as the error messages written below,
        /// is converted through the system ANSI code page.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "WritePrivateProfileString", CharSet = CharSet.Ansi)]
        public static extern bool WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFileName);

        /// <summary>
        /// The return value is the number of characters copied into the buffer, not counting the
        /// terminating null.
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "GetPrivateProfileString", CharSet = CharSet.Ansi)]
        public static extern uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, System.Text.StringBuilder lpReturnedString, int nSize, string lpFileName);

        /// <summary>
        /// 检查文件是否存在
        /// </summary>
        static bool CheckFile(string strFileName)
        {
            if (System.IO.File.Exists(strFileName))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 将值写入INI文件
        /// </summary>
        static bool WriteIniFileInfo(string strAppName, string strKeyName, string strKeyValue, string strFilePath)
        {
            if (!CheckFile(strFilePath))
            {
                // An empty file is created and its handle closed at once, so the profile write
                // below goes into an existing file that no stream here holds open.
                System.IO.File.Open(strFilePath, System.IO.FileMode.Create).Close();
            }

            if (!WritePrivateProfileString(strAppName, strKeyName, strKeyValue, strFilePath))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 读取Ini文件的值
        /// </summary>
        static bool ReadIniFileInfo(string strAppName, string strKeyName, out string strKeyValue, string strFilePath)
        {
            // The out value is set to "0" before any return, so callers see "0" when the file is
            // missing or the read fails.
            strKeyValue = "0";
            if (!CheckFile(strFilePath))
            {
                return false;
            }

            System.Text.StringBuilder temp = new System.Text.StringBuilder(1000);
            // A missing key copies the default "0" and returns 1, so the method returns true with
            // "0". A key present with an empty value returns 0, so the method returns false and
            // the value stays "0".
            if (GetPrivateProfileString(strAppName, strKeyName, "0", temp, 1000, strFilePath) > 0)
            {
                strKeyValue = temp.ToString();
                return true;
            }
            return false;
        }
        
        [STAThread]
        static void Main()
        {
            bool runMutex = false;
            // The mutex is requested with initial ownership under a fixed name, and runMutex
            // reports whether this process got it; a second instance started while one runs leaves
            // at once, so two jobs never work on the same files together.
            System.Threading.Mutex mutex = new System.Threading.Mutex(true, "PMNPOIExcel",out runMutex);
            if (!runMutex) return;

            string strExeFileName = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string strIni = System.IO.Path.GetDirectoryName(strExeFileName) + "\\RunMode.ini";

            try
            {
                string strImport = "0";
                // If the ini file is missing, strImport stays "0" and the export branch runs. Any
                // value other than "0" or "1" skips both branches and leaves RunMode unchanged.
                ReadIniFileInfo("Log", "Import", out strImport, strIni);
                if (strImport == "1")
                {
                    string strExcelPath = "0";
                    ReadIniFileInfo("Log", "excelpath", out strExcelPath, strIni);

                    ExcelImport ei = new ExcelImport();
                    string strOutXmlFile = System.IO.Path.GetDirectoryName(strExeFileName) + "\\outTable.xml";
                    // The old output file is removed first, so any file found at this path
                    // afterwards can only come from this run.
                    if (CheckFile(strOutXmlFile))
                    {
                        System.IO.File.Delete(strOutXmlFile);
                    }
                    if (ei.ReadFromExcelFile(strExcelPath, strOutXmlFile))
                    {
                        // On success only RunMode is reset. A Log message left by an earlier
                        // failure is not cleared.
                        WriteIniFileInfo("Log", "RunMode", "0", strIni);
                    }
                    else
                    {
                        WriteIniFileInfo("Log", "RunMode", "1", strIni);
                        WriteIniFileInfo("Log", "Log", "导入发现错误!", strIni);
                    }
                }
                else if (strImport == "0")
                {
                    string strMulti = "0";
                    ReadIniFileInfo("Log", "Multi", out strMulti, strIni);
                    string strAddSheet = "0";
                    ReadIniFileInfo("Log", "AddSheet", out strAddSheet, strIni);
                    // Multi is checked first, so AddSheet only matters when Multi is not "1". With
                    // neither set, the single-sheet ExcelDataInfo export runs.
                    if (strMulti == "1")
                    {
                        ExcelDataInfoMultiSheet edim = new ExcelDataInfoMultiSheet();
                        if (!edim.DoAnalyse())
                        {
                            WriteIniFileInfo("Log", "RunMode", "1", strIni);
                            WriteIniFileInfo("Log", "Log", "导出发现错误!", strIni);
                        }
                        else
                        {
                            WriteIniFileInfo("Log", "RunMode", "0", strIni);
                        }
                    }
                    else if (strAddSheet == "1")
                    {
                        ExcelDataInfoAddOneSheet edia = new ExcelDataInfoAddOneSheet();
                        if (!edia.AddOneSheetForXml())
                        {
                            WriteIniFileInfo("Log", "RunMode", "1", strIni);
                            WriteIniFileInfo("Log", "Log", "导出发现错误!", strIni);
                        }
                        else
                        {
                            WriteIniFileInfo("Log", "RunMode", "0", strIni);
                        }
                    }
                    else
                    {
                        ExcelDataInfo edi = new ExcelDataInfo();
                        if (!edi.DoAnalyse())
                        {
                            WriteIniFileInfo("Log", "RunMode", "1", strIni);
                            WriteIniFileInfo("Log", "Log", "导出发现错误!", strIni);
                        }
                        else
                        {
                            WriteIniFileInfo("Log", "RunMode", "0", strIni);
                        }
                    }
                }
                // The mutex is released on both the normal and the exception path, so the next
                // instance can acquire it.
                mutex.ReleaseMutex();
            }
            catch (Exception e)
            {
                WriteIniFileInfo("Log", "RunMode", "1", strIni);
                // The full exception text, including its stack trace, is stored under Log in place
                // of the fixed messages.
                WriteIniFileInfo("Log", "Log", e.ToString(), strIni);
                mutex.ReleaseMutex();
            }
        }
    }
}

using System.IO;
using System.Windows.Forms;
using System;

internal static class KlasaLog 
{
    private static string plikLogow = string.Empty;
    private static string logFilename = "program.log";
    public static bool ShowMessageBox = false;
    public static readonly string Version = Application.ProductVersion;

    public static string PathToErrorLog { get { return PathToErrorCatalog + logFilename; } }
    public static string PathToErrorCatalog { get { return Path.GetFullPath(Application.CommonAppDataPath + "\\..\\"); } }
    public static bool LogFileExists { get { return File.Exists(KlasaLog.PathToErrorLog); } }
    private static void ZerujPlikLogow()
    {
        TextWriter tw = new StreamWriter(plikLogow, false);
        tw.Close();
    }

    static KlasaLog()
    {
        plikLogow = PathToErrorLog;
        try
        {
            _ZapiszLog("STAT LOGOWANIA: " + Application.ProductName);
            _ZapiszLog("VERSION: " + Version);
        }
        catch { plikLogow = null; }
    }

    public static void ZapiszERROR(string tekst)
    {
        if(ShowMessageBox == true)
            MessageBox.Show("Debug Output:\n " + tekst);
#if DEBUG
        System.Diagnostics.Debug.WriteLine("Debug Output:\n" + tekst);
        System.Diagnostics.Debugger.Break();
#endif
        _ZapiszLog("ERROR: " + tekst);
    }

    public static void ZapiszERROR(Exception ex)
    {
        if (ShowMessageBox == true)
            MessageBox.Show("Debug Output:\n " + ex.Message);
#if DEBUG
        System.Diagnostics.Debug.WriteLine("Debug Output:\n" + ex.Message);
        System.Diagnostics.Debugger.Break();
#endif

        _ZapiszLog("ERROR: " + ex.Message);
        _ZapiszLog("\r\nDetails: " + ex.StackTrace);
    }
    public static void ZapiszINFO(string tekst)
    {
        _ZapiszLog("INFO: " + tekst);
    }
    internal static void ZapiszBinaryData(string prefix, string dane)
    {
        _ZapiszLog(prefix);
        _ZapiszBinaryLog(dane);
        _ZapiszLog(string.Empty);
    }
    private static void _ZapiszBinaryLog(string dane)
    {
        if (plikLogow != null)
        {
            try
            {
                FileStream strumien = new FileStream(plikLogow, FileMode.OpenOrCreate, FileAccess.Write);
                BinaryWriter stw = new BinaryWriter(strumien);

                stw.Seek(0, SeekOrigin.End);

                stw.Write(System.Text.Encoding.Default.GetBytes(dane + Environment.NewLine));

                stw.Close();
                strumien.Close();
            }
            catch { plikLogow = null; }
        }
    }

    private static void _ZapiszLog(string tekst)
    {
        if (plikLogow != null)
        {
            try
            {
                TextWriter stw = new StreamWriter(plikLogow, true);
                stw.WriteLine(DateTime.Now.ToString() + ": " + tekst);
                stw.Close();
                ApplicationDataAndAccesInSystem.SetDirectoryAttributes(plikLogow);

            }
            catch { plikLogow = null; }
        }
    }





    public static void CleanupLog(int maxSizeInMegabytes)
    {
        try
        {
            if (File.Exists(PathToErrorLog))
            {
                FileInfo fileInfo = new FileInfo(PathToErrorLog);
                if (fileInfo.Length > maxSizeInMegabytes * 1048576)
                    ZerujPlikLogow();
            }
        }
        catch (Exception ex)
        {
            ZapiszERROR(ex);
        }
    }
}

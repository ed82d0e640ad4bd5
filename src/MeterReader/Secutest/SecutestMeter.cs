/*
 * Talks to a Secutest meter over a serial port and returns its stored results as raw text images.
 * SecutestMeterCommandData frames the commands, Miernik is a standalone reader that fetches both
 * images on a background thread, and SecutestMeter is the Meter implementation. SearchMeterOnPort
 * must succeed first: it records the port and whether the PSI module answered.
 * ReadMeasurePointDataThred then takes one of two read paths while holding a lock on serialPort.
 * Each path reports its outcome through OnEndReadData with a MeterReadResult code, and a data
 * image is accepted only when it ends with the 0x11 character.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Drawing;
using MeterReader;

namespace MeterReader.Secutest
{
    public class SecutestMeterMeasurePointData : Measurement
    {
        public bool Seperator;
    }

    /// <summary>
    /// Each PSI-module command is sent as its text, then a two-hex-digit checksum from CHKSUM, then
    /// CR.
    /// </summary>
    public struct SecutestMeterCommandData
    {
        //--------------------------------Komendy do miernika--------------------------------
        private static string _dajDane = "WERTE0?$";
        private static string _szukajMiernika = "IDN0?$";
        private static string _pip = "BEEP!";
        private static string _pomiaryMocy = "FKT?$";

        /// <summary>
        /// Sums the ASCII codes of the characters and keeps the last two uppercase hex digits,
        /// which equals the sum modulo 256. For example, "AB" gives 65 + 66 = 131 = 0x83, so "83".
        /// </summary>
        private static string CHKSUM(string s)
        {
            int x = 0;
            for (int i = 0; i < s.Length; ++i)
                x += System.Text.Encoding.ASCII.GetBytes(s[i].ToString())[0];
            return x.ToString("X").Substring(x.ToString("X").Length - 2, 2);
        }

        /// <summary>
        /// The tone is written in decimal. For example, ton 5 gives "BEEP!5": 66 + 69 + 69 + 80 +
        /// 33 + 53 = 370 = 0x172, so the checksum is "72", followed by CR.
        /// </summary>
        public static string Pip(byte ton)
        {
            return _pip + ton.ToString() + CHKSUM(_pip + ton.ToString()) + CR;
        }

        /// <summary>
        /// These properties rebuild the framed command, including its checksum, on every read.
        /// </summary>
        public static string SprawdzObecnoscMiernika
        {
            get { return (_szukajMiernika + CHKSUM(_szukajMiernika) + CR); }
        }

        public static string DajDaneMocy
        {
            get { return (_pomiaryMocy + CHKSUM(_pomiaryMocy) + CR); }
        }

        public static string DajDane
        {
            get { return (_dajDane + CHKSUM(_dajDane) + CR); }
        }

        // Commands to the meter without the Secutest-PSI module..
        public static string SprawdzObecnoscMiernikaBezPsiModula = "PRX\r";
        /// <summary>
        /// The main-module commands are plain text ending in CR with no checksum.
        /// GetMeasurementsCount reads the count reply after "PRXx=".
        /// </summary>
        public static string IlePomiarowWmernikeBezPsiModula = "PRX?n\r";

        public static char CR = System.Convert.ToChar(13);
    }

    /// <summary>
    /// A standalone reader that lists the serial ports once at construction. Its two images stay
    /// null until a CzytajDane thread has finished.
    /// </summary>
    public class Miernik : IDisposable
    {
        private string[] _ListaPortow;
        private string _ObrazPamieci;
        private string _ObrazPamieciMOC;

        public string ObrazPamieci { get { return _ObrazPamieci; } }
        public string ObrazPamieciMOC { get { return _ObrazPamieciMOC; } }


        //WLASCIWOSCI obiektu
        public int LiczbaPortow { get { return ListaPortow.Length; } }
        public string[] ListaPortow { get { return _ListaPortow; } }

        /// <summary>
        /// Sends one character at a time with a 20 ms pause between them, so "PRX\r" takes at least
        /// 80 ms. The port must already be open.
        /// </summary>
        public void WyslijDoCOM(string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                portCom.Write(text[i].ToString());
                System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Przy inicjacji klasy jest brana lista portów.
        /// </summary>

        public Miernik()
        {
            _ListaPortow = System.IO.Ports.SerialPort.GetPortNames();
            // When no port exists, portCom stays null and the reading methods cannot be used.
            if (LiczbaPortow > 0)
                portCom = new System.IO.Ports.SerialPort();
        }

        System.IO.Ports.SerialPort portCom;

        /// <summary>
        /// Czytanie danych w tle.
        /// </summary>
        public void CzytajDane(string com)
        {
            // Reads the power image first and then the data image, each up to the XON character
            // (0x11). ReadTo drops the terminator, so it is added back, giving both images the
            // same ending that SecutestMeter checks for. The caller gets no signal when the thread
            // ends.
            watek = new System.Threading.Thread(delegate ()
            {
                string xon = System.Convert.ToChar(0x11).ToString();
                try
                {
                    portCom.PortName = com;
                    portCom.Open();
                    WyslijDoCOM(SecutestMeterCommandData.DajDaneMocy);
                    _ObrazPamieciMOC = portCom.ReadTo(xon) + xon;
                    WyslijDoCOM(SecutestMeterCommandData.DajDane);
                    _ObrazPamieci = portCom.ReadTo(xon) + xon;
                }
                // A port that cannot be opened or read leaves the images unset instead of ending
                // the program; the port is closed so a later read can open it again.
                catch (Exception) { }
                finally { portCom.Close(); }
            });
            // A background thread does not keep the process alive if a read hangs.
            watek.IsBackground = true;
            watek.Start();
        }

        /// <summary>
        /// Writes only the data image, not the power image, and replaces any existing file. Returns
        /// false on any I/O error.
        /// </summary>
        public bool ZapiszObrazDoPliku(string nazwaPliku)
        {
            try
            {
                using (System.IO.FileStream strumien = new System.IO.FileStream(nazwaPliku, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    // Closing the writer also closes the underlying stream.
                    System.IO.StreamWriter stw = new System.IO.StreamWriter(strumien);
                    stw.Write(_ObrazPamieci);
                    stw.Close();
                    strumien.Close();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fills only the data image. Returns false when the file is missing or cannot be read.
        /// </summary>
        public bool OdczytajObrazZPliku(string nazwaPliku)
        {
            if (System.IO.File.Exists(nazwaPliku))
            {
                try
                {
                    System.IO.FileStream strumien = new System.IO.FileStream(nazwaPliku, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                    System.IO.StreamReader str = new System.IO.StreamReader(strumien);
                    _ObrazPamieci = str.ReadToEnd();
                    str.Close();
                    strumien.Close();

                    return true;
                }
                catch { return false; }
            }
            return false;
        }

        private System.Threading.Thread watek;

        #region IDisposable Members

        /// <summary>
        /// Aborts a running reader thread and waits for it to end before dropping the reference.
        /// </summary>
        public void Dispose() //Zwolnienie zasobów pamieci zajmowanej przez obiekty
        {
            if (watek != null)
            {
                watek.Abort();
                watek.Join();
                watek = null;
            }
        }
        #endregion
    }


    public class SecutestMeter : Meter, IMeterPat, IMeterName
    {
        /// <summary>
        /// The public events forward add and remove to these private fields, so the class raises
        /// them through the fields directly.
        /// </summary>
        private event EventEndReadDataHandler onEndReadData;
        private event EventProgresReadDataHandler onProgresReadData;
        private event EventSearchComHandler onSearchCom;
        private event EventStatusChangeHandler onStatusChange;
        public override event EventEndReadDataHandler OnEndReadData { add { onEndReadData += value; } remove { onEndReadData -= value; } }
        public override event EventProgresReadDataHandler OnProgresReadData { add { onProgresReadData += value; } remove { onProgresReadData -= value; } }
        public override event EventSearchComHandler OnSearchCom { add { onSearchCom += value; } remove { onSearchCom -= value; } }
        public override event EventStatusChangeHandler OnStatusChange { add { onStatusChange += value; } remove { onStatusChange -= value; } }

        private string _ObrazPamieci;
        private string _ObrazPamieciMOC;
        /// <summary>
        /// Stays null until SearchMeterOnPort finds a meter; both read paths report Fail while it
        /// is null.
        /// </summary>
        private string PortZMiernikiem = null;
        /// <summary>
        /// Set by SearchMeterOnPort, and decides which read path ReadMeasurePointDataThred takes.
        /// </summary>
        private bool _PsiModuleInstalled = true;

        public string ObrazPamieci { get { return _ObrazPamieci; } }
        public string ObrazPamieciMOC { get { return _ObrazPamieciMOC; } }

        public SecutestMeter()
        {
            _meterName = "Secutest";
            _meterModel = " ";
            _assemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;

            _hasDataLogger = false;
            _hasPassiveMode = false;
        }

        /// <summary>
        /// Reads the power image with progress events, then the data image with the single PSI data
        /// command. Both are stored only when both are non-empty and the data image ends in 17
        /// (0x11); then Ok is raised. A wrong ending gives Fail3, and an empty image gives Fail
        /// with both images cleared.
        /// </summary>
        protected override void ReadMeasurePointDataThred() //run in separate thread
        {
            if (_PsiModuleInstalled == false)
            {
                ReadDataFromMainModule();
                return;
            }

            try
            {
                string tmpDane = String.Empty;
                string tmp_DaneMOC = String.Empty;

                // An abort requested before the read starts ends it without any event.
                if (_AbortThread == true) return;

                if (serialPort == null)
                {
                    System.Windows.Forms.MessageBox.Show("serialPort = null");
                    onEndReadData(MeterReadResult.Fail2);
                    return;
                }

                if (PortZMiernikiem == null)
                {
                    if (onEndReadData != null)
                        onEndReadData(MeterReadResult.Fail);
                    return;
                }

                // The same lock is taken by BIP and SearchMeterOnPort, so only one of them uses
                // the port at a time.
                System.Threading.Monitor.Enter(serialPort);
                // PortName can only be changed while the port is closed, so the port is closed
                // first.
                if (serialPort.IsOpen)
                    serialPort.Close();

                serialPort.PortName = PortZMiernikiem;

                if (!serialPort.IsOpen)
                    serialPort.Open();

                // Waits half a second, then discards leftover input in 100 ms steps until a read
                // returns nothing, so old bytes do not mix into the replies.
                System.Threading.Thread.Sleep(500);
                while (serialPort.ReadExisting().Length > 0)
                    System.Threading.Thread.Sleep(100);

                tmp_DaneMOC = OdczytMocy(true);

                tmpDane = OdczytDanych();

                // The short timeouts set by the read helpers are reset before the port closes.
                serialPort.ReadTimeout = System.IO.Ports.SerialPort.InfiniteTimeout; //-1
                serialPort.Close();
                System.Threading.Monitor.Exit(serialPort);

                if (tmpDane.Length > 0 && tmp_DaneMOC.Length > 0)
                {
                    // Convert.ToByte throws for characters above 255; that case ends in the catch
                    // below with Fail4.
                    Byte data = System.Convert.ToByte(tmpDane[tmpDane.Length - 1]);
                    if (data == 17)
                    {
                        _ObrazPamieci = tmpDane;
                        _ObrazPamieciMOC = tmp_DaneMOC;
                        if (onEndReadData != null) onEndReadData(MeterReadResult.Ok);
                    }
                    else
                        if (onEndReadData != null) onEndReadData(MeterReadResult.Fail3);
                }
                else
                {
                    _ObrazPamieci = "";
                    _ObrazPamieciMOC = "";
                    if (onEndReadData != null) onEndReadData(MeterReadResult.Fail);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    if (ex.GetType() == typeof(System.Threading.ThreadAbortException))
                    {
                        _ObrazPamieci = "";
                        _ObrazPamieciMOC = "";
                        serialPort.Close();
                    }
                    else
                    {
                        if (onEndReadData != null) onEndReadData(MeterReadResult.Fail4); //TimeoutException
                        serialPort.Close();
                    }
                }
                catch (Exception)
                {
                    if (onEndReadData != null) onEndReadData(MeterReadResult.Fail4);
                }
            }
        }

        // Parser version without the Secutest-PSI module installed..
        private void ReadDataFromMainModule()
        {
            try
            {
                string tmpDane = String.Empty;
                string tmp_DaneMOC = String.Empty;

                if (_AbortThread == true) return;

                if (serialPort == null)
                {
                    System.Windows.Forms.MessageBox.Show("serialPort = null");
                    onEndReadData(MeterReadResult.Fail2);
                    return;
                }

                if (PortZMiernikiem == null)
                {
                    if (onEndReadData != null)
                        onEndReadData(MeterReadResult.Fail);
                    return;
                }

                System.Threading.Monitor.Enter(serialPort);
                if (serialPort.IsOpen)
                    serialPort.Close();

                serialPort.PortName = PortZMiernikiem;

                if (!serialPort.IsOpen)
                    serialPort.Open();

                System.Threading.Thread.Sleep(500);
                while (serialPort.ReadExisting().Length > 0)
                    System.Threading.Thread.Sleep(100);

                // The power reply is not stored, but it must still be non-empty for the success
                // check below.
                tmp_DaneMOC = OdczytMocy(false);

                tmpDane = OdczytDanychZGlownegoModula();

                serialPort.ReadTimeout = System.IO.Ports.SerialPort.InfiniteTimeout; //-1
                serialPort.Close();
                System.Threading.Monitor.Exit(serialPort);

                if (tmpDane.Length > 0 && tmp_DaneMOC.Length > 0)
                {
                    Byte data = System.Convert.ToByte(tmpDane[tmpDane.Length - 1]);
                    if (data == 17)
                    {
                        _ObrazPamieci = tmpDane;
                        _ObrazPamieciMOC = string.Empty;
                        if (onEndReadData != null) onEndReadData(MeterReadResult.Ok);
                    }
                    else
                        if (onEndReadData != null) onEndReadData(MeterReadResult.Fail3);
                }
                else
                {
                    _ObrazPamieci = "";
                    _ObrazPamieciMOC = "";
                    if (onEndReadData != null) onEndReadData(MeterReadResult.Fail5);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    if (ex.GetType() == typeof(System.Threading.ThreadAbortException))
                    {
                        _ObrazPamieci = "";
                        _ObrazPamieciMOC = "";
                        serialPort.Close();
                    }
                    else
                    {
                        if (onEndReadData != null) onEndReadData(MeterReadResult.Fail4); //TimeoutException
                        serialPort.Close();
                    }
                }
                catch (Exception)
                {
                    if (onEndReadData != null) onEndReadData(MeterReadResult.Fail4);
                }
            }
        }

        /// <summary>
        /// Reads every stored record in turn, then swaps the final ';' of the last record for 0x11
        /// so the ending check in ReadDataFromMainModule passes. For example, two records end as
        /// "...2$SecutestBezPsiModula" followed by 0x11. A count of zero or any error returns an
        /// empty string.
        /// </summary>
        private string OdczytDanychZGlownegoModula()
        {
            try
            {
                string daneW = string.Empty;
                serialPort.ReadTimeout = 200;
                int cnt = GetMeasurementsCount();
                if (cnt > 0)
                {
                    for (int i = 1; i <= cnt; ++i)
                        daneW += MeasurementFromMainModule(i);
                    daneW = daneW.Substring(0, daneW.Length - 1);
                    daneW += (char)0x11;
                }
                return daneW;
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds one record from the x, y and z replies for measurement i. Each part is padded to
        /// a minimum number of ';' separators, and the record ends with "i$SecutestBezPsiModula;",
        /// for example "3$SecutestBezPsiModula;".
        /// </summary>
        private string MeasurementFromMainModule(int i) // Odczyt danych z glownego modulu - modul Secutest-PSI nie jest tam zainstalowany..
        {
            string _returnBuffer = string.Empty;
            SendToComChain("PRX?" + i.ToString() + "x\r"); //"PRX?1x\r" => PRX1x=320;7E;50;01;00;00;02;00;00;35E2;3;0240;01E0;050A;0.00;0.00;0.00;0.48;0.34;0.50;1436\r
            // Passing i makes the progress event report the measurement number, not the byte
            // count.
            string ret = ReadFromComPort(i);
            KlasaLog.ZapiszBinaryData("PRX?" + i.ToString() + "x:", ret);
            ret = ret.Replace("\r", "").Replace("\n", "");
            // Removes characters starting at index 1, as many as the position of the first '='.
            ret = ret.Remove(1, ret.IndexOf('='));
            // Drops the reply's final character and ends the part with ';'.
            ret = ret.Remove(ret.Length - 1) + ';';
            // The first reply character kept by the Remove above survives only in record 1, so the
            // joined image starts with it once.
            if (i > 1)
                ret = ret.Remove(0, 1);
            // Removes from the first '$' up to, but not including, the last ';'. For example,
            // "a;$x;b;" becomes "a;;".
            if (ret.Contains("$"))
                ret = ret.Remove(ret.IndexOf('$'), ret.LastIndexOf(';') - ret.IndexOf('$'));
            // Padding only adds separators. A part that already has more fields is left as it is.
            ret = CorrectFieldCount(ret, 6);
            _returnBuffer = ret;
            SendToComChain("PRX?" + i.ToString() + "y\r"); //"PRX?1y\r" => PRX1y=1;649.8;0.49;320.0;0;8;5.2255;-4.6265;4146356074;0.00;0.00;800.00;3.85;1;0;185;;0.11;-1;-1\r
            ret = ReadFromComPort(i);
            KlasaLog.ZapiszBinaryData("PRX?" + i.ToString() + "y:", ret);
            ret = ret.Replace("\r", "").Replace("\n", "");
            // With the sample reply in the comment above, this leaves "649.8;0.49;...".
            ret = ret.Remove(0, ret.IndexOf(';') + 1); // Remove first field - index number
            ret = ret.Substring(0, ret.Length - 1) + ';';
            if (ret.Contains("$"))
                ret = ret.Remove(ret.IndexOf('$'), ret.LastIndexOf(';') - ret.IndexOf('$')); //usun wpis $SecutestBezPsiModula jesli wystepuje
            // The y and z parts are each padded to at least 24 separators.
            ret = CorrectFieldCount(ret, 24);
            _returnBuffer += ret;

            SendToComChain("PRX?" + i.ToString() + "z\r"); //"PRX?1z\r" 
            ret = ReadFromComPort(i);
            KlasaLog.ZapiszBinaryData("PRX?" + i.ToString() + "z:", ret);
            ret = ret.Replace("\r", "").Replace("\n", "");
            ret = ret.Remove(0, ret.IndexOf(';') + 1); // Remove first field - index number
            ret = ret.Substring(0, ret.Length - 1) + ';';
            if (ret.Contains("$"))
                ret = ret.Remove(ret.IndexOf('$'), ret.LastIndexOf(';') - ret.IndexOf('$')); //usun wpis $SecutestBezPsiModula jesli wystepuje
            ret = CorrectFieldCount(ret, 24);
            _returnBuffer += ret;

            // Pads the whole record to at least 74 separators, counted over all three parts
            // together, before the trailing marker is added.
            _returnBuffer = CorrectFieldCount(_returnBuffer, 74);
            _returnBuffer += i + "$SecutestBezPsiModula;";
            return _returnBuffer;
        }

        // Make sure the field count is OK!!!..
        private string CorrectFieldCount(string buffer, int fieldCount)
        {
            while (System.Text.RegularExpressions.Regex.Replace(buffer, "[^;]", string.Empty).Length < fieldCount)
                buffer += ';';
            return buffer;
        }

        /// <summary>
        /// Uses a 200 ms read timeout and the single PSI data command. Any error yields an empty
        /// string, which the caller treats as a failed read.
        /// </summary>
        private string OdczytDanych()
        {
            try
            {
                serialPort.ReadTimeout = 200;
                SendToComChain(SecutestMeterCommandData.DajDane); //wyslij dane

                return ReadFromComPort();
            }
            catch (Exception ex)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Takes the two characters after "PRXx=". For example, "PRXx=12\r" gives 12, and
        /// "PRXx=5\r" gives "5\r", which int.TryParse accepts as 5 because the trailing CR counts
        /// as white space. An empty reply or text that does not parse leaves the count at 0.
        /// </summary>
        private int GetMeasurementsCount()
        {
            int cnt = 0;
            SendToComChain(SecutestMeterCommandData.IlePomiarowWmernikeBezPsiModula);
            string ret = ReadFromComPort(0);
            if (!string.IsNullOrEmpty(ret))
                int.TryParse(ret.Substring(ret.IndexOf("PRXx=") + 5, 2), out cnt);
            return cnt;
        }

        /// <summary>
        /// Polls every 50 ms and appends whatever has arrived. It stops at the first poll that
        /// returns nothing or when an abort is requested, so a reply that pauses for one interval
        /// ends early. A value of -1 reports the byte count so far as progress; any other value is
        /// reported as is.
        /// </summary>
        private string ReadFromComPort(int sequentialMeasurementNumber)
        {
            try
            {
                string odczyt = String.Empty;
                String tmp = String.Empty;
                do
                {
                    System.Threading.Thread.Sleep(50);
                    odczyt = serialPort.ReadExisting();
                    tmp += odczyt;
                    if (onProgresReadData != null)
                        if (sequentialMeasurementNumber == -1)
                            onProgresReadData(tmp.Length, 0, false);
                        else
                            onProgresReadData(sequentialMeasurementNumber, 0, false);
                }
                while (odczyt.Length > 0 && _AbortThread == false);
                return tmp;
            }
            catch (TimeoutException e)
            {
                // Releases the serialPort lock and raises Fail before returning an empty reply.
                System.Threading.Monitor.Exit(serialPort);
                if (onEndReadData != null) onEndReadData(MeterReadResult.Fail);
                return string.Empty;
            }
        }

        /// <summary>
        /// Progress for this overload is the running byte count.
        /// </summary>
        private string ReadFromComPort()
        {
            return ReadFromComPort(-1);
        }

        /// <summary>
        /// The same polling loop as ReadFromComPort, but with 100 ms steps. Progress is reported
        /// only when showProgress is true.
        /// </summary>
        private string OdczytMocy(bool showProgress)
        {
            String odczyt = String.Empty;
            String tmp = String.Empty;

            // The command is sent before the 200 ms read timeout is set.
            SendToComChain(SecutestMeterCommandData.DajDaneMocy);

            serialPort.ReadTimeout = 200;
            try
            {
                do
                {
                    System.Threading.Thread.Sleep(100);

                    odczyt = serialPort.ReadExisting();

                    tmp += odczyt;

                    if (onProgresReadData != null)
                        if (showProgress == true)
                            onProgresReadData(tmp.Length, 0, false);
                } while (odczyt.Length > 0 && _AbortThread == false);
                return tmp;
            }
            catch (TimeoutException e)
            {
                System.Threading.Monitor.Exit(serialPort);
                if (onEndReadData != null) onEndReadData(MeterReadResult.Fail);
                return String.Empty;
            }
            catch (Exception e)
            {
                return string.Empty;
            }
        }

        public string GetMeterName()
        {
            return _meterName;
        }

        public Meter GetMeter()
        {
            return this; // As Meter
        }

        public Image GetImage()
        {
            // The resource name uses the lowercase meter name, which gives
            // "MeterReader.Secutest.Secutest.secutest.png".
            return GetBitmapFromAssemby("MeterReader.Secutest.Secutest." + _meterName.ToLower() + ".png");
        }

        public override void FillData(string flameType, string flameData)
        {
            return; //do nothing in Secutest meter
        }

        /// <summary>
        /// The Secutest reading is done entirely in the read thread, so this always returns an
        /// empty string.
        /// </summary>
        public override string SendMessageAndReadDatas(string command, int timeToWait, bool progresBar)
        {
            return "";
        }

        /// <summary>
        /// Does nothing if no meter has been found or the port cannot be opened; in the second case
        /// the lock is released first. Otherwise it drains old input, sends the beep command and
        /// waits up to one second for a reply line, ignoring timeouts.
        /// </summary>
        public void BIP(byte ton)
        {
            if (PortZMiernikiem == null) return;
            if (serialPort == null) return;

            System.Threading.Monitor.Enter(serialPort);
            if (serialPort.IsOpen)
                serialPort.Close();

            serialPort.PortName = PortZMiernikiem;

            try
            {
                if (!serialPort.IsOpen)
                    serialPort.Open();
            }
            catch { System.Threading.Monitor.Exit(serialPort); return; }

            System.Threading.Thread.Sleep(500);
            while (serialPort.ReadExisting().Length > 0)
                System.Threading.Thread.Sleep(100);

            // WriteLine adds the port's NewLine after the command, which already ends in CR.
            serialPort.WriteLine(SecutestMeterCommandData.Pip(ton));

            serialPort.ReadTimeout = 1000;
            try
            {
                serialPort.ReadLine();
            }
            catch (System.TimeoutException ex) { }
            catch (System.Exception ex) { }
            serialPort.ReadTimeout = System.IO.Ports.SerialPort.InfiniteTimeout; //-1
            serialPort.Close();
            System.Threading.Monitor.Exit(serialPort);
        }

        /// <summary>
        /// Clears the found port first, so a failed search leaves no meter selected. It first tries
        /// the PSI module's identification command, then the main-module command. On success it
        /// records the port and the module flag used by the read paths. The finally block releases
        /// the lock on every exit, including the early return when the port will not open.
        /// </summary>
        public override bool SearchMeterOnPort(string port, out string odp)
        {
            odp = "";
            PortZMiernikiem = null;
            bool result = false;

            if (serialPort == null) return false;

            if (port == null) return false;

            if (_AbortThread == true) return false;

            // The search event fires before the lock is taken, so handlers can show the probed
            // port even while another call holds the port.
            SearchComByEvent(port);

            System.Threading.Monitor.Enter(serialPort);

            try
            {
                if (serialPort.IsOpen)
                    serialPort.Close();

                serialPort.PortName = port;

                try
                {
                    if (!serialPort.IsOpen) // ponawiane otwarcie portu może spowodować exepion, jeżeli w ciągu 100ms inny program, lub moduł USB w programie - wszedł na kolejkę
                        serialPort.Open();
                }
                catch
                {
                    return false;
                }

                // Discards whatever was waiting on the port before the probe commands are sent.
                while (serialPort.ReadExisting().Length > 0)
                    System.Threading.Thread.Sleep(100);

                // ABORT module cache.
                SendToComChain(System.Convert.ToChar(0x49).ToString() + System.Convert.ToChar(0x49).ToString() + SecutestMeterCommandData.CR);
                // The port is closed and reopened after a 200 ms pause before the identification
                // command is sent.
                ClosePort();
                System.Threading.Thread.Sleep(200);
                serialPort.Open();

                // Try to find the meter with the Secutest-PSI module..
                SendToComChain(SecutestMeterCommandData.SprawdzObecnoscMiernika);
                System.Threading.Thread.Sleep(200);
                try
                {
                    // A missing or unreadable reply becomes "" and the search continues with the
                    // main-module command.
                    odp = TryReadModuleSearchReply(odp);
                }
                catch (TimeoutException ex)
                { // Do nothing - the search without the PSI module follows..
                    odp = "";
                }
                catch (Exception ex)
                { // Do nothing - the search without the PSI module follows..
                    odp = "";
                }
                if (_AbortThread == false)
                    result = TryParsePsiModuleSearchReply(port, ref odp);

                if (result == false)
                {
                    // No Secutest-PSI module - search with the main module..
                    if (_AbortThread == false)
                    {
                        string cmdSearch = SecutestMeterCommandData.SprawdzObecnoscMiernikaBezPsiModula;
                        SendToComChain(cmdSearch); //jesli nie jest podlaczony miernik, dostaniemy timeout
                        System.Threading.Thread.Sleep(200);
                    }
                    if (_AbortThread == false)
                    {
                        try
                        {
                            odp = TryReadModuleSearchReply(odp);
                        }
                        catch (TimeoutException ex)
                        { // Do nothing - there is no meter here..
                            odp = "";
                        }
                        catch (Exception ex)
                        { // Do nothing - there is no meter here..
                            odp = "";
                        }
                    }
                    // A reply containing "Nx=x" marks a meter without the PSI module, so later
                    // reads use ReadDataFromMainModule.
                    if (odp.Contains("Nx=x"))
                    {
                        PortZMiernikiem = port;
                        _PsiModuleInstalled = false;
                        result = true;
                    }
                }
                // The port is left closed after every search, whether it succeeded or not.
                ClosePort();
            }
            finally
            {
                System.Threading.Monitor.Exit(serialPort);
            }

            return result;
        }

        /// <summary>
        /// Accepts only a reply that splits into exactly 6 ';' fields with "SECUTEST-PSI" as the
        /// third field, for example "a;b;SECUTEST-PSI;d;e;f". On success odp becomes that field.
        /// Otherwise odp is emptied, so the fallback search starts from an empty reply.
        /// </summary>
        private bool TryParsePsiModuleSearchReply(string port, ref string odp)
        {
            string[] reply;
            try
            {
                // The read timeout is reset to infinite before the reply is checked.
                serialPort.ReadTimeout = System.IO.Ports.SerialPort.InfiniteTimeout; //-1
                reply = odp.Split(';');
                if (reply.Length == 6)
                {
                    if (reply[2] == "SECUTEST-PSI")
                    {
                        PortZMiernikiem = port;
                        _PsiModuleInstalled = true;
                        odp = reply[2];
                        return true;
                    }
                    else
                        odp = "";
                }
                else
                    odp = "";
            }
            catch (Exception ex)
            {
            }
            return false;

        }

        /// <summary>
        /// Appends each 100 ms poll to odp until a poll returns nothing or an abort is requested. A
        /// closed port or any read error returns an empty string instead of the text gathered so
        /// far.
        /// </summary>
        private string TryReadModuleSearchReply(string odp)
        {//sprawdz czy jest miernik na porcie
            try
            {
                if (serialPort != null && serialPort.IsOpen)
                {
                    string odczyt = String.Empty;

                    do
                    {
                        System.Threading.Thread.Sleep(100);

                        odczyt = serialPort.ReadExisting();

                        odp += odczyt;
                        if (odczyt.Length <= 0)
                            break;
                    } while (_AbortThread == false);
                }
                else
                    odp = string.Empty;
            }
            catch (Exception ex)
            {
                odp = string.Empty;
            }
            return odp;
        }

        /// <summary>
        /// Raises OnSearchCom with the port being probed, if anyone subscribed.
        /// </summary>
        protected override void SearchComByEvent(string port)
        {
            if (onSearchCom != null) onSearchCom(port);
        }
    }// end of class
} //end of namespace

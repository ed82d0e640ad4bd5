/*
 * Shared base for serial-port meters: the read result codes, the event delegates, the naming and
 * memory-image interfaces, a serial port whose ReadExisting returns an empty string at once when
 * nothing has arrived, and the abstract Meter. Meter runs a subclass's read routine on a
 * background thread. Subclasses supply the events and raise the results through them. When that
 * thread ends, Meter releases the port's monitor if the thread still holds it. In the shown
 * callers, a port is found with SearchMeterOnPort before ReadMeasurePointData starts the read, and
 * Abort may stop it.
 */
using System;
using System.Drawing;
using System.Threading;

namespace MeterReader
{
    /// <summary>
    /// Program exits with 0 only for Ok. The tests expect Fail when no port was found, Fail4 when
    /// the tester is gone before the read, and Fail5 for an empty memory.
    /// </summary>
    public enum MeterReadResult { Ok, Fail, Fail2, Fail3, Fail4, Fail5 }

    public delegate void EventEndReadDataHandler(MeterReadResult result);
    public delegate void EventProgresReadDataHandler(int value, int maxValue, bool finished);
    public delegate void EventSearchComHandler(string port);
    public delegate void EventStatusChangeHandler(string status);

    public class Measurement
    {
    }

    public interface IMeterName
    {
        string GetMeterName();
        Meter GetMeter();
        Image GetImage();
    }

    public interface IMeterPat
    {
        string ObrazPamieci { get; }
        string ObrazPamieciMOC { get; }
        void BIP(byte ton);
    }

    /// <summary>
    /// Mono's ReadExisting with nothing received waits out ReadTimeout and throws; .NET Framework
    /// returns an empty string at once, and the read loops of the meters stop on that.
    /// </summary>
    public class MeterSerialPort : System.IO.Ports.SerialPort
    {
        /// <summary>
        /// This method hides ReadExisting rather than overriding it. The check applies only to
        /// calls made through a MeterSerialPort reference, such as the serialPort field.
        /// </summary>
        public new string ReadExisting()
        {
            if (BytesToRead == 0)
                return string.Empty;
            return base.ReadExisting();
        }
    }

    public abstract class Meter
    {
        protected string _meterName;
        protected string _meterModel;
        protected string _assemblyPath;
        protected bool _hasDataLogger;
        protected bool _hasPassiveMode;
        /// <summary>
        /// Volatile, so a value written by Abort on the caller's thread is seen by the read thread
        /// without a cached copy.
        /// </summary>
        protected volatile bool _AbortThread;
        /// <summary>
        /// There is one port per meter instance. Its object is also the monitor that the read
        /// thread releases when it exits.
        /// </summary>
        protected MeterSerialPort serialPort = new MeterSerialPort();

        /// <summary>
        /// Holds only the thread of the latest ReadMeasurePointData call. Abort reaches no earlier
        /// thread.
        /// </summary>
        private Thread _readThread;

        public abstract event EventEndReadDataHandler OnEndReadData;
        public abstract event EventProgresReadDataHandler OnProgresReadData;
        public abstract event EventSearchComHandler OnSearchCom;
        public abstract event EventStatusChangeHandler OnStatusChange;

        public abstract void FillData(string flameType, string flameData);
        public abstract string SendMessageAndReadDatas(string command, int timeToWait, bool progresBar);
        public abstract bool SearchMeterOnPort(string port, out string odp);
        protected abstract void ReadMeasurePointDataThred();
        protected abstract void SearchComByEvent(string port);

        public void ReadMeasurePointData()
        {
            // The flag is cleared before the thread starts, so an Abort from an earlier read does
            // not stop this one at once.
            _AbortThread = false;
            _readThread = new Thread(delegate ()
            {
                try { ReadMeasurePointDataThred(); }
                finally
                {
                    // A port lock still held when the read failed or was aborted is released.
                    if (Monitor.IsEntered(serialPort))
                        Monitor.Exit(serialPort);
                }
            });
            // Background, so a read still running does not keep the process alive after Main
            // returns.
            _readThread.IsBackground = true;
            _readThread.Start();
        }

        public void Abort()
        {
            _AbortThread = true;
            // Null until the first read is started, so Abort before any read only sets the flag.
            if (_readThread != null)
                _readThread.Abort();
        }

        protected void SendToComChain(string text)
        {
            // The text is written as given. Command strings already end in "\r", as
            // SecutestMeterTests shows.
            serialPort.Write(text);
        }

        protected void ClosePort()
        {
            if (serialPort.IsOpen)
                serialPort.Close();
        }

        protected Bitmap GetBitmapFromAssemby(string name)
        {
            // GetType() is the concrete subclass, so the resource name is looked up in that
            // subclass's assembly.
            return new Bitmap(GetType().Assembly.GetManifestResourceStream(name));
        }
    }
}

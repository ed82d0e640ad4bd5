using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MeterReader;
using MeterReader.Secutest;
using Xunit;

/// <summary>
/// Starts stubs/secutest_device.py on a link of its own and stops it.
/// </summary>
internal sealed class TesterStandIn : IDisposable
{
    /// <summary>
    /// Static, so the search runs once. It walks up from the base directory to the first folder
    /// holding stubs/secutest_device.py, and throws DirectoryNotFoundException if none is found.
    /// </summary>
    public static readonly string Stubs = FindStubs();
    public readonly string Port = Path.Combine(Path.GetTempPath(), "ttySecutest-" + Guid.NewGuid().ToString("N"));
    private readonly Process _process;
    private readonly StringBuilder _received = new StringBuilder();

    public TesterStandIn(string mode, string memory = null)
    {
        // When no memory file is given, stubs/secutest-memory.txt is used.
        ProcessStartInfo info = new ProcessStartInfo("python3", string.Format("\"{0}\" \"{1}\" {2} \"{3}\"",
            Path.Combine(Stubs, "secutest_device.py"), Port, mode, memory ?? Path.Combine(Stubs, "secutest-memory.txt")));
        info.UseShellExecute = false;
        info.RedirectStandardError = true;
        _process = Process.Start(info);
        // The handler runs on another thread while tests read Received, so both sides lock the
        // same builder.
        _process.ErrorDataReceived += delegate (object s, DataReceivedEventArgs e) { lock (_received) _received.AppendLine(e.Data); };
        _process.BeginErrorReadLine();
        // Polls up to 100 × 50 ms = 5 s for the link. If it never appears, the constructor still
        // returns, and the search then fails.
        for (int i = 0; i < 100 && !File.Exists(Port); i++)
            Thread.Sleep(50);
    }

    public string Received { get { lock (_received) return _received.ToString(); } }

    public void Dispose()
    {
        // The script is killed and awaited before the link path is deleted.
        _process.Kill();
        _process.WaitForExit();
        File.Delete(Port);
    }

    private static string FindStubs()
    {
        for (DirectoryInfo d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "stubs", "secutest_device.py")))
                return Path.Combine(d.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs");
    }
}

public class SecutestDeviceTests
{
    private static SecutestMeter Found(TesterStandIn tester, string expectedReply, SecutestMeter meter = null)
    {
        meter = meter ?? new SecutestMeter();
        string odp;
        Assert.True(meter.SearchMeterOnPort(tester.Port, out odp));
        Assert.Contains(expectedReply, odp);
        return meter;
    }

    internal static MeterReadResult Read(SecutestMeter meter)
    {
        MeterReadResult? wynik = null;
        ManualResetEvent koniec = new ManualResetEvent(false);
        // Only the first result reported is kept. Each call adds a new handler, and handlers from
        // earlier calls on the same meter set only their own locals.
        meter.OnEndReadData += delegate (MeterReadResult r) { if (wynik == null) wynik = r; koniec.Set(); };
        meter.ReadMeasurePointData();
        // If no end event arrives within 30 s, the assertion fails instead of the test hanging.
        Assert.True(koniec.WaitOne(30000));
        return wynik.Value;
    }

    [Fact]
    public void PsiModuleIsFoundAndItsMemoryRead()
    {
        using (TesterStandIn bezPsi = new TesterStandIn("main"))
        using (TesterStandIn tester = new TesterStandIn("psi"))
        {
            // The same meter found without the PSI module first must read through it afterwards.
            SecutestMeter meter = Found(tester, "SECUTEST-PSI", Found(bezPsi, "Nx=x"));
            Assert.Equal(MeterReadResult.Ok, Read(meter));
            Assert.StartsWith("WERTE0=01;230.1;0.05;1.20;0.31;0.48$", meter.ObrazPamieci);
            Assert.Contains(";02;229.8;0.07;1.10;0.29;0.52$", meter.ObrazPamieci);
            Assert.EndsWith("\u0011", meter.ObrazPamieci);
            Assert.Contains("230.5;1;0.48;110.2;5$", meter.ObrazPamieciMOC);
            Assert.Contains(";229.9;1;0.51;117.6;5$", meter.ObrazPamieciMOC);
        }
    }

    [Fact]
    public void MainModuleIsFoundAndItsRecordsPadded()
    {
        using (TesterStandIn tester = new TesterStandIn("main"))
        {
            SecutestMeter meter = Found(tester, "Nx=x");
            Assert.Equal(MeterReadResult.Ok, Read(meter));
            string obraz = meter.ObrazPamieci;
            string[] rekordy = obraz.Split(new[] { "$SecutestBezPsiModula" }, StringSplitOptions.None);
            Assert.Equal(3, rekordy.Length);
            // 75 fields means 74 semicolons in the first record, including its empty padded
            // fields.
            Assert.Equal(75, rekordy[0].Split(';').Length);
            Assert.Contains("320;7E;50;01;00;00;02;00;00;35E2;3;0240;01E0;050A;0.00;0.00;0.00;0.48;0.34;0.50;1436;649.8;0.49;", obraz);
            Assert.Contains(";-4.6265;4146356074;0.00;0.00;800.00;3.85;1;0;185;;0.11;-1;-1;;;;;;0.12;0.05;1.00;0.31;0;1;;", obraz);
            Assert.Contains(";;1$SecutestBezPsiModula;321;7E;", obraz);
            Assert.Contains(";0.14;0.06;1.00;0.29;0;1;", obraz);
            Assert.EndsWith(";2$SecutestBezPsiModula\u0011", obraz);
            // The main module yields no power image, so that string is empty rather than null.
            Assert.Equal(string.Empty, meter.ObrazPamieciMOC);
        }
    }

    [Fact]
    public void MainModuleWithEmptyMemoryEndsInFail5()
    {
        string pusta = Path.GetTempFileName();
        using (TesterStandIn tester = new TesterStandIn("main", pusta))
            Assert.Equal(MeterReadResult.Fail5, Read(Found(tester, "Nx=x")));
        File.Delete(pusta);
    }

    [Theory]
    [InlineData("psi", "SECUTEST-PSI")]
    [InlineData("main", "Nx=x")]
    public void ReadOfAGoneTesterFailsAndFreesThePort(string mode, string expectedReply)
    {
        SecutestMeter meter;
        using (TesterStandIn tester = new TesterStandIn(mode))
            meter = Found(tester, expectedReply);
        Assert.Equal(MeterReadResult.Fail4, Read(meter));
        Assert.True(Task.Run(() => meter.BIP(5)).Wait(10000));
    }

    [Fact]
    public void BipSendsTheBeepCommand()
    {
        using (TesterStandIn tester = new TesterStandIn("psi"))
        {
            Found(tester, "SECUTEST-PSI").BIP(5);
            // The 200 ms wait gives the script's stderr time to reach Received.
            Thread.Sleep(200);
            Assert.Contains("BEEP!572", tester.Received);
        }
    }

    [Fact]
    public void AbortStopsTheReadAndClearsTheImages()
    {
        using (TesterStandIn tester = new TesterStandIn("psi"))
        {
            SecutestMeter meter = Found(tester, "SECUTEST-PSI");
            bool ok = false;
            ManualResetEvent czyta = new ManualResetEvent(false);
            meter.OnProgresReadData += delegate (int value, int maxValue, bool finished) { czyta.Set(); };
            meter.OnEndReadData += delegate (MeterReadResult r) { ok |= r == MeterReadResult.Ok; };
            meter.ReadMeasurePointData();
            // The first progress event shows the read is under way before Abort is called. The 3 s
            // sleep lets any late end event arrive before ok is checked.
            Assert.True(czyta.WaitOne(10000));
            meter.Abort();
            Thread.Sleep(3000);
            Assert.False(ok);
            Assert.True(string.IsNullOrEmpty(meter.ObrazPamieci));
            Assert.True(string.IsNullOrEmpty(meter.ObrazPamieciMOC));
            Assert.True(Task.Run(() => meter.BIP(5)).Wait(10000));
        }
    }

    [Fact]
    public void MiernikReadsTheSameImageInTheBackgroundAndKeepsItInAFile()
    {
        using (TesterStandIn tester = new TesterStandIn("psi"))
        using (Miernik miernik = new Miernik())
        {
            SecutestMeter meter = Found(tester, "SECUTEST-PSI");
            Assert.Equal(MeterReadResult.Ok, Read(meter));
            miernik.CzytajDane(tester.Port);
            // CzytajDane returns before the image is read, so the test polls up to 100 × 100 ms =
            // 10 s for it.
            for (int i = 0; i < 100 && miernik.ObrazPamieci == null; i++)
                Thread.Sleep(100);
            Assert.Equal(meter.ObrazPamieci, miernik.ObrazPamieci);
            Assert.Equal(meter.ObrazPamieciMOC, miernik.ObrazPamieciMOC);

            string plik = Path.GetTempFileName();
            Assert.True(miernik.ZapiszObrazDoPliku(plik));
            Miernik odczyt = new Miernik();
            Assert.True(odczyt.OdczytajObrazZPliku(plik));
            Assert.Equal(meter.ObrazPamieci, odczyt.ObrazPamieci);
            File.Delete(plik);
            // Once the file is deleted, loading it reports false rather than keeping the old
            // image.
            Assert.False(odczyt.OdczytajObrazZPliku(plik));
        }
    }

    [Fact]
    public void TheStartFindsTheTesterAndPrintsBothImages()
    {
        using (TesterStandIn tester = new TesterStandIn("psi"))
        {
            // The port is passed as an argument, so Program skips the port list and searches only
            // this link.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + typeof(SecutestMeter).Assembly.Location + "\" \"" + tester.Port + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            Process program = Process.Start(info);
            // Stdout is read to the end before WaitForExit, so a full pipe cannot block the child
            // process.
            string wyjscie = program.StandardOutput.ReadToEnd();
            program.WaitForExit();
            Assert.Contains("Searching " + tester.Port, wyjscie);
            Assert.Contains("Result: Ok", wyjscie);
            Assert.Contains("WERTE0=01;230.1", wyjscie);
            Assert.Contains("230.5;1;0.48;110.2;5$", wyjscie);
            Assert.Contains("BEEP!572", tester.Received);
        }
    }
}

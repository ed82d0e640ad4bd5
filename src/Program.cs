/*
 * Console entry point. It tries each port given on the command line, or Miernik's port list when
 * there are none, until SecutestMeter answers. It then beeps the tester, reads its memory on the
 * background thread and waits for the end event. Finally it prints both memory images and exits
 * with 0 only when the read returned Ok.
 */
using System;
using System.Threading;
using MeterReader;
using MeterReader.Secutest;

internal static class Program
{
    private static int Main(string[] args)
    {
        string[] porty = args.Length > 0 ? args : new Miernik().ListaPortow;
        SecutestMeter miernik = new SecutestMeter();
        miernik.OnSearchCom += delegate (string port) { Console.WriteLine("Searching " + port); };

        string odp = null;
        bool znaleziony = false;
        foreach (string port in porty)
            if (znaleziony = miernik.SearchMeterOnPort(port, out odp))
                break;
        if (!znaleziony)
        {
            Console.WriteLine("No tester found on any port.");
            return 1;
        }

        IMeterName nazwa = miernik;
        IMeterPat pamiec = miernik;
        Console.WriteLine(nazwa.GetMeterName() + ": " + odp);
        pamiec.BIP(5);

        MeterReadResult wynik = MeterReadResult.Fail;
        ManualResetEvent koniec = new ManualResetEvent(false);
        // Subscribed before ReadMeasurePointData, so an end event raised quickly is not missed.
        // WaitOne has no timeout and blocks until the event fires.
        miernik.OnEndReadData += delegate (MeterReadResult r) { wynik = r; koniec.Set(); };
        miernik.ReadMeasurePointData();
        koniec.WaitOne();

        Console.WriteLine("Result: " + wynik);
        Console.WriteLine(pamiec.ObrazPamieci);
        Console.WriteLine(pamiec.ObrazPamieciMOC);
        return wynik == MeterReadResult.Ok ? 0 : 1;
    }
}

using System.Drawing;
using MeterReader;
using MeterReader.Secutest;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SecutestMeterTests
{
    [Fact]
    public void CommandStringsCarryTheirChecksums()
    {
        Assert.Equal("BEEP!572\r", SecutestMeterCommandData.Pip(5));
        Assert.Equal("IDN0?$6E\r", SecutestMeterCommandData.SprawdzObecnoscMiernika);
        Assert.Equal("WERTE0?$1A\r", SecutestMeterCommandData.DajDane);
        Assert.Equal("FKT?$48\r", SecutestMeterCommandData.DajDaneMocy);
    }

    [Fact]
    public void GetImageReturnsTheEmbeddedPicture()
    {
        IMeterName meter = new SecutestMeter();
        Image image = meter.GetImage();
        Assert.Equal(new Size(32, 32), image.Size);
        Assert.Equal("Secutest", meter.GetMeterName());
    }

    [Fact]
    public void NoTesterOnMissingPortAndReadFails()
    {
        SecutestMeter meter = new SecutestMeter();
        // BIP is called before any port is opened and must return without throwing.
        meter.BIP(5);
        Assert.Equal(MeterReadResult.Fail, SecutestDeviceTests.Read(meter));
        string searched = null;
        meter.OnSearchCom += delegate (string port) { searched = port; };
        string odp;
        // The search fails on a missing port, but OnSearchCom is still raised with its name.
        Assert.False(meter.SearchMeterOnPort("/dev/MeterReaderNoSuchPort", out odp));
        Assert.Equal("/dev/MeterReaderNoSuchPort", searched);
        Assert.Equal(MeterReadResult.Fail, SecutestDeviceTests.Read(meter));
    }
}

/*
 * Runs one plain session to check the basics: the load line, a greeting with numbered options, the
 * clock, an empty screen, the starting money and an unknown citizen.
 */
using Xunit;
using static Tests.Host;

namespace Tests;

public class HostTests
{
    [Fact]
    public void ASessionShowsTheLoadLineSpeechOptionsAndTheClock()
    {
        // wait 90 brings the clock to 21:30, and 3000 is the starting cash that the other tests
        // count from.
        var o = Run("goto 101; talk Ana; options; ask 2; bye; wait 90; screen; money; talk Nobody", Settings(log: false));
        Assert.StartsWith("[Info   :SoD Relaciones] SoD Relaciones cargado\n", o);
        Assert.Contains("Ana Ortega: Oh, hello there.\nAna Ortega: And who are you?", After(o, "talk Ana"));
        Assert.Contains("  2. I'm Sam Marlowe.", After(o, "options"));
        Assert.Contains("Ana Ortega: Nice to meet you. How can I help?", After(o, "ask 2"));
        Assert.Contains("[clock] Day 1, 21:30", After(o, "wait 90"));
        Assert.Equal("", After(o, "screen"));
        Assert.Contains("[money] 3000", After(o, "money"));
        Assert.Contains("? no citizen Nobody", After(o, "talk Nobody"));
    }
}

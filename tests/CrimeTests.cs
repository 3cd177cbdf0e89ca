/*
 * Drives the crime system through scripted sessions: each test runs one command string with Run
 * and a Settings variant, then checks the slice of output that After returns for a command, or for
 * its nth match when a count is given. A crime becomes a report only when a witness who knows your
 * name sees it and gives chase. Waits, in minutes, deliver the report, and its fines, wanted
 * status and deadlines then feed police identification, arrest and the fines form in the case
 * tray.
 */
using Xunit;
using static Tests.Host;

namespace Tests;

/// <summary>Witnesses, reports and fines, police, the fines form, the fines overlay, arrest.</summary>
public class CrimeTests
{
    private const string AnaKnowsYou = "goto 101; talk Ana; ask 2; bye; ";

    [Fact]
    public void AWitnessWhoKnowsYourNameReportsTheCrimeLater()
    {
        var o = Run(AnaKnowsYou + "crime Trespass; chase Ana; wait 100", Settings());
        var seen = After(o, "chase Ana");
        Assert.Contains("(te ha visto cometer un delito)", seen);
        Assert.Matches(@"Rumor: \d conocidos de Ana Ortega desconfían más de ti", seen);
        Assert.Contains("Denuncia programada para dentro de", seen);
        Assert.Contains("[message] Ana Ortega has reported you to the police for: trespassing. Pending fine: $50", After(o, "wait 100"));
    }

    [Fact]
    public void ASeriousTheftMakesYouWantedAndADeadWitnessReportsNothing()
    {
        // Robbery 800 is above the default ValorRoboGrave of 500, which makes it serious and you
        // wanted; Elena also learns your name and is then killed before her report falls due.
        var o = Run(AnaKnowsYou + "crime Robbery 800; chase Ana; wait 100; screen; goto 202; talk Elena; ask 2; bye; crime Damage; chase Elena; die Elena; wait 100",
            Settings());
        Assert.Contains("[message] Ana Ortega has reported you for: theft. Serious crime: you are now wanted. Fine: $950", After(o, "wait 100"));
        Assert.Contains("[screen] SodRelFinesHUD/Text RGBA(1.00, 0.20, 0.15,", After(o, "screen"));
        Assert.Contains(": $950 · WANTED", After(o, "screen"));
        // This second wait follows Elena's death, so her report must be cancelled in the log
        // without any player message.
        var dead = After(o, "wait 100", 2);
        Assert.Contains("Denuncia de Elena Soto cancelada: el testigo ya no puede denunciar", dead);
        Assert.DoesNotContain("[message]", dead);
    }

    [Fact]
    public void AnUnpaidReportIsSurchargedOnceAtItsDeadline()
    {
        // HorasParaPagar = 1 puts the payment deadline inside the 200-minute wait, so both the
        // surcharge and the warrant appear in that slice.
        var o = Run(AnaKnowsYou + "crime Robbery 300; chase Ana; wait 200",
            Settings(extra: "[Denuncias]\nHorasParaPagar = 1\n"));
        var late = After(o, "wait 200");
        Assert.Contains("Pending fine: $450", late);
        // A single warrant message shows the surcharge is applied once at the deadline and not
        // repeated for the rest of the wait.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(late, "Warrant issued"));
        Assert.Contains("[message] Warrant issued: you haven't paid your fines ($1650). The police are looking for you. Pay at City Hall.", late);
    }

    [Fact]
    public void AnOpenReportGrowsAndTheOnTheSpotFineIsGivenBack()
    {
        // The robbery happens while Ana's report is still open, so it extends that report instead
        // of starting a new one; the damage at 1B is then caught on the spot.
        var o = Run(AnaKnowsYou + "crime Trespass; chase Ana; crime Robbery 800; escape; goto 102; crime Damage 300; caught; wait 100", Settings());
        Assert.Contains("Denuncia de Ana Ortega ampliada: trespassing, theft, robado 800, multa 1000, grave: True", After(o, "escape"));
        var caught = After(o, "caught");
        // Only the damage at 1B, which no report covers, is charged now.
        Assert.Contains("[money] -300 (Fines), now 2700", caught);
        Assert.Contains("[message] Your stolen goods were confiscated. The fine goes on the report: pay it at City Hall.", caught);
        // When the arrest comes straight after the robbery, cash stays at 3000: the fine goes on
        // Ana's report instead of being charged on the spot.
        Assert.Contains("[money] 3000", Run(AnaKnowsYou + "crime Trespass; chase Ana; crime Robbery 800; caught; money", Settings()));
        Assert.Contains("for: trespassing, theft. Serious crime", After(o, "wait 100"));
    }

    [Fact]
    public void AnOfficerWhoKnowsYouIdentifiesYouAndAnArrestTakesTheFines()
    {
        // Hugo is introduced first so he can recognise you later; the two waits on Elm Street show
        // identification in the first and none in the second.
        const string wanted = "talk Hugo; ask 2; bye; " + AnaKnowsYou + "crime Robbery 800; chase Ana; wait 100; goto ElmStreet; wait 2; wait 2; ";
        var o = Run(wanted + "hit Hugo; ko; money", Settings());
        var seen = After(o, "wait 2");
        Assert.Contains("[message] Hugo Reyes has identified you! The police are coming for you.", seen);
        Assert.Contains("[game] Hugo Reyes is after you", seen);
        Assert.DoesNotContain("identified", After(o, "wait 2", 2));
        Assert.Contains("[message] Arrested. $950 in fines has been taken. Your record is clean.", After(o, "ko"));
        // 3000 − 950 = 2050 after the arrest takes the fines.
        Assert.Contains("[money] 2050", After(o, "money"));

        // With cash set to 300 the arrest takes all of it, leaving 950 − 300 = 650 owed under the
        // default 48-hour deadline.
        o = Run(wanted + "money 300; hit Hugo; ko; tray", Settings());
        Assert.Contains("[message] Arrested. $300 has been taken; you still owe $650. Pay at City Hall.", After(o, "ko"));
        Assert.Contains("Due in 48 h", After(o, "tray"));
        // A knockout by anyone else is no arrest.
        o = Run(wanted + "hit Ana; ko", Settings());
        Assert.DoesNotContain("Arrested", After(o, "ko"));
    }

    [Fact]
    public void ADistrustfulCitizenCallsThePolice()
    {
        var o = Run("goto 102; talk Bruno; ask 2; bye; " + AnaKnowsYou + "crime Robbery 800; chase Ana; wait 100; goto 102; crime Trespass; chase Bruno; wait 300", Settings());
        Assert.Contains("[game] Ash Court is on alert: the police are looking for you", After(o, "wait 300"));
        Assert.Contains("[message] Bruno Vidal has identified you! The police are coming for you.", After(o, "wait 300"));
    }

    [Fact]
    public void TheFinesFormListsReportsAndPaysThemAll()
    {
        // The first tray, before any report, offers only Inspect; the two reports then total $450
        // for the 300 theft plus $50 for trespassing, and the form is tried first with 100 in cash
        // and then with 5000.
        var o = Run("tray; " + AnaKnowsYou + "crime Robbery 300; chase Ana; wait 100; goto 102; talk Carla; ask 2; bye; crime Trespass; chase Carla; wait 100; " +
                    "screen; money 100; tray; press 1; press 0; money 5000; tray; press 1; wait 1; screen; tray",
            Settings(extra: "[Denuncias]\nHorasParaPagar = 10\n"));
        Assert.Equal("[tray] Inspect\n[game] you use Case tray: Inspect\n", After(o, "tray"));
        var hud = After(o, "screen");
        // The hours left depend on how much time the script has used, so a range is matched.
        Assert.Matches(@"\[screen\] SodRelFinesHUD/Text RGBA\(1\.00, 0\.70, 0\.10, 1\.00\): \$500 · [7-9] h", hud);
        Assert.Contains("[screen] SodRelFinesHUD/Extra RGBA(1.00, 0.70, 0.10, 1.00): +1", hud);
        var form = After(o, "tray", 2);
        Assert.Contains("[tray] Inspect, Fines form\n[popup] Fines form", form);
        Assert.Matches(@"  • Ana Ortega: theft \(Ash Court 1A\) — \$450\n     Due in [7-9] h", form);
        Assert.Matches(@"  • Carla Vidal: trespassing \(Ash Court 1B\) — \$50\n     Due in (9|10) h", form);
        Assert.Contains("  TOTAL DUE: $500\n  You don't have enough money to pay.\n  [0] Cancel\n", form);
        Assert.Contains("[popup] no such button", After(o, "press 1"));
        Assert.DoesNotContain("[money]", After(o, "press 0"));
        Assert.Contains("  [1] Pay $500", After(o, "tray", 3));
        var paid = After(o, "press 1", 2);
        // 5000 − 500 = 4500, and the payment clears both reports at once.
        Assert.Contains("[money] -500 (Fines), now 4500", paid);
        Assert.Contains("[message] Fines paid. Your record is clean.", paid);
        Assert.Equal("", After(o, "screen", 2));
        Assert.Equal("[tray] Inspect\n[game] you use Case tray: Inspect\n", After(o, "tray", 4));
    }
}

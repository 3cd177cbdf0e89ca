/*
 * Checks the gossip layer: scripted moves and sounds in the small hours make citizens note what
 * they notice, the Spread key sequence has the debug menu pass rumours on, and dialogue then tests
 * telling a rumour, giving details, confirming it with the named source, fetching a housemate and
 * confronting the subject. Trust thresholds decide what a witness will tell, feuds can redirect a
 * murderer, and letters and diaries land in citizens' message threads. Options are picked by
 * number with ask, so each step depends on the options the previous answer left open.
 */
using Xunit;
using static Tests.Host;

namespace Tests;

/// <summary>What citizens notice, spread and tell; details, verifying, fetching, confronting; feuds; mails and diaries.</summary>
public class GossipTests
{
    // Ana in the first-floor hall sees Diego slip into the Vidals' flat at night; Elena on the
    // landing sees her flatmate Kim come home at three.
    private const string Night = "wait 1; time 23; move Ana 150; move Diego ElmStreet; move Diego 102; move Ana 101; " +
                                 "move Kim ElmStreet; time 3; move Elena 250; move Kim 202; move Elena 202; ";
    /// <summary>
    /// Opens the debug menu with F7, moves down eight rows, presses Right four times and closes it
    /// again; the tests that use it expect retold rumours afterwards and pass keys: true, because
    /// SaveDebugTests shows the menu does nothing without that setting.
    /// </summary>
    private const string Spread = "key F7; key Up; key Up; key Up; key Up; key Up; key Up; key Up; key Up; key Right; key Right; key Right; key Right; key F7; ";

    [Fact]
    public void CitizensNoticeVisitsLateArrivalsSoundsAndSightingsAndTheCityGetsAPast()
    {
        // Kim hears the same gunshot twice in a row to test the quarter-hour rule, and Elena hears
        // a scream in 202, the flat she shares with Kim.
        var o = Run(Night + "hear Kim gunshot ElmStreet Diego; hear Kim gunshot ElmStreet Diego; sight Ana Diego run; hear Elena scream 202", Settings());
        var first = After(o, "wait 1");
        // The first wait invents three past nights and two feuds, and both are reported in the
        // log.
        Assert.Contains("Cotilleo: inventado el pasado de la ciudad (3 noches)", first);
        Assert.Contains("Enemistades: 2 (vecinos, trabajo y clubes)", first);
        Assert.Contains("Cotilleo: 1 vecinos se han fijado en Diego Ruiz (NightVisitor) en Apartment 1B a las 23:00", After(o, "move Diego 102"));
        Assert.Contains("Cotilleo: 1 vecinos se han fijado en Kim Park (LateArrival) en Apartment 2B a las 03:00", After(o, "move Kim 202"));
        Assert.Contains("Cotilleo: Kim Park ha oído Gunshot (en la calle)", After(o, "hear Kim gunshot ElmStreet Diego"));
        // The same hearer doesn't report the same sound twice within a quarter hour, nor a sound from their own home.
        Assert.Equal("", After(o, "hear Kim gunshot ElmStreet Diego", 2));
        Assert.Equal("", After(o, "hear Elena scream 202"));
        Assert.Contains("Cotilleo: Ana Ortega ha visto a Diego Ruiz en pleno asesinato", After(o, "sight Ana Diego run"));
        // The Vidals heard through the wall or the ceiling over two nights.
        Assert.Matches(@"Cotilleo: \d vecinos han oído a la pareja de Apartment 1B", Run("time 23; wait 420; time 23; wait 420", Settings(), seed: 2));
    }

    [Fact]
    public void AWitnessTellsOneRumourGivesDetailsAndFetchesTheHousemate()
    {
        // After the introduction, the second ask 1 tells the rumour and the third gets the
        // already-told reply; the two ask 3 calls first ask for details and then ask to fetch Kim.
        var o = Run(Night + "goto 250; talk Elena; ask 2; ask 1; ask 1; ask 1; ask 3; ask 3; move Kim 202; move Elena 250; goto ElmStreet; goto 250; talk Elena", Settings());
        var told = After(o, "ask 1", 2);
        Assert.Contains("Elena Soto: A little while ago, at 3:00, I ran into Kim Park on the landing, just getting home.", told);
        Assert.Contains("  3. Can you tell me more about that?", told);
        Assert.Contains("Elena Soto: I've already told you everything I know.", After(o, "ask 1", 3));
        var details = After(o, "ask 3");
        Assert.Contains("Elena Soto: It was a little while ago, at 3:00, I'm sure of that. It was Kim Park, lives in apartment Apartment 2B.", details);
        // Asking for details opens windows on the person and on their flat.
        Assert.Contains("[window] Kim Park\n[window] Ash Court 2B", details);
        Assert.Contains("  3. Could you ask Kim to come out for a moment?", details);
        var fetch = After(o, "ask 3", 2);
        // Fetching sends Kim to the door and ends the conversation, which is why the script has to
        // talk to Elena again afterwards.
        Assert.Contains("[game] Kim Park goes to answer the door of Ash Court 2B", fetch);
        Assert.Contains("(the conversation is over)", fetch);
    }

    [Fact]
    public void UnderAQuarterOfTrustNothingIsToldAndUnderFourTenthsNobodyIsFetched()
    {
        // Between the two conversations the debug menu lowers Elena's trust, so the same questions
        // are then asked below the thresholds for fetching and for telling.
        var o = Run(Night + "goto 250; talk Elena; ask 2; ask 1; ask 1; ask 3; bye; look Elena; key F7; key Down; key Down; key Right; key Right; key Right; key F7; " +
                    "talk Elena; ask 3; ask 1", Settings(keys: true));
        // The second ask 3 is refused, and Kim is not sent anywhere.
        Assert.Contains("Elena Soto: I'm not bothering Kim for you.", After(o, "ask 3", 2));
        Assert.DoesNotContain("[game] Kim Park", After(o, "ask 3", 2));
        Assert.Contains("Elena Soto: I don't go around talking about my neighbours. Least of all to a stranger.", After(o, "ask 1", 3));
    }

    [Fact]
    public void ARetoldRumourNamesItsSourceWhoConfirmsIt()
    {
        // Ana sees Diego's visit, Spread passes rumours on, and Elena retells one that names Diego
        // as her source; Diego is then moved to 201 so he can be asked about it there.
        var o = Run("wait 1; time 23; move Ana 150; move Diego ElmStreet; move Diego 102; move Ana 101; " + Spread +
                    "goto 250; talk Elena; ask 2; ask 1; ask 1; ask 2; move Diego 201; talk Diego; ask 2; options; ask 2", Settings(keys: true));
        Assert.Contains("Elena Soto: Diego Ruiz says that last night, in the small hours, there was screaming in apartment Apartment 1A.", After(o, "ask 1", 2));
        var details = After(o, "ask 2", 2);
        Assert.Contains("Elena Soto: I didn't see it, Diego Ruiz, from Apartment 2A told me. Ask them.", details);
        Assert.Contains("[window] Diego Ruiz", details);
        Assert.Contains("  2. Elena Soto says you told them something. Is that true?", After(o, "options"));
        // Diego's confirmation is followed at once by a rumour of his own, and the option to
        // confirm is gone after it has been used.
        var verified = After(o, "ask 2", 4);
        Assert.Contains("Diego Ruiz: Yes, I told Elena Soto. And it's true.\nDiego Ruiz: Bruno Vidal says that last night", verified);
        Assert.DoesNotContain("says you told them something", verified);
    }

    [Fact]
    public void AStreetScreamIsRetoldAsAStreet()
    {
        // A scream Kim hears in the street must be retold as a street scream, and this is checked
        // both in English and after lang Spanish.
        const string heard = "wait 1; time 23; hear Kim scream ElmStreet; " + Spread + "goto 250; talk Elena; ask 2; ask 1; ask 1";
        Assert.Contains("Elena Soto: Kim Park says that a little while ago, late, someone screamed out in the street.", Run(heard, Settings(keys: true)));
        Assert.Contains("Elena Soto: Dice Kim Park que hace un rato, ya tarde, alguien gritó en la calle.", Run("lang Spanish; " + heard, Settings(keys: true)));
    }

    [Fact]
    public void AConfrontedLoverDeniesTheAffairAndShowsNerves()
    {
        // Ana tells what she saw, and the option listed after Diego's introduction confronts him
        // with it.
        var o = Run("wait 1; time 23; move Ana 150; move Diego ElmStreet; move Diego 102; move Ana 101; " + Spread +
                    "goto 150; talk Ana; ask 2; ask 1; ask 1; ask 1; move Diego 201; goto 250; talk Diego; ask 2; ask 2; ask 2", Settings(keys: true));
        Assert.Contains("Ana Ortega: A little while ago, at 11:00, I saw a man I didn't know go into apartment Apartment 1B.", After(o, "ask 1", 3));
        Assert.Contains("  2. People say you were seen going into apartment Apartment 1B a little while ago, around 23:00.", After(o, "ask 2", 2));
        var answer = After(o, "ask 2", 4);
        // The nervous tell is one of three variants, so it is matched by pattern.
        Assert.Matches(@"\[message\] (Diego Ruiz's voice is shaking|Diego Ruiz avoids your eyes|Diego Ruiz answered too quickly)\.", answer);
        // The log names the affair that Diego is hiding.
        Assert.Contains("oculta una aventura con Carla Vidal", answer);
        Assert.Contains("Diego Ruiz: What are you implying?", answer);
        Assert.DoesNotContain("People say", answer);
    }

    [Fact]
    public void AMurdererGoesAfterTheRivalOnlyWhenTheChanceSaysSo()
    {
        // With the same seed, ProbabilidadAsesinato = 1 sends Bruno after his feud rival Ana,
        // while 0 keeps his ordinary victim, Gloria.
        var o = Run("wait 1; murder Bruno", Settings(extra: "[Enemistades]\nProbabilidadAsesinato = 1\n"), seed: 2);
        Assert.Contains("Enemistad: Bruno Vidal va a por su enemigo Ana Ortega (neighbour/debt) en vez de Gloria Pena", After(o, "murder Bruno"));
        Assert.Contains("[game] Bruno Vidal has chosen a victim: Ana Ortega", After(o, "murder Bruno"));
        o = Run("wait 1; murder Bruno", Settings(extra: "[Enemistades]\nProbabilidadAsesinato = 0\n"), seed: 2);
        Assert.Contains("[game] Bruno Vidal has chosen a victim: Gloria Pena", After(o, "murder Bruno"));
    }

    [Fact]
    public void LettersAndDiariesShowInTheMessageThreadsAndSurviveATextReload()
    {
        // The 4320-minute wait covers three days, so letters already exist; right after lang
        // English the thread shows raw sodrel_mail_ keys, until a short wait puts the texts back
        // and the thread matches the first listing again.
        var o = Run("wait 4320; messages Bruno; messages Luis; lang English; messages Bruno; wait 5; messages Bruno; move Bruno ElmStreet; " + Night + "messages Ana; die Carla Diego; wait 61", Settings());
        var letters = After(o, "messages Bruno");
        Assert.Contains("  Ana Ortega -> Bruno Vidal (16:00)\n    Complaint\n    Bruno: Please keep the noise down at night.", letters);
        Assert.Contains("  Felix Mora -> Luis Gil (13:00)\n    Complaint\n", After(o, "messages Luis"));
        Assert.Contains("\n    sodrel_mail_", After(o, "messages Bruno", 2));
        Assert.Equal(letters, After(o, "messages Bruno", 3));
        // The night runs after those three days, so Ana's diary entry is dated Day 4.
        Assert.Contains("  Ana Ortega -> Ana Ortega (23:00)\n    Diary — Day 4, 23:00\n", After(o, "messages Ana"));
        // Carla has the visitor over while Bruno is out: her place, his absence.
        Assert.Contains(" slipped into Carla Vidal's place again at 23:00, and no sign of Bruno Vidal.", After(o, "messages Ana"));
        // Once a death is linked to what she wrote, the diary gets one more line.
        Assert.Matches(@"«Diary — Day \d, \d\d:\d\d» They found Carla Vidal dead\.", After(o, "wait 61"));
    }
}

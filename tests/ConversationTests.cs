/*
 * Each test plays one scripted session through the host and checks the printed transcript. A
 * script is a string of semicolon-separated commands such as goto, talk, ask, bye, wait, money and
 * key. After cuts out what one command printed, up to the next command, so a line tied to a later
 * step must be looked for in that step's slice. Its count picks the occurrence: After(o, "ask 2",
 * 3) is the third "ask 2" of the script. Settings builds the configuration, with key controls or
 * extra ini sections where a test needs them.
 */
using Xunit;
using static Tests.Host;

namespace Tests;

/// <summary>Identity, documents, motive excuse, claims, detective, city hall, fake IDs, question success.</summary>
public class ConversationTests
{
    private const string Identity = "  1. I'm Sam Marlowe, private investigator.\n  2. I'm Sam Marlowe.\n  3. I'm ";

    [Fact]
    public void OpeningAsksWhoYouAreAndHidesTheGameOptionsUntilAnswered()
    {
        // Ana is met first and Hugo later at ElmStreet. ask 2 gives Ana the plain real name from
        // the identity menu, and ask 4 is the refusal to Hugo.
        var o = Run("goto 101; talk Ana; ask 2; goto ElmStreet; talk Hugo; ask 4", Settings());
        // Before any answer, only the identity menu and the refusal are offered. The job question
        // shows up only in the slice after ask 2.
        var open = After(o, "talk Ana");
        Assert.Contains("Ana Ortega: And who are you?", open);
        Assert.Contains(Identity, open);
        Assert.Contains("That's none of your business.", open);
        Assert.DoesNotContain("What do you do for a living?", open);
        var named = After(o, "ask 2");
        Assert.Contains("(se ha identificado con su nombre real)", named);
        Assert.Contains("What do you do for a living?", named);
        Assert.Contains("Hugo Reyes: Police. Identify yourself.", After(o, "talk Hugo"));
        // An officer loses 0.3 on a refusal and ends the talk under 0.3.
        Assert.Contains("Hugo Reyes: Then we've got nothing to talk about.\n(success)\n(the conversation is over)", After(o, "ask 4"));
    }

    [Fact]
    public void PersonalQuestionAsksIdentityThenMotiveAndThePoliceExcuseIsCaught()
    {
        // Irene hears the real name before ask 3 takes the police excuse, the third motive option
        // as later listed for Kim. The report is looked for in the wait 5 slice, after the lie was
        // caught in the ask 3 slice. Kim is moved to ElmStreet so that she is met out in the
        // street.
        var o = Run("goto 301; talk Irene; ask 2; ask 2; ask 3; wait 5; move Kim ElmStreet; goto ElmStreet; talk Kim; ask 2; ask 3; ask 2", Settings());
        // The police excuse to an enforcer is always caught; under the real name it is impersonation.
        Assert.Contains("Irene Cruz: Police? I know everyone at the station", After(o, "ask 3"));
        Assert.Contains("[message] Irene Cruz caught you lying about who you are.", After(o, "ask 3"));
        Assert.Contains("[message] Irene Cruz has reported you to the police for: impersonating a police officer. Pending fine: $500", After(o, "wait 5"));
        // Someone out in the street only asks who you are once you ask something personal.
        Assert.DoesNotContain("Who are you?", After(o, "talk Kim"));
        // The third "ask 2" in the script, Kim's first question.
        var personal = After(o, "ask 2", 3);
        Assert.Contains("Kim Park: And what's it to you? Who are you?", personal);
        Assert.Contains(Identity, personal);
        // With a name given, the next personal question wants the motive first.
        var motive = After(o, "ask 2", 4);
        Assert.Contains("Kim Park: Sure... although, sorry, why do you want to know?", motive);
        // Option 2 is cut after "related to " so the match holds whatever follows.
        Assert.Contains("  1. I'm a private detective.\n  2. I'm related to ", motive);
        Assert.Contains("  3. I'm a police officer. [illegal]", motive);
    }

    [Fact]
    public void ExcusesPlayTheirLineAndABadOneDropsTheQuestion()
    {
        // Ana's conversation is closed with bye before Carla is met at 102. ask 4 gives Ana the
        // reporter excuse and ask 5 gives Carla the curious one.
        var o = Run("goto 101; talk Ana; ask 3; ask 1; ask 4; bye; goto 102; talk Carla; ask 3; ask 1; ask 5", Settings());
        // A nosy, outgoing citizen believes the reporter and answers the pending question.
        var reporter = After(o, "ask 4");
        // The signed figure goes with the outcome: at +0.32 Ana answers the pending question, at
        // -0.15 Carla drops it.
        Assert.Contains("(excusa: reporter (+0.32))", reporter);
        Assert.Contains("Ana Ortega: A journalist! Will I be in the paper? Ask away.\nAna Ortega: Right. About what you were asking...", reporter);
        // Curiosity is a bad excuse for someone who isn't nosy: the question is dropped.
        var curious = After(o, "ask 5");
        Assert.Contains("(excusa: curious (-0.15))", curious);
        Assert.Contains("Carla Vidal: Curious? Then mind your own business.\n(success)", curious);
    }

    [Fact]
    public void AClaimHeardFromAnAcquaintanceContradictsTheNewOne()
    {
        // wait 300 lies between the claim made to Ana and meeting Elena at 202, so the claim has
        // time to reach Elena. ask 4 to Elena is the new claim that clashes with it.
        var o = Run("goto 101; talk Ana; ask 2; ask 1; ask 1; bye; wait 300; goto 202; talk Elena; ask 2; ask 1; ask 4", Settings());
        var caught = After(o, "ask 4");
        Assert.Contains("Elena Soto: Hold on. You told Ana Ortega you were a private detective. Which is it? I don't like liars.", caught);
        Assert.Contains("[message] Elena Soto caught you lying about who you are.", caught);
        Assert.Contains("(the conversation is over)", caught);
    }

    [Fact]
    public void DocumentsAskedAgainOnReturnAndLeavingThemMakesAnOfficerChaseYou()
    {
        // The second talk with Hugo opens on the unanswered ID request. wait 10 gives the walk-off
        // time to be noticed.
        var o = Run("talk Hugo; ask 2; bye; talk Hugo; bye; wait 10", Settings(), seed: 2);
        Assert.Contains("Hugo Reyes: ID, please.\n", After(o, "ask 2"));
        Assert.Contains("  1. Show my ID.\n  2. I'm not carrying any ID.", After(o, "ask 2"));
        Assert.Contains("Hugo Reyes: Well? Your ID.", After(o, "talk Hugo", 2));
        var fled = After(o, "wait 10");
        Assert.Contains("[message] You walked off without showing ID. Hugo Reyes and their circle no longer trust you and have called the police.", fled);
        Assert.Contains("[game] Hugo Reyes is after you", fled);

        // The same steps with Irene at 301 only cost some of her trust, and no police are called.
        o = Run("goto 301; talk Irene; ask 2; bye; wait 10", Settings(), seed: 2);
        Assert.Contains("[message] You walked off without showing ID. Irene Cruz trusts you a bit less.", After(o, "wait 10"));
    }

    [Fact]
    public void AFakeIdIsBoughtWithThePasswordAndAnOfficerSpotsIt()
    {
        // money sets the balance rather than adding to it. With 1000 the $1500 papers can't be
        // paid, so the first ask 1 fails. With 5000 the purchase goes through and leaves 5000 -
        // 1500 = 3500.
        var o = Run("goto 600; talk Gloria; bye; password 600; money 1000; talk Gloria; ask 1; money 5000; ask 1; bye; " +
                    "goto ElmStreet; talk Hugo; ask 4; ask 2; wait 1", Settings());
        // Before the password for 600 is given, the offer is not listed at all.
        Assert.DoesNotContain("new papers", After(o, "talk Gloria"));
        Assert.Contains("  1. I need new papers. [$1500] [illegal]", After(o, "talk Gloria", 2));
        Assert.Contains("(no success)", After(o, "ask 1"));
        // A purchase that can't be paid prints no message.
        Assert.DoesNotContain("[message]", After(o, "ask 1"));
        var bought = After(o, "ask 1", 2);
        Assert.Contains("[money] -1500 (Fake ID), now 3500", bought);
        Assert.Contains("[message] You bought a fake ID under the name ", bought);
        // The bought name is offered as a fourth identity option. ask 4 picks it for Hugo, who
        // spots the forgery in the ask 2 slice.
        Assert.Matches(@"  4\. I'm \w+ \w+\. \(fake ID\)", After(o, "talk Hugo"));
        var spotted = After(o, "ask 2");
        Assert.Contains("Hugo Reyes: This document is forged. You're under arrest.", spotted);
        Assert.Contains("is burned.", spotted);
        var after = After(o, "wait 1");
        // The forgery counts as a serious crime: you are wanted with a $1000 fine, and Hugo gives
        // chase after wait 1.
        Assert.Contains("for: document forgery. Serious crime: you are now wanted. Fine: $1000", after);
        Assert.Contains("[game] Hugo Reyes is after you", after);
    }

    [Fact]
    public void ANameClashBurnsTheAliasAndTheWitnessReportsOnceTheNameIsKnown()
    {
        // ask 3 gives Bruno an alias, which the clash line shows was Bruno Mora. The robbery and
        // the chase happen before Carla hears the real name through ask 2.
        var o = Run("goto 102; talk Bruno; ask 3; bye; crime Robbery 300; chase Bruno; talk Carla; ask 2; bye; wait 30; key F8", Settings());
        var clash = After(o, "ask 2");
        Assert.Contains("Carla Vidal: Really? You told Bruno Vidal your name was Bruno Mora. I don't know what you're up to.", clash);
        Assert.Contains("[message] Bruno Vidal now knows you lied about your name.", clash);
        // The theft report comes only in the wait 30 slice, after Bruno has learned the real name.
        Assert.Contains("[message] Bruno Vidal has reported you to the police for: theft. Pending fine: $150", After(o, "wait 30"));
        // After the clash, the alias no longer appears in what F8 prints.
        Assert.DoesNotContain("Bruno Mora", After(o, "key F8"));
    }

    [Fact]
    public void AWitnessRecognisesYouAndThenWontTalk()
    {
        // The same robbery and chase, but here Bruno is talked to before he is given any name.
        var o = Run("goto 102; crime Robbery 300; chase Bruno; talk Bruno; talk Bruno", Settings());
        var first = After(o, "talk Bruno");
        Assert.Contains("Bruno Vidal: Wait a minute... I've seen you before! I'm not talking to you.", first);
        Assert.Contains("[message] Bruno Vidal recognised you: they saw you at Ash Court 1B", first);
        var hostile = After(o, "talk Bruno", 2);
        Assert.Contains("Bruno Vidal: I've got nothing to say to you. Get lost.", hostile);
        Assert.Contains("(the conversation is over)", hostile);
    }

    [Fact]
    public void TellingYouAreADetectiveTurnsTheirOpinionIntoTrustOnce()
    {
        // ask 1 picks the private-investigator line for both Ana and Irene. Ana's note shows a
        // plus opinion and she answers warmly; Irene's shows a minus opinion and she answers
        // coolly.
        var o = Run("goto 101; talk Ana; ask 1; goto 301; talk Irene; ask 1", Settings());
        Assert.Contains("(sabe que eres detective (opinión +", After(o, "ask 1"));
        Assert.Contains("Ana Ortega: A private eye! Just like in the novels. Ask me anything, really.", After(o, "ask 1"));
        Assert.Contains("(sabe que eres detective (opinión -", After(o, "ask 1", 2));
        Assert.Contains("Irene Cruz: A private investigator... Right.", After(o, "ask 1", 2));
    }

    [Fact]
    public void TheClerkTakesThePendingFines()
    {
        // Felix is talked to before and after Irene's $500 report. The balance of 2500 after
        // paying means 3000 before, and the last talk shows the option gone once the fines are
        // cleared.
        var o = Run("goto 500; talk Felix; bye; goto 301; talk Irene; ask 2; ask 2; ask 3; wait 5; goto 500; talk Felix; ask 1; bye; talk Felix", Settings());
        Assert.DoesNotContain("pay my fines", After(o, "talk Felix"));
        Assert.Contains("  1. I'm here to pay my fines. [$500]", After(o, "talk Felix", 2));
        var paid = After(o, "ask 1");
        Assert.Contains("[money] -500 (Fines), now 2500", paid);
        Assert.Contains("Felix Mora: ", paid);
        Assert.DoesNotContain("pay my fines", After(o, "talk Felix", 3));
    }

    [Fact]
    public void TrustMovesTheGameQuestionSuccessAndTheOriginalUnusualQuestionIsHidden()
    {
        // With key controls on and Influencia = 1, the key presses between the two ask 2 steps
        // take confianza from 0.97 to 0.00. The question's result follows: success the first time,
        // failure the second.
        var o = Run("goto 500; look Felix; key F7; key Down; key Right; key Right; talk Felix; ask 2; " +
                    "key Down; key Right; key Right; key Right; key Right; key Right; ask 2",
            Settings(keys: true, extra: "[Confianza]\nInfluencia = 1\n"));
        Assert.Contains("Felix Mora: Since you ask nicely", After(o, "ask 2"));
        Assert.Contains("Pregunta 'AskAboutJob' a Felix Mora: éxito (confianza 0.97)", After(o, "ask 2"));
        Assert.Contains("Pregunta 'AskAboutJob' a Felix Mora: fallo (confianza 0.00)", After(o, "ask 2", 2));
        // The whole transcript is searched: with the default settings the original "anything
        // unusual" question never appears.
        Assert.DoesNotContain("anything unusual", o);

        // Setting OcultarPreguntaOriginal to false brings that question back.
        o = Run("goto 500; talk Felix", Settings(extra: "[Cotilleos]\nOcultarPreguntaOriginal = false\n"));
        Assert.Contains("Have you seen or heard anything unusual?", After(o, "talk Felix"));
    }
}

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
        var o = Run("goto 101; talk Ana; ask 2; goto ElmStreet; talk Hugo; ask 4", Settings());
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
        var o = Run("move Kim ElmStreet; talk Kim; ask 2; ask 3; ask 2; goto 301; talk Irene; ask 2; ask 2; ask 3; wait 5", Settings());
        Assert.DoesNotContain("Who are you?", After(o, "talk Kim"));
        var personal = After(o, "ask 2");
        Assert.Contains("Kim Park: And what's it to you? Who are you?", personal);
        Assert.Contains(Identity, personal);
        Assert.Contains("  1. I'm a private detective.", After(o, "ask 2", 2));
        Assert.Contains("Irene Cruz: Police? I know everyone at the station", o);
        Assert.Contains("[message] Irene Cruz caught you lying about who you are.", o);
        Assert.Contains("[message] Irene Cruz has reported you to the police for: impersonating a police officer. Pending fine: $500", After(o, "wait 5"));
    }

    [Fact]
    public void ExcusesPlayTheirLineAndABadOneDropsTheQuestion()
    {
        var o = Run("goto 101; talk Ana; ask 3; ask 1; ask 4; bye; goto 202; talk Elena; ask 3; ask 1; ask 5", Settings());
        // A nosy, outgoing citizen believes the reporter and answers the pending question.
        var reporter = After(o, "ask 4");
        Assert.Contains("(excusa: reporter (+0.32))", reporter);
        Assert.Contains("Ana Ortega: A journalist! Will I be in the paper? Ask away.\nAna Ortega: Right. About what you were asking...", reporter);
        // Curiosity is a bad excuse for someone who isn't nosy: the question is dropped.
        var curious = After(o, "ask 5");
        Assert.Contains("(excusa: curious (-0.15))", curious);
        Assert.Contains("Elena Soto: Curious? Then mind your own business.\n(success)", curious);
    }
}

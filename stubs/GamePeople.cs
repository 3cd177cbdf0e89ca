// Stand-in for the game's people: actors, citizens, the player, their AI, acquaintances and
// traits. Public fields hold the state that the host sets from city.json; the methods that the
// plug-in patches do the game's plain part so that the patch has something to hook.
using System;
using UnityEngine;
using Il2CppSystem.Collections.Generic;
using StateSaveData;

public class Actor : MonoBehaviour
{
    public bool isPlayer;
    public bool isEnforcer;
    public bool isDead;
    public Interactable interactable;
}

public class Human : Actor
{
    public enum Gender { Male, Female, NonBinary }

    public class Trait
    {
        public CharacterTrait trait;
    }

    public class Sighting
    {
        public Vector3 node;
        public float time;
        public bool poi;
        public bool phone;
        public int sound;
        public bool run;
        public bool drunk;
    }

    public class Death
    {
        public bool reported;
        public float time;
        public int killer = -1;
    }

    public class InteractionDialogInstance { }

    public int humanID;
    public string firstName;
    public string surName;
    public Gender gender;
    public float agreeableness, extraversion, conscientiousness, emotionality;
    public bool isAsleep, isStunned, isOnDuty, isAtWork, isHome, isHomeless;
    public NewAddress home;
    public Occupation job;
    public Human partner;
    public Human paramour;
    public List<Acquaintance> acquaintances = new();
    public List<Trait> characterTraits = new();
    public NewGameLocation currentGameLocation;
    public NewBuilding currentBuilding;
    public NewAIController ai;
    public SpeechController speechController;
    public EvidenceWitness evidenceEntry;
    public Death death;
    public Descriptors descriptors = new();
    public Dictionary<Human, Sighting> lastSightings = new();
    /// <summary>The line the citizen greets with when a conversation opens.</summary>
    public string greeting;
    public List<MessageThreadSave> messageThreadsStarted = new();
    public List<MessageThreadSave> messageThreadFeatures = new();

    public string GetCitizenName() => firstName + " " + surName;

    public string GetFirstName() => firstName;

    public void WakeUp(bool forceImmediate)
    {
        isAsleep = false;
        Console.WriteLine($"[game] {GetCitizenName()} wakes up");
    }

    /// <summary>The game calls this after the human entered another room.</summary>
    public void OnRoomChange()
    {
        isHome = home != null && currentGameLocation == home;
    }

    /// <summary>Stamps the time of the sighting of that citizen.</summary>
    public void UpdateLastSighting(Human citizen, bool phoneCall, int isSound)
    {
        if (!lastSightings.TryGetValue(citizen, out var s)) lastSightings[citizen] = s = new Sighting();
        s.time = SessionData.Instance.gameTime;
        s.phone = phoneCall;
        s.sound = isSound;
    }

    /// <summary>Line of sight: within range and no wall between, i.e. in the same place.</summary>
    public bool ActorRaycastCheck(Actor actor, float range, ref RaycastHit hit, bool drawRay, Color rayColour,
        Color hitColour, Color missColour, float rangeMultiplier)
    {
        var other = actor as Human;
        return other != null && other.currentGameLocation == currentGameLocation &&
            Vector3.Distance(transform.position, actor.transform.position) <= range * rangeMultiplier;
    }
}

public class Citizen : Human { }

public class Player : Human
{
    public static Player Instance;
    public bool isTrespassing;
    public bool playerKOInProgress;
    public float currentHealth = 1f;

    public void RecieveDamage(float amount, Actor fromWho)
    {
        currentHealth -= amount;
        Console.WriteLine($"[game] you are hit by {(fromWho as Human)?.GetCitizenName()}");
    }

    public void TriggerPlayerKO()
    {
        playerKOInProgress = true;
        Console.WriteLine("[game] you are knocked out");
    }
}

public class CharacterTrait : ScriptableObject { }

public class Acquaintance
{
    public enum ConnectionType
    {
        Friends, friend, neighbor, workTeam, boss, familiarWork, workOther, Parent, Partner, lover, Paramour,
        SecretRelative, Other
    }

    public Human from;
    public Human with;
    public float known;
    public float like;
    public List<ConnectionType> connections = new();
    public ConnectionType secretConnection = ConnectionType.Other;
}

public class Descriptors
{
    public enum Height { Short, MediumHeight, Tall }
    public enum Build { Skinny, MediumBuild, Overweight, Muscular }
    public enum HairStyle { Bald, ShortHair, LongHair, Curly }
    public enum HairColour { Dark, Brown, Blonde, Red, Grey }

    public Height height = Height.MediumHeight;
    public Build build = Build.MediumBuild;
    public HairStyle hairType = HairStyle.ShortHair;
    public HairColour hairColourCategory = HairColour.Brown;
}

public class CompanyPreset : ScriptableObject { }

public class Company
{
    public int companyID;
    public string name;
    public CompanyPreset preset;
    public NewAddress address;
}

public class Occupation
{
    public Company employer;
    public float endTimeDecialHour = 17f;
}

public class AudioEvent : ScriptableObject
{
    public enum MemoryTag { None, Screaming, Gunshot }

    public MemoryTag citizenMemoryTag;
}

public class NewAIController : MonoBehaviour
{
    public Human human;
    public bool ko;
    public Actor persuitTarget;
    public NewNode investigateNode;

    public void SetPersue(Actor newTarget, bool publicFauxPas, int escalation, bool setHighestSighting, float responseRange)
    {
        SetPersueTarget(newTarget);
    }

    public void SetPersueTarget(Actor newTarget)
    {
        persuitTarget = newTarget;
        if (newTarget != null && newTarget.isPlayer) Console.WriteLine($"[game] {human.GetCitizenName()} is after you");
    }

    public void HearIllegal(AudioEvent audioEvent, NewNode newInvestigateNode, Actor newTarget)
    {
        investigateNode = newInvestigateNode;
    }

    public void AnswerDoor(NewDoor door, NewAddress address, Actor answerFor)
    {
        human.transform.position = door.transform.position;
        Console.WriteLine($"[game] {human.GetCitizenName()} goes to answer the door of {address.name}");
    }
}

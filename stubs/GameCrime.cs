// Stand-in for the game's law and murder systems: fine records and their payment, the escape
// check, the wanted state of a building, sync-disk upgrades, and the murderer's choice of victim.
using System;
using System.Linq;
using UnityEngine;
using Il2CppSystem.Collections.Generic;

public class StatusController
{
    public enum CrimeType { Trespass, Damage, TrafficViolation, Robbery, Assault, Murder }

    public class FineRecord
    {
        public int addressID = -1;
        public CrimeType crime;
        public int objectID = -1;
        public int forcedPenalty;
    }

    public static StatusController Instance;
    public List<FineRecord> activeFineRecords = new();
    /// <summary>The fine the game charges for a record without a forced penalty.</summary>
    public int defaultPenalty = 100;

    public void SetWantedInBuilding(NewBuilding building, float time)
    {
        building.wantedUntil = SessionData.Instance.gameTime + time;
        Console.WriteLine($"[game] {building.name} is on alert: the police are looking for you");
    }

    /// <summary>Fines recorded where the player no longer is count as escaped and are dropped.</summary>
    public void FineEscapeCheck()
    {
        var here = Player.Instance.currentGameLocation != null ? Player.Instance.currentGameLocation.thisAsAddress : null;
        int escaped = activeFineRecords.RemoveAll(f => f.addressID != -1 && (here == null || f.addressID != here.id));
        if (escaped > 0) Console.WriteLine($"[game] you escaped {escaped} fine(s)");
    }

    /// <summary>Caught on the spot: every active fine is charged now.</summary>
    public void PayActiveFines()
    {
        int total = activeFineRecords.Sum(f => f.forcedPenalty > 0 ? f.forcedPenalty : defaultPenalty);
        activeFineRecords.Clear();
        GameplayController.Instance.AddMoney(-total, true, "Fines");
    }
}

public class SyncDiskPreset : ScriptableObject
{
    public enum Effect { none, dialogSuccess, moneyBonus }
}

public class UpgradeEffectController
{
    /// <summary>The effects of the sync disks the player has installed.</summary>
    public static System.Collections.Generic.Dictionary<SyncDiskPreset.Effect, float> installed = new();

    public static float GetUpgradeEffect(SyncDiskPreset.Effect effect) =>
        installed.TryGetValue(effect, out var value) ? value : 0f;
}

public class MurderPreset : ScriptableObject
{
    public enum CaseType { random, passion, political, revenge }

    public CaseType caseType;
}

public class MurderMO : ScriptableObject
{
    /// <summary>Names of the traits that make a fitting victim.</summary>
    public List<string> victimTraitModifiers = new();
}

public class MurderController
{
    public class Murder
    {
        public Human murderer;
        public Human victim;
    }

    public static MurderController Instance;
    public Human currentMurderer;
    public Human currentVictim;
    public NewGameLocation currentVictimSite;
    public MurderPreset murderPreset;
    public MurderMO chosenMO;
    public List<Human> previousMurderers = new();
    public List<Murder> activeMurders = new();

    /// <summary>A victim fits when the MO asks for nothing, or for a trait the citizen has.</summary>
    public bool TraitTest(Human cit, ref List<string> rules, ref float score)
    {
        var wanted = rules;
        score = cit.characterTraits.Count(t => t.trait != null && wanted.Contains(t.trait.name));
        return wanted.Count == 0 || score > 0;
    }

    /// <summary>The murderer picks a living citizen with a home to go after.</summary>
    public void PickNewVictim()
    {
        var rules = chosenMO != null ? chosenMO.victimTraitModifiers : new List<string>();
        float score = 0f;
        var pool = CityData.Instance.citizenDirectory.Where(c => c != null && !c.isDead && c.home != null &&
            c != currentMurderer && TraitTest(c, ref rules, ref score)).ToList();
        currentVictim = pool.Count > 0 ? pool[UnityEngine.Random.Range(0, pool.Count)] : null;
        currentVictimSite = currentVictim?.home;
    }
}

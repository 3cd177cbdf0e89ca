// Stand-in for the game's city and session: places, buildings, the directories of citizens and
// addresses, the clock, money, groups, the resource cache, starting, saving and loading a game.
// The host fills the directories from city.json; saves hold the game's own clock and money.
using System;
using System.IO;
using System.Text.Json;
using UnityEngine;
using Il2CppSystem.Collections.Generic;

public class Game
{
    public static Game Instance;
    public string language = "English";
    public string playerFirstName;
    public string playerSurname;
}

public class SessionData
{
    public enum TimeSpeed { Paused, Normal, Fast, VeryFast, Fastest }

    public static SessionData Instance;
    public bool startedGame;
    public bool play;
    /// <summary>Game hours since the first midnight.</summary>
    public float gameTime;
    public TimeSpeed currentTimeSpeed = TimeSpeed.Normal;

    public void SetTimeSpeed(TimeSpeed newSpeed) => currentTimeSpeed = newSpeed;

    /// <summary>Game minutes that pass in one real second.</summary>
    public float MinutesPerSecond => currentTimeSpeed == TimeSpeed.Fastest ? 10f : currentTimeSpeed == TimeSpeed.Paused ? 0f : 1f;

    public string TimeString(float time)
    {
        int minutes = (int)Math.Round((((time % 24f) + 24f) % 24f) * 60f) % 1440;
        return $"{minutes / 60:00}:{minutes % 60:00}";
    }

    /// <summary>
    /// In this stub only withTime has an effect; the flags for day name, date, month, year and
    /// twelve-hour clock are ignored, and the text is always "Day N" with an optional 24-hour time.
    /// </summary>
    public string LongDateString(float time, bool withDay, bool withDayName, bool withDate, bool withMonth,
        bool withTime, bool shortMonth, bool withYear, bool twelveHour)
    {
        var text = "Day " + (Mathf.FloorToInt(time / 24f) + 1);
        return withTime ? text + ", " + TimeString(time) : text;
    }
}

public class GameplayController
{
    public static GameplayController Instance;
    public int money;
    public List<int> playerKnowsPasswords = new();
    public int assignMessageThreadID = 1;

    public void AddMoney(int amount, bool displayMessage, string reason)
    {
        money += amount;
        if (displayMessage) Console.WriteLine($"[money] {(amount >= 0 ? "+" : "")}{amount} ({reason}), now {money}");
    }
}

public class GameplayControls
{
    public static GameplayControls Instance;
    public float buildingWantedTime = 0.5f;
}

public class CityControls
{
    public static CityControls Instance;
    public string cityCurrency = "$";
}

public class NewFloor
{
    public int floor;
}

public class StreetController
{
    public string name;
}

public class NewBuilding : UnityEngine.Object
{
    public int buildingID;
    public StreetController street;
    /// <summary>Game hours until which the building is on alert for the player.</summary>
    public float wantedUntil = -1f;
}

public class NewGameLocation : UnityEngine.Object
{
    public NewAddress thisAsAddress;
    public NewBuilding building;
    public NewFloor floor;
    /// <summary>Where the place is, for distances.</summary>
    public Vector3 position;
}

public class ResidenceController
{
    public string residenceName;

    public string GetResidenceString() => residenceName;
}

public class AddressPreset : ScriptableObject { }

public class NewAddress : NewGameLocation
{
    public int id;
    public ResidenceController residence;
    public AddressPreset addressPreset;
    public List<Human> inhabitants = new();
    public List<NewNode.NodeAccess> entrances = new();
    public Evidence evidenceEntry;
    public string password;

    public string GetPassword() => password;
}

public class NewDoor : Component { }

public class NewNode
{
    public class NodeAccess
    {
        public NewDoor door;
    }

    public NewGameLocation gameLocation;
}

public class PathFinder
{
    public static PathFinder Instance;
    public Dictionary<Vector3, NewNode> nodeMap = new();
}

public class GroupPreset : ScriptableObject
{
    public enum GroupType { socialClub, work, cult }

    public GroupType groupType;
}

public class SocialGroup
{
    public string preset;
    public List<int> members = new();
}

public class GroupsController
{
    public static GroupsController Instance;
    public List<SocialGroup> groups = new();
}

public class CityData
{
    public static CityData Instance;
    public List<Citizen> citizenDirectory = new();
    public Dictionary<int, Human> citizenDictionary = new();
    public List<NewAddress> addressDirectory = new();
    public Dictionary<int, NewAddress> addressDictionary = new();
    public List<Interactable> caseTrays = new();
    public Dictionary<int, Interactable> savableInteractableDictionary = new();

    public bool GetHuman(int id, out Human output, bool includePlayer)
    {
        if (citizenDictionary.TryGetValue(id, out output)) return true;
        if (includePlayer && Player.Instance != null && Player.Instance.humanID == id) output = Player.Instance;
        return output != null;
    }
}

public class Toolbox
{
    public static Toolbox Instance;
    public Dictionary<Type, Dictionary<string, UnityEngine.Object>> resourcesCache = new();
    public Dictionary<string, GroupPreset> groupsDictionary = new();
    public Dictionary<string, DDSSaveClasses.DDSBlockSave> allDDSBlocks = new();
    public Dictionary<string, DDSSaveClasses.DDSMessageSave> allDDSMessages = new();
    public Dictionary<string, DDSSaveClasses.DDSTreeSave> allDDSTrees = new();
}

public class RestartSafeController
{
    public static RestartSafeController Instance;
    public bool loadSaveGame;
    public Il2CppSystem.IO.FileInfo saveStateFileInfo;
}

/// <summary>The game's own part of a save: the clock and the money.</summary>
public class SaveStateController
{
    public static SaveStateController Instance;

    public class State
    {
        public float gameTime { get; set; }
        public int money { get; set; }
    }

    public void CaptureSaveStateAsync(string path)
    {
        var state = new State { gameTime = SessionData.Instance.gameTime, money = GameplayController.Instance.money };
        File.WriteAllText(path, JsonSerializer.Serialize(state));
        Console.WriteLine("[game] saved " + path);
    }
}

public class CityConstructor
{
    public static CityConstructor Instance;

    /// <summary>Starts the game; from a save when RestartSafeController says so.</summary>
    public void StartGame()
    {
        var restart = RestartSafeController.Instance;
        if (restart != null && restart.loadSaveGame && restart.saveStateFileInfo != null)
        {
            var state = JsonSerializer.Deserialize<SaveStateController.State>(File.ReadAllText(restart.saveStateFileInfo.FullName));
            SessionData.Instance.gameTime = state.gameTime;
            GameplayController.Instance.money = state.money;
        }
        SessionData.Instance.startedGame = true;
        SessionData.Instance.play = true;
        Console.WriteLine($"[game] game started, {SessionData.Instance.LongDateString(SessionData.Instance.gameTime, true, false, false, false, true, false, false, false)}");
    }
}

// The start: a console host that plays the loader's part (it builds Plugin, gives it its log and
// its config file, and calls Load) and the game's part (it builds the city from city.json, starts
// the game, runs the frames and turns each typed command into the game's own call).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using BepInEx.Configuration;
using SodRelaciones;
using UnityEngine;
using Il2List = Il2CppSystem.Collections.Generic.List<string>;

namespace Example;

public static class Program
{
    /// <summary>
    /// Each frame moves Unity's clock by a quarter of a real second. At Normal speed that is 0.25 ×
    /// 1 / 60 = 1/240 of a game hour, so a "wait 30" runs 120 frames.
    /// </summary>
    private const float FrameSeconds = 0.25f;
    /// <summary>
    /// Every BuildCity reads this file again, so "new" and "load" rebuild the city from the file
    /// chosen at start.
    /// </summary>
    private static string _cityPath;
    /// <summary>
    /// Keys are lower case with spaces removed. Each address is reachable by its id text, its name
    /// and its residence name, and a later entry with the same key replaces an earlier one.
    /// </summary>
    private static readonly Dictionary<string, NewGameLocation> Places = new();
    /// <summary>
    /// The options from the last listing, in their printed order. "ask n" picks entry n − 1, so the
    /// numbers hold only until the next listing.
    /// </summary>
    private static readonly List<EvidenceWitness.DialogOption> Shown = new();
    /// <summary>The case trays' preset: a game asset, the same object in every game.</summary>
    private static readonly InteractablePreset TrayPreset = new() { name = "CaseTray", specialCaseFlag = InteractablePreset.SpecialCase.tray };

    public static void Main(string[] args)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        _cityPath = Path.Combine(AppContext.BaseDirectory, "city.json");
        // "--seed n" seeds Unity's Random. Any other argument replaces the city file path.
        for (int i = 0; i < args.Length; i++)
        {
            // The ++i takes the seed's value, so the loop does not read it as a path next.
            if (args[i] == "--seed") UnityEngine.Random.InitState(int.Parse(args[++i]));
            else _cityPath = args[i];
        }

        // The loader's part.
        var plugin = new Plugin
        {
            Log = BepInEx.Logging.Logger.CreateLogSource("SoD Relaciones"),
            Config = new ConfigFile(Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg"), true),
        };
        // Load runs before Game.Instance and the city's singletons are set, so nothing it does can
        // reach them yet.
        plugin.Load();

        // The game's part.
        Game.Instance = new Game();
        // StartGame reads SessionData, GameplayController and RestartSafeController, which
        // BuildCity creates. Strings.textFiles, which BuildCity fills, is loaded only afterwards.
        BuildCity();
        Strings.LoadTextFiles();
        CityConstructor.Instance.StartGame();
        // This frame lets every behaviour update once before the first command is read.
        Frame();

        string line;
        // Reading stops at the end of input, so a script piped in ends the run.
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are neither echoed nor run, so scripts can
            // carry notes.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            // Only ArgumentException is turned into a "?" line. Any other exception leaves Main.
            try { Command(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
            catch (ArgumentException e) { Console.WriteLine("? " + e.Message); }
            var ic = InteractionController.Instance;
            // After each command, a conversation the game has marked to end after its speech is
            // closed here, so the next command starts outside dialog.
            if (ic.dialogMode && ic.endAfterSpeech)
            {
                ic.SetDialog(false, null);
                Console.WriteLine("(the conversation is over)");
            }
        }
    }

    // ---- Frames ------------------------------------------------------------

    /// <summary>One frame: time moves (a real second is a game minute) and every behaviour updates.</summary>
    private static void Frame()
    {
        Time.Advance(FrameSeconds);
        var session = SessionData.Instance;
        // Game time moves only after StartGame has set startedGame and play. It is kept in hours:
        // Normal gives 1/240 hour per frame, Fastest ten times that, and Paused nothing.
        if (session.startedGame && session.play) session.gameTime += FrameSeconds * session.MinutesPerSecond / 60f;
        // ToList takes a snapshot, so an Update that adds or removes behaviours does not disturb
        // the loop. Update is found by reflection whether public or not, and behaviours without
        // one are skipped through ?.
        foreach (var b in MonoBehaviour.Live.ToList())
            b.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(b, null);
        InterfaceController.Instance.UpdateAnchoredSpeechPositions();
        // Input.Down is cleared after the updates, so a key added by "key" counts as pressed for
        // exactly one frame.
        Input.Down.Clear();
    }

    private static void Clock() => Console.WriteLine("[clock] " +
        SessionData.Instance.LongDateString(SessionData.Instance.gameTime, true, false, false, false, true, false, false, false));

    private static void RunGameMinutes(float minutes)
    {
        // The minutes are turned into hours. The 1e-4 hour margin keeps float rounding from adding
        // an extra frame. Time moves in whole frames, so 1 minute at Normal is 4 frames, and 0.3
        // minutes rounds up to 2 frames.
        float until = SessionData.Instance.gameTime + minutes / 60f;
        while (SessionData.Instance.gameTime < until - 1e-4f) Frame();
    }

    // ---- Commands ----------------------------------------------------------

    private static void Command(string[] a)
    {
        var player = Player.Instance;
        var ic = InteractionController.Instance;
        // a[0] always exists, because empty lines are skipped and Split drops empty entries.
        switch (a[0])
        {
            case "lang":
                Game.Instance.language = Arg(a, 1);
                Strings.LoadTextFiles();
                break;
            case "new":
                // BuildCity keeps the existing RestartSafeController, so a flag left set would
                // load a save. Clearing it makes "new" start from the city file.
                RestartSafeController.Instance.loadSaveGame = false;
                BuildCity();
                CityConstructor.Instance.StartGame();
                break;
            case "save":
                SaveStateController.Instance.CaptureSaveStateAsync(Arg(a, 1));
                break;
            case "load":
                // Arg checks that a[1] exists before a[1] is used below. A missing file becomes a
                // "?" line instead of failing inside StartGame.
                if (!File.Exists(Arg(a, 1))) throw new ArgumentException("no save " + a[1]);
                BuildCity();
                // The flag is set only after BuildCity and is cleared after StartGame. StartGame
                // then lays the saved clock and money over the fresh city, and later "new" or
                // "lang" commands do not reload the save.
                RestartSafeController.Instance.loadSaveGame = true;
                RestartSafeController.Instance.saveStateFileInfo = new Il2CppSystem.IO.FileInfo(a[1]);
                CityConstructor.Instance.StartGame();
                RestartSafeController.Instance.loadSaveGame = false;
                break;
            case "wait":
                RunGameMinutes(Number(a, 1));
                Clock();
                break;
            case "time":
                // The target is today's midnight plus the given hour, moved a day on when it is
                // not after now. For example, at 30.5 (day 2, 06:30) "time 6" gives 24 + 6 = 30 ≤
                // 30.5, so 54, while "time 8" gives 32. Time only moves forward.
                float now = SessionData.Instance.gameTime, target = Mathf.Floor(now / 24f) * 24f + Number(a, 1);
                SessionData.Instance.gameTime = target > now ? target : target + 24f;
                // One frame lets behaviours see the new time before the clock is printed.
                Frame();
                Clock();
                break;
            case "goto":
                MoveTo(player, Place(Arg(a, 1)));
                break;
            case "move":
                var mover = Citizen(Arg(a, 1));
                MoveTo(mover, Place(Arg(a, 2)));
                // Only a citizen moved with "move" gets OnRoomChange; "goto" for the player does
                // not call it.
                mover.OnRoomChange();
                break;
            case "set":
                // The player is not in citizenDirectory, so the word "player" is handled apart
                // from the citizen lookup.
                SetField(Arg(a, 1) == "player" ? player : Citizen(a[1]), Arg(a, 2), Arg(a, 3));
                break;
            case "look":
                // With no argument or "none", the look target is cleared. Otherwise a fresh
                // controller wraps the citizen's interactable.
                ic.currentLookingAtInteractable = a.Length > 1 && a[1] != "none" ? Controller(Citizen(a[1])) : null;
                break;
            case "talk":
                // An open conversation is closed first, so a new "talk" always starts a Normal
                // conversation with its target.
                if (ic.dialogMode) ic.SetDialog(false, null);
                ic.SetDialog(true, Citizen(Arg(a, 1)).interactable, false, InteractionController.ConversationType.Normal);
                // Options are listed only when the conversation stayed open and is not about to
                // end after its speech.
                if (ic.dialogMode && !ic.endAfterSpeech) Options();
                break;
            case "options":
                Options();
                break;
            case "ask":
                // The number is parsed as a float and truncated, so "2.7" picks option 2. Options
                // are counted from 1.
                int n = (int)Number(a, 1);
                if (!ic.dialogMode || n < 1 || n > Shown.Count) throw new ArgumentException("no option " + a[1]);
                var success = DialogController.Instance.ExecuteDialog(Shown[n - 1], ic.talkingTo);
                Console.WriteLine(success ? "(success)" : "(no success)");
                if (ic.dialogMode && !ic.endAfterSpeech) Options();
                break;
            case "bye":
                ic.SetDialog(false, null);
                break;
            case "key":
                // Up, Down and Right are short names for the arrow keys. Other text must match a
                // KeyCode name exactly; Enum.TryParse is case-sensitive here and also accepts
                // plain numbers.
                Input.Down.Add(Arg(a, 1) switch
                {
                    "Up" => KeyCode.UpArrow, "Down" => KeyCode.DownArrow, "Right" => KeyCode.RightArrow,
                    _ => Enum.TryParse<KeyCode>(a[1], out var k) ? k : throw new ArgumentException("no key " + a[1]),
                });
                // The frame runs with the key down, then Frame clears it.
                Frame();
                break;
            case "crime":
                // Without a second argument the value is 0.
                Crime(Arg(a, 1), a.Length > 2 ? (int)Number(a, 2) : 0);
                break;
            case "chase":
                Citizen(Arg(a, 1)).ai.SetPersueTarget(player);
                break;
            case "escape":
                StatusController.Instance.FineEscapeCheck();
                break;
            case "caught":
                StatusController.Instance.PayActiveFines();
                break;
            case "hit":
                // The damage is a fixed 0.1, with the named citizen as its source.
                player.RecieveDamage(0.1f, Citizen(Arg(a, 1)));
                break;
            case "ko":
                player.TriggerPlayerKO();
                // The knock-out flag is cleared at once, so the knock-out is not left in progress
                // for later commands.
                player.playerKOInProgress = false;
                break;
            case "hear":
                Hear(Citizen(Arg(a, 1)), Arg(a, 2), Place(Arg(a, 3)), a.Length > 4 ? Citizen(a[4]) : null);
                break;
            case "sight":
                // "run" and "drunk" may appear anywhere after the two names.
                Sight(Citizen(Arg(a, 1)), Citizen(Arg(a, 2)), a.Contains("run"), a.Contains("drunk"));
                break;
            case "die":
                // A second name makes that citizen the killer.
                Die(Citizen(Arg(a, 1)), a.Length > 2 ? Citizen(a[2]) : null);
                break;
            case "murder":
                Murder(Citizen(Arg(a, 1)));
                break;
            case "tray":
                Tray();
                break;
            case "press":
                PopupMessageController.Instance.OnButtonPress((int)Number(a, 1));
                break;
            case "messages":
                Messages(Citizen(Arg(a, 1)));
                break;
            case "password":
                GameplayController.Instance.playerKnowsPasswords.Add(((NewAddress)Place(Arg(a, 1))).id);
                Console.WriteLine("[game] you learn the password of " + a[1]);
                break;
            case "money":
                if (a.Length > 1) GameplayController.Instance.money = (int)Number(a, 1);
                Console.WriteLine("[money] " + GameplayController.Instance.money);
                break;
            case "screen":
                Screen();
                break;
            default:
                throw new ArgumentException("unknown command " + a[0]);
        }
    }

    /// <summary>
    /// i counts arguments after the command word, so "goto" alone gives "goto needs 1 argument(s)".
    /// </summary>
    private static string Arg(string[] a, int i) =>
        i < a.Length ? a[i] : throw new ArgumentException($"{a[0]} needs {i} argument(s)");

    private static float Number(string[] a, int i) =>
        float.TryParse(Arg(a, i), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : throw new ArgumentException("not a number: " + a[i]);

    /// <summary>
    /// A citizen matches by humanID text or by first name in any case. When several match, the
    /// first in directory order wins.
    /// </summary>
    private static Citizen Citizen(string name) =>
        CityData.Instance.citizenDirectory.FirstOrDefault(c => c.humanID.ToString() == name ||
            string.Equals(c.firstName, name, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("no citizen " + name);

    /// <summary>
    /// The name is normalised the same way BuildCity builds the keys, so "Flat 3B" and "flat3b"
    /// find the same place.
    /// </summary>
    private static NewGameLocation Place(string name) =>
        Places.TryGetValue(name.Replace(" ", "").ToLowerInvariant(), out var p) ? p : throw new ArgumentException("no place " + name);

    private static InteractableController Controller(Human h) => new() { interactable = h.interactable };

    /// <summary>
    /// A street place has no building, so the building becomes null there. isHome is true only when
    /// the place is the human's own home.
    /// </summary>
    private static void MoveTo(Human h, NewGameLocation place)
    {
        h.currentGameLocation = place;
        h.currentBuilding = place.building;
        h.transform.position = place.position;
        h.isHome = h.home != null && place == h.home;
    }

    private static void SetField(Human h, string field, string value)
    {
        // GetField without flags finds only public fields. Convert.ChangeType turns text such as
        // "0.3" or "true" into the field's type. It cannot make enums, which gives
        // InvalidCastException and so "bad value".
        var f = h.GetType().GetField(field) ?? throw new ArgumentException("no field " + field);
        try { f.SetValue(h, Convert.ChangeType(value, f.FieldType, CultureInfo.InvariantCulture)); }
        catch (Exception e) when (e is FormatException or InvalidCastException) { throw new ArgumentException($"bad value {value} for {field}"); }
    }

    /// <summary>The conversation's options that the game allows, best ranked first.</summary>
    private static void Options()
    {
        var ic = InteractionController.Instance;
        if (!ic.dialogMode) throw new ArgumentException("not talking to anyone");
        // The conversation partner is cast to Citizen, so only citizens can be listed here.
        var cit = (Citizen)ic.talkingTo.isActor;
        Shown.Clear();
        // Options from every data key are gathered, and an option present under several keys is
        // kept once by msgID. They are sorted by ranking, highest first, with ties keeping their
        // gathered order. Only those the game says are available are kept.
        foreach (var option in cit.evidenceEntry.dialogOptions.Values.SelectMany(l => l).ToList()
                     .GroupBy(o => o.preset.msgID).Select(g => g.First()).OrderByDescending(o => o.preset.ranking))
            if (DialogController.Instance.TestSpecialCaseAvailability(option.preset, cit)) Shown.Add(option);
        for (int i = 0; i < Shown.Count; i++)
        {
            var p = Shown[i].preset;
            // A cost is shown in the city's currency, such as " [$50]", and illegal options are
            // marked.
            Console.WriteLine($"  {i + 1}. {Strings.GetTextForComponent(p.msgID)}" +
                (p.cost > 0 ? $" [{CityControls.Instance.cityCurrency}{p.cost}]" : "") + (p.displayAsIllegal ? " [illegal]" : ""));
        }
    }

    private static void Crime(string type, int value)
    {
        // The crime name must match a CrimeType member exactly, since the parse is case-sensitive.
        if (!Enum.TryParse<StatusController.CrimeType>(type, out var crime)) throw new ArgumentException("no crime " + type);
        var here = Player.Instance.currentGameLocation?.thisAsAddress;
        // When the player is not at an address, the fine gets address id -1 and the text "the
        // street".
        var fine = new StatusController.FineRecord { addressID = here != null ? here.id : -1, crime = crime };
        if (crime == StatusController.CrimeType.Robbery && value > 0)
        {
            // A robbery with a value records a stolen object whose value sets the fine. Its id is
            // 9000 plus the dictionary's count: 9000 when empty, then 9001. Any other crime takes
            // the value as a forced penalty.
            fine.objectID = 9000 + CityData.Instance.savableInteractableDictionary.Count;
            CityData.Instance.savableInteractableDictionary[fine.objectID] = new Interactable { name = "valuables", val = value };
        }
        else fine.forcedPenalty = value;
        StatusController.Instance.activeFineRecords.Add(fine);
        Console.WriteLine($"[game] fine recorded: {crime} at {(here != null ? here.name : "the street")}");
    }

    private static void Hear(Citizen listener, string sound, NewGameLocation where, Human subject)
    {
        // Only "scream" and "gunshot" are known sounds.
        var ev = new AudioEvent
        {
            citizenMemoryTag = sound == "scream" ? AudioEvent.MemoryTag.Screaming
                : sound == "gunshot" ? AudioEvent.MemoryTag.Gunshot : throw new ArgumentException("no sound " + sound)
        };
        // A node holding only the place stands for where the sound came from.
        listener.ai.HearIllegal(ev, new NewNode { gameLocation = where }, subject);
    }

    private static void Sight(Citizen witness, Citizen subject, bool run, bool drunk)
    {
        // The witness's position keys a new node for the witness's place, so the sighting's node
        // resolves to that place.
        var node = witness.currentGameLocation.position;
        PathFinder.Instance.nodeMap[node] = new NewNode { gameLocation = witness.currentGameLocation };
        // The sighting is stamped with the current game time, and run and drunk are set from the
        // words given.
        witness.lastSightings[subject] = new Human.Sighting { node = node, poi = true, run = run, drunk = drunk, time = SessionData.Instance.gameTime };
        witness.UpdateLastSighting(subject, false, 0);
    }

    private static void Die(Citizen victim, Citizen killer)
    {
        victim.isDead = true;
        // The death counts as reported at once. The killer id is -1 when no killer is named, and
        // only a named killer adds an active murder.
        victim.death = new Human.Death { reported = true, time = SessionData.Instance.gameTime, killer = killer != null ? killer.humanID : -1 };
        if (killer != null) MurderController.Instance.activeMurders.Add(new MurderController.Murder { murderer = killer, victim = victim });
        Console.WriteLine($"[game] {victim.GetCitizenName()} has been found dead");
    }

    private static void Murder(Citizen killer)
    {
        var mc = MurderController.Instance;
        mc.currentMurderer = killer;
        mc.murderPreset = new MurderPreset { caseType = MurderPreset.CaseType.revenge };
        // An existing MO is kept; a new one is made only when none is set.
        mc.chosenMO ??= new MurderMO();
        mc.PickNewVictim();
        // "nobody" is printed when PickNewVictim leaves no current victim.
        Console.WriteLine($"[game] {killer.GetCitizenName()} has chosen a victim: {mc.currentVictim?.GetCitizenName() ?? "nobody"}");
    }

    /// <summary>The player uses a case tray: its last shown action.</summary>
    private static void Tray()
    {
        // Only the first tray is used. UpdateCurrentActions runs first so the list reflects the
        // present state.
        var tray = CityData.Instance.caseTrays.FirstOrDefault() ?? throw new ArgumentException("no case tray");
        tray.UpdateCurrentActions();
        var shown = tray.currentActions.Values.Where(c => c.display && c.enabled).ToList();
        Console.WriteLine("[tray] " + string.Join(", ", shown.Select(c => Strings.Get("ui.interaction", c.currentAction.interactionName))));
        // Every displayed and enabled action is printed, but only the last one is performed, by
        // the player.
        if (shown.Count > 0) tray.OnInteraction(shown.Last().currentAction, Player.Instance, true, 0f);
    }

    /// <summary>The citizen's message threads, each message resolved through the string table.</summary>
    private static void Messages(Citizen cit)
    {
        // Threads the citizen features in and threads it started are joined. Distinct drops the
        // same thread object found in both lists.
        var threads = cit.messageThreadFeatures.Concat(cit.messageThreadsStarted).Distinct().ToList();
        Console.WriteLine($"[messages] {cit.GetCitizenName()}: {threads.Count}");
        foreach (var thread in threads)
        {
            // GetHuman also looks at the player, and an unknown participant prints as an empty
            // name.
            CityData.Instance.GetHuman(thread.participantA, out var from, true);
            CityData.Instance.GetHuman(thread.participantB, out var to, true);
            Console.WriteLine($"  {from?.GetCitizenName()} -> {to?.GetCitizenName()} ({SessionData.Instance.TimeString(thread.time)})");
            // A thread with an unknown tree shows only its header line. Otherwise each message
            // instance goes through the tree's messageRef to a msgID, then a message, then its
            // blocks.
            if (!Toolbox.Instance.allDDSTrees.TryGetValue(thread.treeID, out var tree)) continue;
            foreach (var instance in thread.messages)
                if (tree.messageRef.TryGetValue(instance, out var setting) && Toolbox.Instance.allDDSMessages.TryGetValue(setting.msgID, out var msg))
                    foreach (var block in msg.blocks) Console.WriteLine("    " + Strings.Get("dds.blocks", block.blockID));
        }
    }

    /// <summary>The texts of every overlay shown, with their colour.</summary>
    private static void Screen()
    {
        // Only active objects with a non-empty TextMeshProUGUI are printed. A missing parent or
        // grandparent prints as an empty name.
        foreach (var go in GameObject.All.Where(g => g.activeInHierarchy))
        {
            var text = go.GetComponent<TMPro.TextMeshProUGUI>();
            if (text != null && text.text.Length > 0) Console.WriteLine($"[screen] {go.transform.parent?.parent?.gameObject.name}/{go.name} {text.color}: {text.text}");
        }
    }

    // ---- The city ----------------------------------------------------------

    private static void BuildCity()
    {
        // The whole file is read again on every call.
        var json = JsonNode.Parse(File.ReadAllText(_cityPath));
        // Each singleton is replaced, so no state from the last game survives. The exceptions are
        // RestartSafeController, kept by ??= with its load flag and file, and the static
        // TrayPreset.
        Places.Clear();
        CityData.Instance = new CityData();
        SessionData.Instance = new SessionData { gameTime = (float)json["time"] };
        GameplayController.Instance = new GameplayController();
        GameplayControls.Instance = new GameplayControls();
        // A city file without "currency" uses "$".
        CityControls.Instance = new CityControls { cityCurrency = (string)json["currency"] ?? "$" };
        InteractionController.Instance = new InteractionController();
        DialogController.Instance = new DialogController();
        InterfaceController.Instance = new InterfaceController();
        PopupMessageController.Instance = new PopupMessageController();
        StatusController.Instance = new StatusController();
        MurderController.Instance = new MurderController();
        PathFinder.Instance = new PathFinder();
        GroupsController.Instance = new GroupsController();
        Toolbox.Instance = new Toolbox();
        SaveStateController.Instance = new SaveStateController();
        CityConstructor.Instance = new CityConstructor();
        RestartSafeController.Instance ??= new RestartSafeController();
        var font = new TMPro.TMP_FontAsset { name = "interaction font" };
        InterfaceControls.Instance = new InterfaceControls { actionInteractionText = new TMPro.TextMeshProUGUI { font = font } };
        // One sprite is made per Icon value and named after it.
        foreach (InterfaceControls.Icon icon in Enum.GetValues(typeof(InterfaceControls.Icon)))
            InterfaceControls.Instance.iconReference.Add(new InterfaceControls.IconConfig { iconType = icon, sprite = new Sprite { name = icon.ToString() } });

        // Game texts, by language and dictionary.
        Strings.textFiles.Clear();
        // Texts are keyed by language, then dictionary name, then entry key.
        foreach (var lang in json["strings"].AsObject())
            Strings.textFiles[lang.Key] = lang.Value.AsObject().ToDictionary(d => d.Key,
                d => d.Value.AsObject().ToDictionary(e => e.Key, e => (string)e.Value));

        var buildings = new Dictionary<int, NewBuilding>();
        foreach (var b in json["buildings"].AsArray())
            buildings[(int)b["id"]] = new NewBuilding { buildingID = (int)b["id"], name = (string)b["name"], street = new StreetController { name = (string)b["street"] } };

        foreach (var p in json["places"].AsArray())
        {
            var pos = p["position"].AsArray();
            var position = new Vector3((float)pos[0], (float)pos[1], (float)pos[2]);
            NewGameLocation place;
            // A place with a "street" field is a plain location with no id, building, floor or
            // door. Any other place is an address and needs an id, a listed building and a floor.
            if (p["street"] != null) place = new NewGameLocation { name = (string)p["name"], position = position };
            else
            {
                // The preset defaults to "Apartment" and the password to an empty string.
                var address = new NewAddress
                {
                    id = (int)p["id"], name = (string)p["name"], position = position,
                    building = buildings[(int)p["building"]], floor = new NewFloor { floor = (int)p["floor"] },
                    addressPreset = new AddressPreset { name = (string)p["preset"] ?? "Apartment" },
                    password = (string)p["password"] ?? "",
                };
                // The address points to itself, so code holding a NewGameLocation can reach its
                // address. Street places leave this null, which Crime relies on.
                address.thisAsAddress = address;
                address.evidenceEntry = new Evidence { name = address.name };
                if (p["residence"] != null) address.residence = new ResidenceController { residenceName = (string)p["residence"] };
                // The door object stands at the address's own position.
                var door = new GameObject("Door " + address.name).AddComponent<NewDoor>();
                door.transform.position = position;
                address.entrances.Add(new NewNode.NodeAccess { door = door });
                CityData.Instance.addressDirectory.Add(address);
                CityData.Instance.addressDictionary[address.id] = address;
                Places[address.id.ToString()] = address;
                if (address.residence != null) Places[address.residence.residenceName.Replace(" ", "").ToLowerInvariant()] = address;
                place = address;
            }
            // The name key comes last, so it wins over an earlier id or residence key with the
            // same text.
            Places[place.name.Replace(" ", "").ToLowerInvariant()] = place;
        }

        var companies = new Dictionary<int, Company>();
        // Companies look up their address through Places, so the places must be read before them.
        foreach (var c in json["companies"].AsArray())
            companies[(int)c["id"]] = new Company
            {
                companyID = (int)c["id"], name = (string)c["name"], preset = new CompanyPreset { name = (string)c["preset"] },
                address = (NewAddress)Place(c["address"].ToString()),
            };

        // The game's default questions.
        var questions = new Il2CppSystem.Collections.Generic.Dictionary<string, UnityEngine.Object>();
        // Missing fields default to no success test and no cost.
        foreach (var q in json["questions"].AsArray())
            questions[(string)q["name"]] = new DialogPreset
            {
                name = (string)q["name"], msgID = (string)q["msgID"], ranking = (int)q["ranking"], defaultOption = true,
                useSuccessTest = (bool?)q["useSuccessTest"] ?? false, cost = (int?)q["cost"] ?? 0,
            };
        // The questions are kept in the resource cache under DialogPreset, and each citizen is
        // given all of them below.
        Toolbox.Instance.resourcesCache[typeof(DialogPreset)] = questions;

        var pj = json["player"];
        // The player is never added to citizenDirectory or citizenDictionary; it is found through
        // Player.Instance.
        var player = new GameObject("Player").AddComponent<Player>();
        Player.Instance = player;
        player.isPlayer = true;
        player.humanID = (int)pj["id"];
        player.firstName = (string)pj["firstName"];
        player.surName = (string)pj["surName"];
        player.gender = Enum.Parse<Human.Gender>((string)pj["gender"]);
        player.interactable = new Interactable { name = "player", isActor = player };
        Game.Instance.playerFirstName = player.firstName;
        Game.Instance.playerSurname = player.surName;
        GameplayController.Instance.money = (int)pj["money"];
        MoveTo(player, Place((string)pj["location"]));

        var all = json["citizens"].AsArray();
        foreach (var cj in all)
        {
            var c = new GameObject((string)cj["firstName"]).AddComponent<Citizen>();
            c.humanID = (int)cj["id"];
            c.firstName = (string)cj["firstName"];
            c.surName = (string)cj["surName"];
            c.gender = Enum.Parse<Human.Gender>((string)cj["gender"]);
            // The four personality fields are set on Human by reflection, and a missing value
            // gives 0.5.
            foreach (var f in new[] { "agreeableness", "extraversion", "conscientiousness", "emotionality" })
                typeof(Human).GetField(f).SetValue(c, (float?)cj[f] ?? 0.5f);
            c.isEnforcer = (bool?)cj["enforcer"] ?? false;
            c.isOnDuty = (bool?)cj["onDuty"] ?? false;
            c.isAtWork = (bool?)cj["atWork"] ?? false;
            c.isAsleep = (bool?)cj["asleep"] ?? false;
            c.greeting = (string)cj["greeting"] ?? "";
            c.interactable = new Interactable { name = c.firstName, isActor = c };
            c.ai = new NewAIController { human = c };
            c.speechController = new SpeechController { actor = c };
            c.evidenceEntry = new EvidenceWitness { name = c.firstName + " " + c.surName };
            // Each citizen gets every default question as a dialog option under the name key.
            foreach (DialogPreset q in questions.Values) c.evidenceEntry.AddDialogOption(Evidence.DataKey.name, q, null, null, null, false, false);
            if (cj["home"] != null)
            {
                c.home = (NewAddress)Place(cj["home"].ToString());
                c.home.inhabitants.Add(c);
            }
            // A citizen with no home is homeless.
            c.isHomeless = c.home == null;
            // The company id must be listed under "companies", and a missing end hour gives 17
            // (17:00).
            if (cj["job"] != null)
                c.job = new Occupation { employer = companies[(int)cj["job"]["company"]], endTimeDecialHour = (float?)cj["job"]["end"] ?? 17f };
            foreach (var t in cj["traits"]?.AsArray() ?? new JsonArray())
                c.characterTraits.Add(new Human.Trait { trait = new CharacterTrait { name = (string)t } });
            if (cj["descriptors"] is JsonObject d)
            {
                c.descriptors.height = Enum.Parse<Descriptors.Height>((string)d["height"]);
                c.descriptors.build = Enum.Parse<Descriptors.Build>((string)d["build"]);
                c.descriptors.hairType = Enum.Parse<Descriptors.HairStyle>((string)d["hair"]);
                c.descriptors.hairColourCategory = Enum.Parse<Descriptors.HairColour>((string)d["hairColour"]);
            }
            // A citizen starts at its location, or at home when no location is given.
            MoveTo(c, Place(cj["location"]?.ToString() ?? cj["home"].ToString()));
            CityData.Instance.citizenDirectory.Add(c);
            CityData.Instance.citizenDictionary[c.humanID] = c;
        }

        // Links, both ways.
        foreach (var cj in all)
        {
            // Links are read in a second pass, so a citizen can name one listed after it.
            var c = CityData.Instance.citizenDictionary[(int)cj["id"]];
            // Partner and paramour are set only on this citizen, not on the other.
            if (cj["partner"] != null) c.partner = CityData.Instance.citizenDictionary[(int)cj["partner"]];
            if (cj["paramour"] != null) c.paramour = CityData.Instance.citizenDictionary[(int)cj["paramour"]];
            foreach (var aj in cj["acquaintances"]?.AsArray() ?? new JsonArray())
            {
                var other = CityData.Instance.citizenDictionary[(int)aj["with"]];
                // Each acquaintance entry gives both citizens a record with the same known, like
                // and connections values.
                foreach (var (x, y) in new[] { (c, other), (other, c) })
                {
                    var acq = new Acquaintance { from = x, with = y, known = (float)aj["known"], like = (float)aj["like"] };
                    foreach (var t in aj["connections"]?.AsArray() ?? new JsonArray())
                        acq.connections.Add(Enum.Parse<Acquaintance.ConnectionType>((string)t));
                    x.acquaintances.Add(acq);
                }
            }
        }

        foreach (var g in json["groups"].AsArray())
        {
            // The preset is registered by name, so a later group with the same preset replaces its
            // entry.
            Toolbox.Instance.groupsDictionary[(string)g["preset"]] = new GroupPreset
            {
                name = (string)g["preset"], groupType = Enum.Parse<GroupPreset.GroupType>((string)g["type"]),
            };
            var group = new SocialGroup { preset = (string)g["preset"] };
            // Members are stored as human ids, not objects.
            foreach (var m in g["members"].AsArray()) group.members.Add((int)m);
            GroupsController.Instance.groups.Add(group);
        }

        // TrayPreset is static and outlives rebuilds, so its one "Inspect" action is added only
        // once. All trays share it.
        if (TrayPreset.actions.Count == 0) TrayPreset.actions.Add(new InteractablePreset.InteractionAction { interactionName = "Inspect" });
        foreach (var t in json["trays"].AsArray())
            CityData.Instance.caseTrays.Add(new Interactable { name = (string)t, preset = TrayPreset });
    }
}

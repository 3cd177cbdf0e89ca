/*
 * Records what townspeople notice at night as Rumour entries in the shared RelationState.Rumours
 * list: late homecomings, night visitors, screams, gunshots, couples' noise and suspicious
 * sightings. It later turns those entries into what a citizen tells the detective. Three Harmony
 * postfixes (room change, hearing an illegal sound, updating a sighting) feed live events. Tick,
 * called repeatedly, seeds three invented past nights once, expires rumours every 60 calls, and
 * rolls couples' noise and second-hand spreading once per game hour. Every new rumour passes
 * through Add, which caps the list and may write a diary line. Tell, Details and Verify read the
 * list back in conversation, marking rumours Told, Detailed or Verified so each layer is given
 * only once; static dictionaries keyed by human ID hold throttles and caches that Reset clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SodRelaciones
{
    public static class Gossip
    {
        // ---- Who notices someone walking home late: the window of the night
        //      in which an arrival home is worth remembering
        private const float LateFrom = 0.5f;      // 00:30
        /// <summary>
        /// Exclusive upper bound: an arrival at 05:30 or later never counts as late, so the early
        /// risers of the next morning are not mistaken for night owls.
        /// </summary>
        private const float LateTo = 5.5f;        // still the same night

        // ---- The short vocabulary ----
        private const float NightFrom = 23f;
        /// <summary>
        /// NightTo is below NightFrom, so Between treats the window as wrapping midnight: 23:00
        /// through 05:59 counts as night, 06:00 does not.
        /// </summary>
        private const float NightTo = 6f;
        /// <summary>
        /// Base chance that a witness outside any home on the same floor sees an entry; times
        /// Observant, so a nosy witness gets 0.8 × 1.5 = 1.2 and always sees it.
        /// </summary>
        private const float SeenChance = 0.8f;
        /// <summary>
        /// Used for a witness inside their own flat on that floor; multiplied by Observant and
        /// Hearing.
        /// </summary>
        private const float HeardAwakeChance = 0.45f; // awake, at home: knows who's in the flat
        /// <summary>
        /// Used instead of the awake chance when the witness is asleep without insomnia; 0.08 × 0.3
        /// = 0.024 for a sleeper who is hard of hearing.
        /// </summary>
        private const float HeardAsleepChance = 0.08f;
        /// <summary>
        /// Counts successful witnesses only; ObserveEntry and CoupleNoises stop scanning citizens
        /// once this many rumours were added for one event.
        /// </summary>
        private const int MaxWitnesses = 6;       // per sighting, keep the cost down
        /// <summary>
        /// Rolled once per home address with at least two inhabitants, each night hour, before
        /// checking that a couple is actually in.
        /// </summary>
        private const float CoupleNoiseChance = 0.03f; // per pair, per night-hour
        /// <summary>
        /// Multiplied by 0.5 for a listener one floor away, by Hearing, and by 1.3 for the nosy.
        /// </summary>
        private const float NoiseAwakeChance = 0.6f;
        /// <summary>
        /// Example: a sleeping neighbour on the floor above hears with 0.3 × 0.5 = 0.15.
        /// </summary>
        private const float NoiseAsleepChance = 0.3f;  // thin walls: sleepers hear, less

        // ---- The long vocabulary ----
        private const float ExpireHours = 96f;    // what nobody retells goes (~4 days)
        /// <summary>
        /// Add trims from the front of the list, so the oldest entries are the ones dropped.
        /// </summary>
        private const int MaxRumours = 2500;
        /// <summary>
        /// Tell answers with a single distrust line and stops when the citizen's trust is below
        /// this.
        /// </summary>
        private const float MinTellTrust = 0.25f; // below this, nothing is told
        /// <summary>
        /// Tell stops adding once lines reaches this count; a grievance line is added first, so
        /// when there is a grievance no rumour is told in the same ask.
        /// </summary>
        private const int MaxToldPerAsk = 1;      // one rumour per conversation
        /// <summary>
        /// ShareChance starts here; with trust 0.5 and extraversion 0.5 a trivial rumour gets 0.45
        /// + 0 + 0.075 + 0.15 = 0.675, a sensitive one 0.325.
        /// </summary>
        private const float ShareBase = 0.45f;
        /// <summary>
        /// Scales trust measured from 0.5, so trust 0.9 adds 0.48 and trust 0.25 takes off 0.3.
        /// </summary>
        private const float ShareTrust = 1.2f;
        private const float ShareExtraversion = 0.15f;
        /// <summary>
        /// Applied only when the citizen already knows the detective, multiplying their opinion of
        /// them.
        /// </summary>
        private const float ShareOpinion = 0.6f;
        private const float ShareSensitive = -0.2f; // secrets are kept, trivia is traded
        private const float ShareTrivial = 0.15f;
        /// <summary>
        /// A rumour withheld at trust 0.4 is skipped by Tell until trust reaches 0.5.
        /// </summary>
        private const float ReconsiderTrust = 0.1f; // up this much → bring it up again
        /// <summary>
        /// Full per-hour chance is 0.04 + 0.12 × extraversion, plus 0.08 for the nosy: extraversion
        /// 0.5 gives 0.10.
        /// </summary>
        private const float SpreadBase = 0.04f;   // chance per rumour, per hour, someone retells it
        private const float SpreadExtraversion = 0.12f;
        /// <summary>
        /// Compared with the event time, which Retell copies, so a retold copy ages from the
        /// original event, not from its retelling.
        /// </summary>
        private const float SpreadMaxAge = 48f;   // a rumour too old to retell stops spreading
        /// <summary>
        /// Spread skips rumours at 2 or more hops; first-hand (0) and once-retold (1) rumours can
        /// still pass on, creating copies up to hop 2.
        /// </summary>
        private const int MaxHops = 2;            // teller → listener → one more
        /// <summary>
        /// Counts Tick calls, not game time; reset to zero when it reaches 60.
        /// </summary>
        private static float _expireTimer;

        // ---- Second chain: mail ----
        private const float MailChance = 0.06f;
        /// <summary>
        /// Details draws one roll for both: below 0.35 the liar admits (if not dishonest and a
        /// rival exists), below 0.70 a scapegoat is sought.
        /// </summary>
        private const float FakeAdmitChance = 0.35f;  // asked about a made-up rumour, the liar names their rival
        /// <summary>
        /// Because the same roll is reused, a dishonest liar or one without a rival who rolls under
        /// 0.35 also goes to the scapegoat branch.
        /// </summary>
        private const float FakeBlameChance = 0.35f;  // ... or blames a neighbour instead
        private const float MailChanceNosy = 0.06f;

        // ---- When is an arrival itself worth talking about ----
        // Two sightings of the same man inside this window are the same sighting.
        private const float SameSightingHours = 6f;
        /// <summary>
        /// Compared on NightHour values: expected 23.5 and arrival 02:30 give 26.5 − 23.5 = 3, just
        /// unusual; 02:00 would not be.
        /// </summary>
        private const float MinLateHours = 3f;    // later than his nights normally run
        /// <summary>
        /// RememberArrival drops entries more than this many nights older than the current night.
        /// </summary>
        private const int HabitNights = 7;        // how long an arrival is remembered
        /// <summary>
        /// Also the floor for a job-based expectation, so nobody is expected home before 23:30 on
        /// account of their shift.
        /// </summary>
        private const float DefaultArrival = 23.5f; // nothing known at all (no habits recorded, no job)
        /// <summary>
        /// WriteDiary counts per writer and per night of the event, not per night of writing.
        /// </summary>
        private const int MaxDiaryPerNight = 2;
        /// <summary>
        /// Built at the start of SeedHistory and set back to null at its end; HistoryEntry reads it
        /// and depends on that order.
        /// </summary>
        private static Dictionary<(int building, int floor), List<Human>> _byFloor;  // residents by floor, only while the past is seeded
        /// <summary>
        /// SeedHistory invents this many past nights, counted back from midnight of the current
        /// day.
        /// </summary>
        private const int HistoryNights = 3;
        /// <summary>
        /// Base chance per resident on the floor; times Observant, Hearing for unseen events, and
        /// 0.5 across a ceiling.
        /// </summary>
        private const float HistoryWitnessChance = 0.4f;
        /// <summary>
        /// Limit across all floors of one invented event; HistoryEntry returns as soon as it is
        /// reached.
        /// </summary>
        private const int HistoryMaxWitnesses = 3;
        /// <summary>
        /// Rolled once per paramour pair per night, because only the member with the lower humanID
        /// rolls.
        /// </summary>
        private const float AffairVisitChance = 0.5f;
        /// <summary>
        /// Only tried for citizens who did not get an affair visit that night.
        /// </summary>
        private const float FriendVisitChance = 0.015f;
        /// <summary>
        /// Chance is 0.02 + 0.06 × extraversion; the candidate arrival still has to pass
        /// UnusualArrival.
        /// </summary>
        private const float LateBase = 0.02f;     // per person, per night
        private const float LateExtraversion = 0.06f;
        /// <summary>
        /// Rolled per home with a couple each invented night, independent of the argument roll.
        /// </summary>
        private const float HistoryNoiseChance = 0.04f; // per couple, per night
        /// <summary>
        /// Argument chance is this plus ArgumentDislike × (1 − how much the couple like each
        /// other).
        /// </summary>
        private const float ArgumentBase = 0.02f;
        private const float ArgumentDislike = 0.12f;   // more as the couple dislike each other

        /// <summary>
        /// Compared with the acquaintance's known value in Details and SuspiciousPhrase; only
        /// Suspicious rumours need it, other kinds name any acquaintance.
        /// </summary>
        private const float RecognizeKnown = 0.5f; // how well a witness must know someone to name them in a sighting

        // ───────────────────────────────────────────────────────────────
        // Cached trait lookups
        // ───────────────────────────────────────────────────────────────
        private static readonly Dictionary<int, HashSet<string>> _traits = new();

        /// <summary>
        /// Whether someone has a trait, by its name. Resolved once per human
        /// and cached as strings.
        /// </summary>
        internal static bool Has(Human h, string trait)
        {
            // The set is built once per humanID from characterTraits; traits gained later are not
            // seen until Reset clears the cache.
            if (!_traits.TryGetValue(h.humanID, out var set))
            {
                set = new HashSet<string>();
                foreach (var t in h.characterTraits)
                    if (t != null && t.trait != null) set.Add(t.trait.name);
                _traits[h.humanID] = set;
            }
            return set.Contains(trait);
        }

        /// <summary>
        /// An insomniac always counts as awake for hearing chances, even when flagged asleep.
        /// </summary>
        private static bool Awake(Human c) => !c.isAsleep || Has(c, "Affliction-Insomnia");

        /// <summary>
        /// Nosy wins over paranoid: a citizen with both gets 1.5, not 1.2 or their product.
        /// </summary>
        private static float Observant(Human c) =>
            Has(c, "Char-Nosy") ? 1.5f : Has(c, "Char-Paranoid") ? 1.2f : 1f;

        /// <summary>Hearing loss cuts everything someone would have heard.</summary>
        private static float Hearing(Human c) =>
            Has(c, "Affliction-HardOfHearing") ? 0.3f : 1f;

        /// <summary>
        /// How carefully someone reports to the detective. Memory loss and
        /// forgetfulness weigh on it whatever their conscientiousness.
        /// </summary>
        private static float Precision(Human c) =>
            Has(c, "Affliction-MemoryLoss") ? 0f
          : Has(c, "Quirk-Forgetful") ? c.conscientiousness * 0.5f
          : c.conscientiousness;

        /// <summary>
        /// This is how long rumours last for this witness: 24 hours with memory loss, 48 if
        /// forgetful, and 96 otherwise. null falls back to 96.
        /// </summary>
        private static float Memory(Human c) =>
            c == null ? ExpireHours :
            Has(c, "Affliction-MemoryLoss") ? 24f :
            Has(c, "Quirk-Forgetful") ? 48f : ExpireHours;

        /// <summary>
        /// The traits that make someone a better or worse witness, as a
        /// comma-separated list. Empty when there's nothing to say.
        /// </summary>
        public static string WitnessTraits(Human h)
        {
            // Labels are added in a fixed order, so one person's list reads the same on every
            // call.
            var list = new List<string>();
            if (Has(h, "Char-Nosy"))                    list.Add("cotilla");
            if (Has(h, "Char-Paranoid"))                list.Add("paranoico");
            if (Has(h, "Affliction-Insomnia"))          list.Add("insomnio");
            if (Has(h, "Affliction-HardOfHearing"))     list.Add("duro de oído");
            if (Has(h, "Affliction-MemoryLoss"))        list.Add("pérdida de memoria");
            if (Has(h, "Quirk-Forgetful"))              list.Add("olvidadizo");
            if (Has(h, "Quirk-DiaryKeeper"))            list.Add("escribe un diario");
            return string.Join(", ", list);
        }

        /// <summary>
        /// Clears the per-session caches and throttles kept in this class; RelationState
        /// collections such as Rumours and Arrivals are not cleared here.
        /// </summary>
        public static void Reset()
        {
            Feuds.Reset();
            _lastAddress.Clear();
            _seenEntries.Clear();
            _lastHeard.Clear();
            // Setting both hour markers to -1 makes the next CoupleNoises and Spread call only
            // record the hour, with no roll.
            _lastNoiseHour = -1;
            _lastSpreadHour = -1;
            _expireTimer = 0f;
            _traits.Clear();            // citizen instances die with the city
            _lastSuspicious.Clear();
            _diaryCount.Clear();
        }

        /// <summary>
        /// Game time in hours, growing continuously; HourOf, NightIndex and the quarter-hour
        /// throttles all treat it that way.
        /// </summary>
        private static float Now => SessionData.Instance.gameTime;
        /// <summary>
        /// The double modulo keeps negative times in range: -1 becomes 23, not -1.
        /// </summary>
        private static float HourOf(float gameTime) => ((gameTime % 24f) + 24f) % 24f;
        /// <summary>
        /// Half-open interval; when from &gt; to it wraps midnight, so Between(2, 23, 6) is true
        /// and Between(6, 23, 6) is false.
        /// </summary>
        private static bool Between(float hour, float from, float to) =>
            from <= to ? hour >= from && hour < to : hour >= from || hour < to;

        /// <summary>Which night a moment belongs to: 00:00–11:59 counts as the night before (12:00 flips it).</summary>
        internal static int NightIndex(float gameTime) =>
            Mathf.FloorToInt((gameTime - 12f) / 24f);

        // ───────────────────────────────────────────────────────────────
        // Addresses & floors
        // ───────────────────────────────────────────────────────────────
        private static bool IsHome(NewAddress a) =>
            a != null && a.residence != null && a.inhabitants.Count > 0;

        /// <summary>
        /// False whenever either side lacks a building or floor; buildings are compared by ID and
        /// floors by number.
        /// </summary>
        private static bool SameFloor(NewGameLocation loc, NewAddress addr) =>
            loc != null && loc.building != null && loc.floor != null &&
            addr.building != null && addr.floor != null &&
            loc.building.buildingID == addr.building.buildingID &&
            loc.floor.floor == addr.floor.floor;

        /// <summary>
        /// Same building and exactly one floor apart; two floors away does not count.
        /// </summary>
        private static bool AdjacentFloor(NewGameLocation loc, NewAddress addr) =>
            loc != null && loc.building != null && loc.floor != null &&
            addr.building != null && addr.floor != null &&
            loc.building.buildingID == addr.building.buildingID &&
            Math.Abs(loc.floor.floor - addr.floor.floor) == 1;

        /// <summary>Somebody at this address lives with a partner, and both are there.</summary>
        private static bool HasCoupleHome(NewAddress a)
        {
            // True only when an inhabitant, flagged isHome, has a partner also flagged isHome who
            // is listed as an inhabitant of this same address.
            foreach (var inh in a.inhabitants)
            {
                if (inh == null || inh.partner == null) continue;
                if (!inh.isHome) continue;
                var p = inh.partner;
                if (!p.isHome) continue;
                // The partner must be listed here: a partner living elsewhere does not make this
                // address a couple's home.
                foreach (var h in a.inhabitants)
                    if (h != null && h.humanID == p.humanID) return true;
            }
            return false;
        }

        /// <summary>
        /// Like HasCoupleHome without the presence checks, for the past and for interpreting
        /// screams.
        /// </summary>
        private static bool HasCouple(NewAddress a)
        {
            foreach (var inh in a.inhabitants)
            {
                if (inh == null || inh.partner == null) continue;
                foreach (var h in a.inhabitants)
                    if (h != null && h.humanID == inh.partner.humanID) return true;
            }
            return false;
        }

        /// <summary>
        /// Linear scan of the witness's acquaintances by humanID; null when the subject is null or
        /// unlisted.
        /// </summary>
        private static Acquaintance AcquaintanceOf(Human witness, Human subject)
        {
            if (subject == null) return null;
            foreach (var a in witness.acquaintances)
                if (a.with != null && a.with.humanID == subject.humanID) return a;
            return null;
        }

        /// <summary>
        /// Nobody gossips about themselves, nor about those close to them.
        /// </summary>
        private static bool Protects(Human witness, Human subject)
        {
            // A null subject protects nobody, so anonymous rumours such as noises pass.
            if (subject == null) return false;
            if (witness.humanID == subject.humanID) return true;
            var acq = AcquaintanceOf(witness, subject);
            // With no acquaintance record, only being the witness's partner or paramour protects;
            // otherwise IdentityDialog.IsIntimate decides from the record.
            return acq == null ? (IdentityDialog.Same(witness.partner, subject) || IdentityDialog.Same(witness.paramour, subject))
                               : IdentityDialog.IsIntimate(witness, subject, acq);
        }

        // ───────────────────────────────────────────────────────────────
        // Who notices who — Human.OnRoomChange
        // ───────────────────────────────────────────────────────────────
        private static void OnRoomChange(Human h)
        {
            // Players, the dead and anything before the game starts are ignored.
            if (h == null || h.isPlayer || h.isDead) return;
            if (SessionData.Instance == null || !SessionData.Instance.startedGame) return;

            // Outside any address the id is -1, which is still remembered so that the next entry
            // into a home is a real move.
            var loc = h.currentGameLocation;
            var addr = loc != null ? loc.thisAsAddress : null;
            int addrId = addr != null ? addr.id : -1;

            // An actual change of address only.
            bool moved = _lastAddress.TryGetValue(h.humanID, out var prev);
            // Same address as last time: moving between rooms of one flat is not an arrival.
            if (moved && prev == addrId) return;
            _lastAddress[h.humanID] = addrId;
            // The very first room change seen for a person only sets the baseline, so nobody is
            // reported just because tracking started.
            if (!moved) return;

            // Only entering a home that has inhabitants can be noticed.
            if (!IsHome(addr)) return;
            // On-duty enforcers move through homes for work and are left out.
            if (h.isEnforcer && h.isOnDuty) return;

            // Coming home only counts when it is unusually late; visiting
            // someone else's home only counts at night.
            float hour = HourOf(Now);
            // Home is compared by address id with the address just entered.
            bool atHome = h.home != null && h.home.id == addr.id;
            if (atHome)
            {
                // Judged before this arrival is stored, and RememberArrival runs for ordinary
                // homecomings too, so habits are learned from every evening.
                bool unusual = UnusualArrival(h, hour);
                RememberArrival(h, hour);
                if (!unusual) return;
            }
            else if (!Between(hour, NightFrom, NightTo))
                return;

            // One entry is witnessed once per night.
            if (!_seenEntries.Add((h.humanID, addr.id, NightIndex(Now)))) return;

            // A late homecoming becomes LateArrival and anyone else's home at night becomes
            // NightVisitor.
            ObserveEntry(atHome ? GossipKind.LateArrival : GossipKind.NightVisitor, h, addr);
        }

        // Recorded times of when someone comes home in the evening or at night,
        // to learn their habits.
        private static void RememberArrival(Human h, float hour)
        {
            // Only evening and night homecomings (17:00 to 07:59) shape the habit; daytime returns
            // would drag the median early.
            if (!Between(hour, 17f, 8f)) return;
            var dict = RelationState.Arrivals;
            // The list is created on first use and stored back in the shared dictionary.
            if (!dict.TryGetValue(h.humanID, out var list)) dict[h.humanID] = list = new List<Arrival>();
            int night = NightIndex(Now);
            // One entry per night: a second arrival the same night replaces the first, and entries
            // more than HabitNights old are dropped.
            list.RemoveAll(x => x.Night == night || night - x.Night > HabitNights);
            list.Add(new Arrival { Night = night, Hour = hour });
        }

        /// <summary>
        /// Maps 00:00 to 11:59 onto 24 to 36 so after-midnight hours sort after evening ones: 01:30
        /// becomes 25.5.
        /// </summary>
        private static float NightHour(float hour) => hour < 12f ? hour + 24f : hour;

        /// <summary>
        /// When someone is expected home: the median of what they actually do
        /// (from the nights they were seen coming back), or — with no history
        /// yet — the end of their shift, or, with no job at all, half past eleven.
        /// </summary>
        private static float ExpectedArrival(Human h)
        {
            // Tonight is left out: tonight's arrival is what is being judged.
            int own = NightIndex(Now);
            // Arrivals from tonight are excluded, and at least two other nights are needed before
            // habit is trusted.
            if (RelationState.Arrivals.TryGetValue(h.humanID, out var habit))
            {
                var nights = habit.Where(x => x.Night != own).Select(x => NightHour(x.Hour)).OrderBy(x => x).ToList();
                // Upper median: for arrivals 23:00 and 00:30 the sorted values are 23 and 24.5,
                // index 1 is taken, and 24.5 % 24 gives 00:30.
                if (nights.Count >= 2) return nights[nights.Count / 2] % 24f;
            }
            // With too little habit, an employer-backed job whose shift ends in the evening or at
            // night sets the expectation.
            var job = h.job;
            if (job != null && job.employer != null)
            {
                float end = job.endTimeDecialHour % 24f;
                if (end >= 17f || end < 8f)
                    return Mathf.Max(NightHour((end + 0.5f) % 24f), DefaultArrival) % 24f;
            }
            // Day shifts ending between 08:00 and 16:59 fall through to this default.
            return DefaultArrival;
        }

        private static bool UnusualArrival(Human h, float hour)
        {
            // Outside 00:30 to 05:30 nothing is unusual, even for someone usually home by 18:00.
            if (!Between(hour, LateFrom, LateTo)) return false;
            // Both sides go through NightHour so 23:30 and 02:30 compare as 23.5 and 26.5.
            return NightHour(hour) - NightHour(ExpectedArrival(h)) >= MinLateHours;
        }

        private static void ObserveEntry(GossipKind kind, Human subject, NewAddress addr)
        {
            // Counts rumours added, not citizens checked; the citizen directory is walked in
            // order, so earlier citizens get the first chances.
            int witnesses = 0;
            foreach (var c in CityData.Instance.citizenDirectory)
            {
                if (witnesses >= MaxWitnesses) break;
                if (c == null || c.isDead || c.humanID == subject.humanID) continue;
                var loc = c.currentGameLocation;
                // Only people on the same floor of the same building can notice.
                if (!SameFloor(loc, addr)) continue;

                var room = loc.thisAsAddress;
                // People already inside the address entered are not witnesses to the entry.
                if (room != null && room.id == addr.id) continue;           // already inside
                // Nobody reports themselves, their partner, their paramour or someone close.
                if (Protects(c, subject)) continue;

                float chance;
                bool seen;
                // Not inside a home (a corridor or stairwell, for instance): the witness sees the
                // entry.
                if (!IsHome(room))
                {
                    seen = true;
                    chance = SeenChance * Observant(c);
                }
                else
                {
                    // Inside a home, only their own flat counts; a visitor in another flat does
                    // not hear the door.
                    if (c.home == null || c.home.id != room.id) continue;   // someone else's flat
                    seen = false;
                    // Example: awake, nosy and hard of hearing gives 0.45 × 1.5 × 0.3 = 0.2025.
                    chance = (Awake(c) ? HeardAwakeChance : HeardAsleepChance) * Observant(c) * Hearing(c);
                }
                // Random.value lies in [0, 1], so a chance of 1 or more always passes.
                if (UnityEngine.Random.value >= chance) continue;

                // Goes through Add so the list cap and diary writing apply to live sightings as
                // well.
                Add(new Rumour
                {
                    WitnessId = c.humanID,
                    SubjectId = subject.humanID,
                    Kind = kind,
                    Time = Now,
                    AddressId = addr.id,
                    Seen = seen,
                });
                witnesses++;
            }
            // Logged only when somebody noticed.
            if (witnesses > 0)
                Plugin.Debug($"Cotilleo: {witnesses} vecinos se han fijado en {subject.GetCitizenName()} ({kind}) " +
                             $"en {Place(addr)} a las {SessionData.Instance.TimeString(Now)}");
        }

        // ───────────────────────────────────────────────────────────────
        // What was heard — NewAIController.HearIllegal
        // ───────────────────────────────────────────────────────────────
        private static void OnHear(Human listener, AudioEvent audioEvent, NewNode node, Actor target)
        {
            // Players and the dead do not gossip; a missing audio event gives nothing to remember.
            if (listener == null || listener.isPlayer || listener.isDead || audioEvent == null) return;

            GossipKind kind;
            // Only screams and gunshots become rumours; every other memory tag is dropped here.
            switch (audioEvent.citizenMemoryTag)
            {
                case AudioEvent.MemoryTag.Screaming: kind = GossipKind.Scream; break;
                case AudioEvent.MemoryTag.Gunshot:   kind = GossipKind.Gunshot; break;
                default: return;
            }

            // The hard of hearing miss half of it.
            if (Has(listener, "Affliction-HardOfHearing") && UnityEngine.Random.value < 0.5f) return;

            // The same hearer does not report the same kind of sound again within a quarter of an hour.
            var key = (listener.humanID, kind);
            // Throttle per hearer and sound kind: a second scream within 0.25 hours is not stored
            // again, and the timestamp moves only when a rumour goes ahead.
            if (_lastHeard.TryGetValue(key, out float before) && Now - before < 0.25f) return;
            _lastHeard[key] = Now;

            // The place of the sound is taken from the node the AI investigates; with no node or
            // location it stays unknown.
            var src = node != null && node.gameLocation != null ? node.gameLocation.thisAsAddress : null;
            if (src != null && listener.home != null && src.id == listener.home.id) return;    // a sound in their own home is not a story

            // A human target becomes the subject; the player is never named, so such rumours stay
            // anonymous.
            var subject = target != null ? target.TryCast<Human>() : null;
            if (subject != null && subject.isPlayer) subject = null;

            // A sound outside any inhabited home is treated as from the street, stored with
            // AddressId -1.
            if (!IsHome(src)) src = null;           // the street

            // The take is rolled here, once, and kept; Retell may later exaggerate it.
            string take = Interpret(kind, src);
            Add(new Rumour
            {
                WitnessId = listener.humanID,
                SubjectId = subject != null ? subject.humanID : -1,
                Kind = kind,
                Time = Now,
                AddressId = src != null ? src.id : -1,
                Take = take,
            });
            Plugin.Debug($"Cotilleo: {listener.GetCitizenName()} ha oído {kind} " +
                         $"({(src != null ? Place(src) : "en la calle")}) y cree que es «{take}»");
        }

        /// <summary>
        /// What a listener makes of what they heard. One roll each time.
        /// </summary>
        private static string Interpret(GossipKind kind, NewAddress src)
        {
            // One roll serves both kinds, compared against different thresholds.
            float roll = UnityEngine.Random.value;
            switch (kind)
            {
                case GossipKind.Scream:
                    // With no address the scream is always "street", with no roll used.
                    if (src == null) return "street";
                    // With a couple there: below 0.45 it is intimate, up to 0.8 an argument, and
                    // above that strange.
                    if (HasCouple(src))
                        return roll < 0.45f ? "intimate" : roll < 0.8f ? "argument" : "strange";
                    // Without a couple, 0.4 gives tv and the rest strange.
                    return roll < 0.4f ? "tv" : "strange";

                // Half of gunshots are taken as certain, half as doubtful.
                case GossipKind.Gunshot:
                    return roll < 0.5f ? "doubt" : "sure";
            }
            // Only Scream and Gunshot reach here from OnHear.
            return null;
        }

        // ───────────────────────────────────────────────────────────────
        // Couples audible from next door or from the floor above/below
        // ───────────────────────────────────────────────────────────────
        private static void CoupleNoises()
        {
            // The absolute game hour, so the check runs once for each new hour, across days.
            int hr = Mathf.FloorToInt(Now);
            if (hr == _lastNoiseHour) return;
            // The first call after a reset only records the hour, so no noise is rolled the moment
            // a game loads.
            bool first = _lastNoiseHour < 0;
            _lastNoiseHour = hr;
            // Outside 23:00 to 05:59 nothing is rolled, though the hour is still recorded.
            if (first || !Between(HourOf(Now), NightFrom, NightTo)) return;

            foreach (var addr in CityData.Instance.addressDirectory)
            {
                // Cheap checks first, then the random roll, and only then the scan for a couple at
                // home.
                if (!IsHome(addr) || addr.inhabitants.Count < 2) continue;
                if (UnityEngine.Random.value >= CoupleNoiseChance) continue;
                if (!HasCoupleHome(addr)) continue;

                int witnesses = 0;
                foreach (var c in CityData.Instance.citizenDirectory)
                {
                    if (witnesses >= MaxWitnesses) break;
                    // Listeners need a home and must not live at the noisy address.
                    if (c == null || c.isDead || c.home == null || c.home.id == addr.id) continue;
                    var loc = c.currentGameLocation;
                    // Same floor: through the wall. An adjacent floor: through the ceiling, at half.
                    bool inEarshot = (SameFloor(loc, addr) || AdjacentFloor(loc, addr)) &&
                              loc.thisAsAddress != null && loc.thisAsAddress.id == c.home.id;
                    // Each listener must be in their own home, on the same floor or one floor
                    // away.
                    if (!inEarshot) continue;
                    // Example: awake next door gives 0.6; asleep on the floor below gives 0.3 ×
                    // 0.5 = 0.15.
                    float chance = (Awake(c) ? NoiseAwakeChance : NoiseAsleepChance)
                                   * (SameFloor(loc, addr) ? 1f : 0.5f);
                    // The nosy factor 1.3 and Hearing are applied to the final roll, not to the
                    // base.
                    if (UnityEngine.Random.value >= chance * Hearing(c) * (Has(c, "Char-Nosy") ? 1.3f : 1f)) continue;

                    // No subject is set: the rumour is about the address, not a named person.
                    Add(new Rumour { WitnessId = c.humanID, Kind = GossipKind.CoupleNoise,
                                     Time = Now, AddressId = addr.id });
                    witnesses++;
                }
                if (witnesses > 0)
                    Plugin.Debug($"Cotilleo: {witnesses} vecinos han oído a la pareja de {Place(addr)}");
            }
        }

        /// <summary>
        /// Lets other classes add rumours through the same cap and diary path.
        /// </summary>
        internal static void AddRumour(Rumour r) => Add(r);
        private static void Add(Rumour r)
        {
            var list = RelationState.Rumours;
            list.Add(r);
            // Example: with 2501 entries, one is removed from the front, leaving the newest 2500.
            if (list.Count > MaxRumours) list.RemoveRange(0, list.Count - MaxRumours);

            // A diary writes down what that person noticed — not what somebody
            // else passed on, and never what they made up themselves.
            if (r.SourceId >= 0 || r.FabricatedBy >= 0) return;
            // The diary belongs to the witness; a witness no longer found in the city writes
            // nothing.
            var w = HumanById(r.WitnessId);
            if (w != null && Has(w, "Quirk-DiaryKeeper")) WriteDiary(w, r);
        }

        // ───────────────────────────────────────────────────────────────
        // Diaries: at most a couple of lines per person per night.
        // ───────────────────────────────────────────────────────────────
        private static void WriteDiary(Human writer, Rumour r)
        {
            // The text is built first, so rumours that give no diary line do not use up the
            // nightly quota.
            string line = DiaryText(r, writer);
            if (line == null) return;

            // Keyed by the night of the event; two old events from the same night share a quota.
            var key = (writer.humanID, NightIndex(r.Time));
            _diaryCount.TryGetValue(key, out int n);
            if (n >= MaxDiaryPerNight) return;
            _diaryCount[key] = n + 1;

            // The finished line and the event time are passed on to Mails.DiaryEntry.
            Mails.DiaryEntry(writer, r.Time, line);
        }

        internal static string Clock(float time)
        {
            // Rounds to the nearest five minutes and wraps at midnight: 13.3 h gives 160 × 5 = 800
            // minutes, "13:20"; 23.99 h gives 1440, wrapped to "0:00".
            int total = Mathf.RoundToInt(HourOf(time) * 12f) * 5 % 1440;
            // Minutes are always two digits; hours carry no leading zero.
            return $"{total / 60}:{total % 60:00}";
        }

        /// <summary>The inhabitant who has the visitor over behind their partner's back, if any; null otherwise.</summary>
        private static Human BetrayedHost(NewAddress addr, Human visitor, float time)
        {
            // No address, no host to name.
            if (addr == null) return null;
            foreach (var h in addr.inhabitants)
            {
                // An inhabitant whose partner is the visitor is not being betrayed by that visit.
                if (h == null || h.partner == null || h.partner.humanID == visitor.humanID) continue;
                // More than an hour after the event, where people are now says nothing, so only
                // the paramour link counts. For a fresh sighting, any inhabitant whose partner is
                // away from the address counts.
                if (Now - time > 1f)
                {
                    // For an old event only a recorded paramour link between host and visitor
                    // counts.
                    if (IdentityDialog.Same(h.paramour, visitor)) return h;
                }
                else
                {
                    // For a fresh event the host counts when their partner is away from the
                    // address; inhabitants are checked in order and the first match wins.
                    var loc = h.partner.currentGameLocation;
                    // A partner with no known location is treated as away.
                    if (loc == null || loc.thisAsAddress == null || loc.thisAsAddress.id != addr.id) return h;
                }
            }
            return null;
        }

        /// <summary>How someone writes about a stranger versus a face they know.</summary>
        private static string NameOrDescription(Human writer, Human h) =>
            AcquaintanceOf(writer, h) == null ? Description(h, Precision(writer)) : h.GetCitizenName();

        /// <summary>
        /// Only first-hand rumours are written; second-hand ones return null.
        /// </summary>
        internal static string DiaryText(Rumour r, Human writer)
        {
            if (r.SourceId >= 0) return null;

            var subject = HumanById(r.SubjectId);
            var addr = AddressById(r.AddressId);
            // Place and clock are computed once for every case; place is "?" when the address is
            // unknown.
            string place = Place(addr);
            string clock = Clock(r.Time);

            switch (r.Kind)
            {
                // Only seen visits with a known subject are written; heard visits fall to null.
                case GossipKind.NightVisitor when r.Seen && subject != null:
                {
                    // The infidelity line names host and partner outright, but the visitor only by
                    // name if the writer knows them.
                    var betrayed = BetrayedHost(addr, subject, r.Time);
                    if (betrayed != null)
                        return string.Format(Texts.Variant("diary_infidelity"), NameOrDescription(writer, subject),
                            betrayed.GetCitizenName(), clock, betrayed.partner.GetCitizenName());
                    return string.Format(Texts.Variant("diary_visitor"), NameOrDescription(writer, subject), place, clock);
                }

                // Intimate, tv and street takes give no line.
                case GossipKind.Scream:
                    if (r.Take == "argument") return string.Format(Texts.Variant("diary_argument"), place, clock);
                    if (r.Take == "strange")  return string.Format(Texts.Variant("diary_scream"), place, clock);
                    break;

                case GossipKind.Gunshot:
                    // Doubtful gunshots are not written down.
                    if (r.Take == "sure") return string.Format(Texts.Variant("diary_gunshot"), clock);
                    break;

                // A sighting with no recorded place uses the diary_here text.
                case GossipKind.Suspicious when subject != null:
                    return string.Format(Texts.Variant(r.Running ? "diary_suspicious_running" : "diary_suspicious"),
                        NameOrDescription(writer, subject), r.Where ?? Texts.Variant("diary_here"), clock);
            }
            // Late arrivals and couples' noise never reach the diary.
            return null;
        }

        /// <summary>
        /// The truth arrives at somebody who had already written the wrong
        /// thing down — the victim turned up dead. One line more.
        /// </summary>
        private static void DiaryReinterpretations()
        {
            // Runs every 60 Tick calls; DiaryLinked ensures each rumour adds at most one
            // reinterpretation line.
            foreach (var r in RelationState.Rumours)
            {
                if (r.DiaryLinked || r.SourceId >= 0) continue;
                var writer = HumanById(r.WitnessId);
                // Only living diary keepers write; second-hand rumours were skipped above.
                if (writer == null || writer.isDead || !Has(writer, "Quirk-DiaryKeeper")) continue;

                // A victim is found through the rumour's address and subject, within the window
                // IsFoundDead allows.
                var victim = VictimLinkedTo(r, AddressById(r.AddressId), HumanById(r.SubjectId));
                if (victim == null) continue;

                // Marked before the line is written, so a later pass does not repeat it.
                r.DiaryLinked = true;
                // Screams build their key from the take, so "argument" gives
                // "diary_take_argument".
                string take = r.Kind switch
                {
                    GossipKind.Scream      => "diary_take_" + r.Take,
                    GossipKind.Gunshot     => r.Take == "sure" ? "diary_take_shot" : "diary_take_doubt",
                    GossipKind.CoupleNoise => "diary_take_intimate",
                    GossipKind.NightVisitor => "diary_take_visit",
                    GossipKind.LateArrival  => "diary_take_late",
                    _                       => "diary_take_nothing",
                };
                // The line is dated now, not at the event, since it records what the writer
                // learned today.
                string line = string.Format(Texts.Variant(victim.gender == Human.Gender.Female ? "diary_reinterpret_f" : "diary_reinterpret"), victim.GetCitizenName(), Clock(r.Time), Texts.Variant(take));
                Mails.DiaryEntry(writer, Now, line);
            }
        }

        // ───────────────────────────────────────────────────────────────
        // What the city "lived" before the game started: a few invented
        // nights of visits, late arrivals and noises, with their witnesses.
        // ───────────────────────────────────────────────────────────────
        private static void SeedHistory()
        {
            // Set first so Tick calls SeedHistory only once per saved state.
            RelationState.HistorySeeded = true;

            // Residents are indexed by their home building and floor so HistoryEntry checks
            // neighbours without scanning the whole city.
            _byFloor = new Dictionary<(int, int), List<Human>>();
            foreach (var c in CityData.Instance.citizenDirectory)
            {
                // Only living citizens with a home that has a building and a floor become
                // witnesses.
                if (c == null || c.isDead || c.home == null || c.home.building == null || c.home.floor == null) continue;
                var key = (c.home.building.buildingID, c.home.floor.floor);
                if (!_byFloor.TryGetValue(key, out var list)) _byFloor[key] = list = new List<Human>();
                list.Add(c);
            }

            // Kept to report how many rumours the seeding added.
            int before = RelationState.Rumours.Count;
            int visits = 0;
            // Midnight of the current day; with Now = 100.5 the nights start at 94, 70 and 46.
            float day = Mathf.Floor(Now / 24f) * 24f;
            for (int n = 1; n <= HistoryNights; n++)
            {
                // Night n starts at 22:00 n days before the current day.
                float nightStart = day - 24f * n + 22f;        // from ten p.m.
                // Hours after that 22:00: At(1, 5) gives a time between 23:00 and 03:00.
                float At(float from, float to) => nightStart + UnityEngine.Random.Range(from, to);

                // Each citizen can contribute a visit and a late arrival per invented night.
                foreach (var c in CityData.Instance.citizenDirectory)
                {
                    if (c == null || c.isDead || c.home == null) continue;

                    // Affairs: some, not all, and not every night.
                    if (c.paramour != null && c.paramour.home != null && !c.paramour.isDead &&
                        c.humanID < c.paramour.humanID && UnityEngine.Random.value < AffairVisitChance)
                    {
                        // Which of the pair travels is a coin flip; anchor is the one seen
                        // entering the other's home.
                        bool cHost = UnityEngine.Random.value < 0.5f;
                        var anchor = cHost ? c : c.paramour;
                        var guest  = cHost ? c.paramour : c;
                        // Partners under the same roof produce nothing; a visit counts towards the
                        // log total only when somebody witnessed it.
                        if (guest.home.id != anchor.home.id &&
                            HistoryEntry(GossipKind.NightVisitor, anchor, guest.home, At(1f, 5f), seen: true) > 0)
                            visits++;
                    }
                    else if (UnityEngine.Random.value < FriendVisitChance)
                    {
                        // The first friend, in acquaintance order, who is alive and lives
                        // elsewhere.
                        Human friend = null;
                        foreach (var a in c.acquaintances)
                            if (a.with != null && !a.with.isDead && a.with.home != null &&
                                a.with.home.id != c.home.id && a.connections.Contains(Acquaintance.ConnectionType.Friends))
                            { friend = a.with; break; }
                        if (friend != null)
                            HistoryEntry(GossipKind.NightVisitor, c, friend.home, At(1f, 4f), seen: true);
                    }

                    // Coming home late.
                    if (UnityEngine.Random.value < LateBase + LateExtraversion * c.extraversion)
                    {
                        // Between 00:30 and 05:00; UnusualArrival then judges it against the
                        // person's current habits or shift.
                        float arrival = At(2.5f, 7f);
                        if (UnusualArrival(c, HourOf(arrival)))
                            HistoryEntry(GossipKind.LateArrival, c, c.home, arrival, seen: true);
                    }
                }

                // Noise from couples, and their arguments.
                foreach (var addr in CityData.Instance.addressDirectory)
                {
                    // Only homes with at least two inhabitants and a couple among them.
                    if (!IsHome(addr) || addr.inhabitants.Count < 2) continue;
                    if (!HasCouple(addr)) continue;
                    if (UnityEngine.Random.value < HistoryNoiseChance)
                        HistoryEntry(GossipKind.CoupleNoise, null, addr, At(1f, 5f), seen: false);
                    // Example: a couple liking each other 0.2 argue with 0.02 + 0.12 × 0.8 =
                    // 0.116; with no record, 0.5 gives 0.08.
                    if (UnityEngine.Random.value < ArgumentBase + ArgumentDislike * (1f - CoupleLike(addr)))
                        HistoryEntry(GossipKind.Scream, null, addr, At(0f, 4f), seen: false,
                            take: UnityEngine.Random.value < 0.8f ? "argument" : "tv");
                }
            }
            // Freed once seeding ends; HistoryEntry must not run after this.
            _byFloor = null;

            Plugin.Debug($"Cotilleo: inventado el pasado de la ciudad ({HistoryNights} noches): " +
                         $"{RelationState.Rumours.Count - before} rumores, {visits} visitas de amantes vistas");
        }

        /// <summary>
        /// The first inhabitant with a partner acquaintance record decides, clamped to 0 to 1.
        /// </summary>
        private static float CoupleLike(NewAddress addr)
        {
            foreach (var h in addr.inhabitants)
            {
                if (h == null || h.partner == null) continue;
                var acq = AcquaintanceOf(h, h.partner);
                if (acq != null) return Mathf.Clamp01(acq.like);
            }
            // No record for any partner counts as neutral.
            return 0.5f;
        }

        /// <summary>
        /// The witnesses of an invented event: residents of the same floor, and
        /// for noises also of the floors above and below. Capped, like a live
        /// sighting, so a seeded night costs the same whatever the population.
        /// </summary>
        private static int HistoryEntry(GossipKind kind, Human subject, NewAddress addr, float time, bool seen, string take = null)
        {
            // Events timed within half an hour of now, or later, are rejected.
            if (addr == null || addr.building == null || addr.floor == null || time >= Now - 0.5f) return 0;
            int n = 0;
            // Floors below, same and above; only noise and screams carry through ceilings.
            for (int df = -1; df <= 1; df++)
            {
                bool vertical = df != 0;
                if (vertical && kind != GossipKind.CoupleNoise && kind != GossipKind.Scream) continue;
                // A floor with no indexed residents is skipped.
                if (!_byFloor.TryGetValue((addr.building.buildingID, addr.floor.floor + df), out var floor)) continue;
                foreach (var c in floor)
                {
                    // The cap covers all three floors together.
                    if (n >= HistoryMaxWitnesses) return n;
                    // People who live at the address are not witnesses of their own home.
                    if (c.home.id == addr.id) continue;
                    // A subject's partner, paramour or close acquaintance does not report them.
                    if (subject != null && Protects(c, subject)) continue;
                    // An event older than the witness remembers is not seeded for them: a witness
                    // with memory loss keeps only 24 hours.
                    if (Now - time > Memory(c)) continue;

                    // Example: a normal listener above or below a scream gets 0.4 × 1 × 1 × 0.5 =
                    // 0.2.
                    float chance = HistoryWitnessChance * Observant(c) * (seen ? 1f : Hearing(c)) * (vertical ? 0.5f : 1f);
                    if (UnityEngine.Random.value >= chance) continue;

                    // Seen is kept for only 60% of witnesses of a seen event; the rest count as
                    // having heard it.
                    Add(new Rumour
                    {
                        WitnessId = c.humanID,
                        SubjectId = subject != null ? subject.humanID : -1,
                        Kind = kind,
                        Time = time,
                        AddressId = addr.id,
                        Seen = seen && UnityEngine.Random.value < 0.6f,
                        Take = take,
                    });
                    // Counts towards the cap only when a rumour was actually added.
                    n++;
                }
            }
            return n;
        }

        // ───────────────────────────────────────────────────────────────
        // Witnesses of suspicious sightings, grouped by who was seen
        // ───────────────────────────────────────────────────────────────
        public static void DebugMurderWitnesses()
        {
            // First-hand suspicious sightings only, grouped by the person seen.
            var groups = RelationState.Rumours
                .Where(r => r.Kind == GossipKind.Suspicious && r.SourceId < 0)
                .GroupBy(r => r.SubjectId)
                .ToList();

            if (groups.Count == 0)
            {
                IdentityDialog.Notify("Depuración: nadie ha visto un asesinato todavía");
                return;
            }

            var sb = new System.Text.StringBuilder("Testigos de asesinato:");
            var names = new List<string>();
            foreach (var g in groups)
            {
                var killer = HumanById(g.Key);
                sb.Append($"\n  Asesino: {(killer != null ? killer.GetCitizenName() : "?")}");
                // One line per witness, using their latest sighting of that subject.
                foreach (var r in g.GroupBy(x => x.WitnessId).Select(x => x.Last()))
                {
                    var w = HumanById(r.WitnessId);
                    if (w == null) continue;
                    string home = w.home != null
                        ? (w.home.building != null ? w.home.building.name : "?") + ", " + Place(w.home) : "sin casa";
                    string now = w.currentGameLocation != null ? w.currentGameLocation.name : "?";
                    sb.Append($"\n    {w.GetCitizenName()}{(w.isDead ? " (muerto)" : "")} — vive en {home}; " +
                              (w.isDead ? "" : $"ahora en {now}; ") +
                              $"lo vio a las {Clock(r.Time)} en {r.Where ?? "?"}; " +
                              $"{(r.Told ? "ya te lo contó" : "no te lo ha contado")}");
                    // Only living witnesses go into the on-screen notice.
                    if (!w.isDead) names.Add($"{w.GetCitizenName()} ({home})");
                }
            }
            Plugin.Debug(sb.ToString());
            // The notice lists at most four names; the rest stays in the log.
            IdentityDialog.Notify("Testigos: " + string.Join("; ", names.Take(4)) + (names.Count > 4 ? "… (resto en el log)" : ""));
        }

        // ───────────────────────────────────────────────────────────────
        // The long vocabulary: expiry, couples' noise and spreading
        // ───────────────────────────────────────────────────────────────
        public static void Tick()
        {
            // Does nothing before the game has started or while there is no city.
            if (SessionData.Instance == null || !SessionData.Instance.startedGame) return;
            if (CityData.Instance == null) return;

            // Both seedings happen on the first Tick with a city.
            if (!RelationState.HistorySeeded) SeedHistory();
            if (!RelationState.FeudsSeeded) Feuds.Seed();
            Feuds.Tick();

            // Expiry and diary reinterpretation run on every 60th call.
            _expireTimer++;
            if (_expireTimer >= 60f)
            {
                _expireTimer = 0f;
                // Each rumour expires by its witness's memory; a witness no longer found falls
                // back to 96 hours.
                RelationState.Rumours.RemoveAll(r =>
                    Now - r.Time > Memory(HumanById(r.WitnessId)));
                DiaryReinterpretations();
            }

            // Both run every Tick but act at most once per game hour.
            CoupleNoises();
            Spread();
        }

        /// <summary>
        /// The most recently told rumour of this person that has not been
        /// asked about in detail yet.
        /// </summary>
        private static Rumour LastToldUndetailed(Human witness) =>
            (from r in RelationState.Rumours
             where r.WitnessId == witness.humanID && r.Told && !r.Detailed && r.ToldAt >= 0f
             orderby r.ToldAt descending
             select r).FirstOrDefault();

        /// <summary>Whether asking this person for details has any answer.</summary>
        public static bool HasDetails(Citizen cit) => cit != null && (Feuds.HasGrievanceDetails(cit) || LastToldUndetailed(cit) != null);

        /// <summary>
        /// The next layer of detail on whatever this person has told: who,
        /// when and where. Each answer is marked given afterwards. A made-up
        /// rumour gets its author's excuses instead.
        /// </summary>
        public static List<string> Details(Citizen cit, out Human person, out NewAddress place)
        {
            // The outputs start as null and are set only when an answer names a person or a place.
            person = null;
            place = null;
            var lines = new List<string>();
            // Feud grievance details take precedence over any rumour.
            if (Feuds.HasGrievanceDetails(cit))
                return Feuds.GrievanceDetails(cit, out person, out place);

            // The most recently told rumour not yet detailed.
            var r = LastToldUndetailed(cit);
            if (r == null)
            {
                // The "none" line appears when nothing told is waiting for details.
                lines.Add(Texts.Variant("details_none"));
                return lines;
            }

            // Everything about the same subject, or for anonymous rumours the same kind and
            // address, is marked Detailed so it is not asked about again.
            foreach (var o in RelationState.Rumours)
                if (o.WitnessId == cit.humanID &&
                    (o == r || (r.SubjectId >= 0 && o.SubjectId == r.SubjectId) ||
                     (r.SubjectId < 0 && o.Kind == r.Kind && o.AddressId == r.AddressId)))
                    o.Detailed = true;

            // May be null for anonymous rumours.
            var subject = HumanById(r.SubjectId);

            // Their own lie: admit it points at their rival, blame a neighbour, or make up details.
            if (r.FabricatedBy == cit.humanID && r.SourceId < 0)
            {
                var feud = Feuds.Of(cit);
                var rival = feud != null ? Feuds.Rival(feud, cit) : null;
                float roll = UnityEngine.Random.value;
                bool admits = !Has(cit, "Char-Dishonest") && roll < FakeAdmitChance;
                // Admitting points the detective at the rival.
                if (rival != null && admits)
                {
                    person = rival;
                    lines.Add(string.Format(Texts.Variant("details_fake"), rival.GetCitizenName()));
                    return lines;
                }
                // Reuses the roll, so scapegoating happens for rolls below 0.70 that did not lead
                // to an admission.
                var scapegoat = roll < FakeAdmitChance + FakeBlameChance ? Scapegoat(cit, rival) : null;
                if (scapegoat != null)
                {
                    person = scapegoat;
                    // The claimed source makes the scapegoat a target for VerifyTopic, where the
                    // lie can be exposed.
                    r.ClaimedSourceId = scapegoat.humanID;
                    string home = scapegoat.home != null ? string.Format(Texts.Variant("details_src_home"), Place(scapegoat.home)) : "";
                    lines.Add(string.Format(Texts.Variant("details_src"), scapegoat.GetCitizenName(), home));
                    Plugin.Debug($"Detalles: {cit.GetCitizenName()} dice que su bulo se lo contó {scapegoat.GetCitizenName()} (mentira)");
                    return lines;
                }
                // Otherwise the lie is detailed like a real sighting, below.
                Plugin.Debug("Detalles: " + cit.GetCitizenName() + " se inventa los detalles de su bulo");
            }

            // May be null; it is used for the place line.
            var addr = AddressById(r.AddressId);

            // Second hand: who told them.
            if (r.SourceId >= 0)
            {
                // Names the source only if the citizen knows them; otherwise an unknown-source
                // line.
                var source = HumanById(r.SourceId);
                if (source != null && AcquaintanceOf(cit, source) != null)
                {
                    person = source;
                    r.ClaimedSourceId = source.humanID;
                    // A source sharing the citizen's home gets a housemate line, worded by whether
                    // they are in right now.
                    if (source.home != null && cit.home != null && source.home.id == cit.home.id)
                    {
                        var loc = source.currentGameLocation;
                        bool there = loc != null && loc.thisAsAddress != null && loc.thisAsAddress.id == cit.home.id;
                        lines.Add(string.Format(Texts.Variant(there ? "details_src_housemate" : "details_src_housemate_away"), source.GetCitizenName()));
                        return lines;
                    }
                    string home = source.home != null ? string.Format(Texts.Variant("details_src_home"), Place(source.home)) : "";
                    lines.Add(string.Format(Texts.Variant("details_src"), source.GetCitizenName(), home));
                }
                else
                    lines.Add(Texts.Variant("details_src_unknown"));
                // Second-hand answers give only the source, never time or place.
                return lines;
            }

            // Precision 0.3 or more gives an exact clock; below that only the day.
            float precision = Precision(cit);
            var parts = new List<string>();
            string day = DayWord(r.Time);
            parts.Add(precision >= 0.3f
                ? string.Format(Texts.Variant("details_time_exact"), day, Clock(r.Time))
                : string.Format(Texts.Variant("details_time_vague"), day));

            if (subject != null)
            {
                var acq = AcquaintanceOf(cit, subject);
                // Suspicious sightings need a well-known acquaintance to be named; other kinds
                // name any acquaintance.
                if (acq != null && (r.Kind != GossipKind.Suspicious || acq.known >= RecognizeKnown))
                {
                    person = subject;
                    parts.Add(subject.home != null
                        ? string.Format(Texts.Variant("details_who_home"), subject.GetCitizenName(), Place(subject.home))
                        : string.Format(Texts.Variant("details_who"), subject.GetCitizenName()));
                    // For a late arrival the place of interest is the subject's home.
                    if (subject.home != null && r.Kind == GossipKind.LateArrival) place = subject.home;
                }
                else
                    parts.Add(string.Format(Texts.Variant("details_who_unknown"), Description(subject, precision)));

                // Distinct nights of first-hand rumours of the same kind about the subject: three
                // nights give a repeat line with 3.
                int nights = RelationState.Rumours
                    .Where(o => o.WitnessId == cit.humanID && o.SourceId < 0 && o.SubjectId == r.SubjectId && o.Kind == r.Kind)
                    .Select(o => NightIndex(o.Time))
                    .Distinct()
                    .Count();
                if (nights > 1) parts.Add(string.Format(Texts.Variant("details_repeat"), nights));
            }

            // A sighting's stored place text comes before any address.
            if (r.Kind == GossipKind.Suspicious && r.Where != null)
                parts.Add(string.Format(Texts.Variant("details_where"), r.Where));
            else if (addr != null && r.Kind != GossipKind.LateArrival)
            {
                place = addr;
                var names = new List<string>();
                // Names at most two inhabitants besides the subject.
                foreach (var inh in addr.inhabitants)
                    if (inh != null && names.Count < 2 && (subject == null || inh.humanID != subject.humanID))
                        names.Add(inh.GetCitizenName());
                parts.Add(names.Count > 0
                    ? string.Format(Texts.Variant("details_place"), Place(addr), string.Join(Texts.Variant("desc_and"), names))
                    : string.Format(Texts.Variant("details_place_empty"), Place(addr)));
            }

            // All parts form a single line separated by spaces.
            lines.Add(string.Join(" ", parts));
            Plugin.Debug($"Detalles de {cit.GetCitizenName()} sobre {r.Kind}: {lines[0]}");
            return lines;
        }

        /// <summary>A living acquaintance from the liar's own building, other than their rival.</summary>
        private static Human Scapegoat(Human liar, Human rival)
        {
            // The liar's home building, or -1 when they have no home or building.
            int building = liar.home != null && liar.home.building != null ? liar.home.building.buildingID : -1;
            var found = new List<Human>();
            foreach (var acq in liar.acquaintances)
            {
                var h = acq.with;
                if (h == null || h.isDead || h.isPlayer) continue;
                if (rival != null && h.humanID == rival.humanID) continue;
                if (h.home == null || h.home.building == null || h.home.building.buildingID != building) continue;
                found.Add(h);
            }
            // One random candidate from acquaintances who live in that building.
            return found.Count > 0 ? found[UnityEngine.Random.Range(0, found.Count)] : null;
        }

        /// <summary>
        /// The latest rumour somebody else told the detective while naming
        /// this person as their source, not checked yet.
        /// </summary>
        private static Rumour VerifyTopic(Human cit) =>
            (from r in RelationState.Rumours
             where r.Told && r.ClaimedSourceId == cit.humanID && !r.Verified && r.WitnessId != cit.humanID
             orderby r.ToldAt descending
             select r).FirstOrDefault();

        /// <summary>
        /// True while a claim naming this citizen as source is still unchecked.
        /// </summary>
        public static bool CanVerify(Citizen cit) => cit != null && VerifyTopic(cit) != null;

        public static string VerifyOptionText(Citizen cit)
        {
            var topic = cit != null ? VerifyTopic(cit) : null;
            var witness = topic != null ? HumanById(topic.WitnessId) : null;
            // The option names the witness who made the claim; empty when there is nothing to
            // check.
            return witness != null ? string.Format(Texts.Get("opt_verify"), witness.GetCitizenName()) : string.Empty;
        }

        /// <summary>
        /// Asks the claimed source whether they really told the witness. A
        /// denial exposes the slander; a confirmation also gives their own
        /// version of the story.
        /// </summary>
        public static List<string> Verify(Citizen cit)
        {
            var lines = new List<string>();
            var r = VerifyTopic(cit);
            // Nothing pending gives an empty list.
            if (r == null) return lines;

            // Marked before answering so the same claim is checked only once.
            r.Verified = true;
            var witness = HumanById(r.WitnessId);
            string name = witness != null ? witness.GetCitizenName() : "?";
            // The claimed source differs from the real one, as a scapegoat does: the citizen
            // denies it and the slander is exposed.
            if (r.SourceId != cit.humanID)
            {
                lines.Add(string.Format(Texts.Variant("verify_false"), name));
                IdentityDialog.Notify(string.Format(Texts.Get("msg_slander_caught"), name));
                Plugin.Debug($"Verificación: {cit.GetCitizenName()} niega habérselo contado a {name} (bulo)");
                return lines;
            }

            lines.Add(string.Format(Texts.Variant("verify_true"), name));
            // The source's own copy of the same event is told alongside the confirmation and
            // marked Told now.
            var own = RelationState.Rumours.FirstOrDefault(o => o.WitnessId == cit.humanID && o.SameEvent(r));
            if (own != null)
            {
                own.Told = true;
                own.ToldAt = Now;
                lines.Add(Phrase(own, cit));
            }
            Plugin.Debug("Verificación: " + cit.GetCitizenName() + " confirma que se lo contó a " + name);
            return lines;
        }

        // ───────────────────────────────────────────────────────────────
        // Debug helpers
        // ───────────────────────────────────────────────────────────────
        public static void DebugSeed(Human h)
        {
            // Invented events fall between 1 and 10 hours ago.
            float Ago() => Now - UnityEngine.Random.Range(1f, 10f);
            var home = h.home;
            var others = CityData.Instance.citizenDirectory;
            Human Someone()
            {
                // Up to 50 random tries for a living stranger, not protected by this person; null
                // after that.
                for (int i = 0; i < 50; i++)
                {
                    var c = others[UnityEngine.Random.Range(0, others.Count)];
                    if (c != null && !c.isDead && c.humanID != h.humanID && !Protects(h, c)) return c;
                }
                return null;
            }

            // Another home in the same building, on the same floor if possible.
            NewAddress other = null;
            // Finds another home: any home when the person has none, otherwise one in the same
            // building.
            foreach (var a in CityData.Instance.addressDirectory)
                if (IsHome(a) && (home == null || a.id != home.id) &&
                    (home == null || (a.building != null && home.building != null && a.building.buildingID == home.building.buildingID)))
                {
                    other = a;
                    // Stops at the first same-floor home; otherwise the last same-building home
                    // found is kept.
                    if (home == null || (a.floor != null && home.floor != null && a.floor.floor == home.floor.floor)) break;
                }
            // -1 when no other home qualified.
            int addressId = other != null ? other.id : -1;

            var late = Someone();
            // A late arrival is set at the subject's own home when they have one.
            if (late != null) Add(new Rumour { WitnessId = h.humanID, SubjectId = late.humanID, Kind = GossipKind.LateArrival,
                                               Time = Ago(), AddressId = late.home != null ? late.home.id : addressId, Seen = true });
            var visitor = Someone();
            if (visitor != null) Add(new Rumour { WitnessId = h.humanID, SubjectId = visitor.humanID, Kind = GossipKind.NightVisitor,
                                                  Time = Ago(), AddressId = addressId, Seen = true });
            // The scream, gunshot and noise entries need no subject, so they are always added.
            Add(new Rumour { WitnessId = h.humanID, Kind = GossipKind.Scream, Time = Ago(), AddressId = addressId, Take = "strange" });
            Add(new Rumour { WitnessId = h.humanID, Kind = GossipKind.Gunshot, Time = Ago(), Take = "doubt" });
            Add(new Rumour { WitnessId = h.humanID, Kind = GossipKind.CoupleNoise, Time = Ago(), AddressId = addressId });

            var liar = Someone();
            // The suspicious sighting carries a place text only when another home was found.
            if (liar != null) Add(new Rumour { WitnessId = h.humanID, SubjectId = liar.humanID, Kind = GossipKind.Suspicious,
                                               Time = Ago(), Seen = true, Where = other != null ? string.Format(Texts.Variant("place_apartment"), Place(other)) : null,
                                               Running = true });

            IdentityDialog.Notify($"Depuración: {h.GetCitizenName()} tiene cotilleos nuevos de cada tipo");
        }

        public static void DebugDump(Human h)
        {
            var list = RelationState.Rumours.Where(r => r.WitnessId == h.humanID).ToList();
            var sb = new System.Text.StringBuilder($"Cotilleos de {h.GetCitizenName()} ({list.Count}):");
            foreach (var r in list)
            {
                // Shows whether the rumour was told, withheld at a given trust, or never offered.
                string state = r.Told ? "contado" : r.WithheldAtTrust >= 0f ? $"callado (confianza {r.WithheldAtTrust:0.00})" : "sin contar";
                var cit = h.TryCast<Citizen>();
                // ShareChance needs a Citizen; other humans show "?".
                string chance = cit != null ? $"{ShareChance(cit, r):0%}" : "?";
                sb.Append($"\n  [{r.Kind}, {state}, prob. {chance}{(r.SourceId >= 0 ? $", de boca en boca x{r.Hops}" : "")}] " +
                          $"{Phrase(r, h)}");
            }
            Plugin.Debug(sb.ToString());
            IdentityDialog.Notify($"Depuración: {list.Count} cotilleos de {h.GetCitizenName()} volcados al log");
        }

        /// <summary>Removes all late-arrival gossip that was not made up.</summary>
        public static void DebugPurgeLate()
        {
            // Made-up late arrivals are kept.
            int removed = RelationState.Rumours.RemoveAll(r => r.Kind == GossipKind.LateArrival && r.FabricatedBy < 0);
            IdentityDialog.Notify($"Depuración: borradas {removed} llegadas tarde");
        }

        public static void DebugSpread()
        {
            int before = RelationState.Rumours.Count;
            // force skips the once-an-hour gate and leaves the stored hour untouched.
            Spread(force: true);
            IdentityDialog.Notify($"Depuración: {RelationState.Rumours.Count - before} rumores propagados");
        }

        public static void DebugForget(Human h)
        {
            // Removes this person's rumours, then their RelationState entry.
            int removed = RelationState.Rumours.RemoveAll(r => r.WitnessId == h.humanID);
            RelationState.Forget(h);
            IdentityDialog.Notify($"Depuración: {h.GetCitizenName()} lo ha olvidado todo ({removed} cotilleos)");
        }

        /// <summary>
        /// The freshest rumour somebody knows first-hand; if they have none,
        /// one of each kind is seeded for them first.
        /// </summary>
        internal static Rumour AnyRumourOf(Human h)
        {
            // The newest first-hand rumour, found by scanning from the end.
            var rumour = RelationState.Rumours.LastOrDefault(x => x.WitnessId == h.humanID && x.SourceId < 0);
            if (rumour != null)
                return rumour;

            // DebugSeed always adds at least the scream, gunshot and noise entries, so Last finds
            // a rumour.
            DebugSeed(h);
            return RelationState.Rumours.Last(x => x.WitnessId == h.humanID);
        }

        /// <summary>The rumours worth putting in a letter.</summary>
        private static bool Mailworthy(Rumour r)
        {
            // Only stories with something to report go by letter; late arrivals and couples' noise
            // never do.
            switch (r.Kind)
            {
                case GossipKind.NightVisitor: return r.Seen;
                case GossipKind.Scream:       return r.Take == "argument" || r.Take == "strange";
                case GossipKind.Gunshot:      return r.Take == "sure";
                case GossipKind.Suspicious:   return true;
                default:                      return false;
            }
        }

        /// <summary>
        /// Two rumours with the same kind, subject, address and night give the same key.
        /// </summary>
        internal static string EventKey(Rumour r) =>
            $"{(int)r.Kind}:{r.SubjectId}:{r.AddressId}:{NightIndex(r.Time)}";

        // ───────────────────────────────────────────────────────────────
        // Rumours spread — second-hand retelling, once an hour
        // ───────────────────────────────────────────────────────────────
        private static void Spread(bool force = false)
        {
            // One pass per absolute game hour unless forced.
            int hr = Mathf.FloorToInt(Now);
            if (!force)
            {
                if (hr == _lastSpreadHour) return;
                bool first = _lastSpreadHour < 0;
                _lastSpreadHour = hr;
                // The first call after a reset only records the hour.
                if (first) return;
            }

            var added = new List<Rumour>();
            // Iterates a copy and buffers new rumours in added, so this pass never retells what it
            // just created.
            foreach (var r in RelationState.Rumours.ToList())
            {
                // Rumours at the hop limit or older than 48 hours stay with their holder.
                if (r.Hops >= MaxHops || Now - r.Time > SpreadMaxAge) continue;
                var teller = HumanById(r.WitnessId);
                if (teller == null || teller.isDead) continue;
                // Example: an extraversion-0.5 nosy teller passes each rumour on with 0.04 + 0.06
                // + 0.08 = 0.18 per hour.
                float chance = SpreadBase + teller.extraversion * SpreadExtraversion
                             + (Has(teller, "Char-Nosy") ? 0.08f : 0f);
                if (UnityEngine.Random.value >= chance) continue;

                var listener = PickListener(teller, r);
                if (listener == null) continue;
                // A listener who already holds the same event, stored or created this pass, is not
                // told again.
                if (RelationState.Rumours.Any(o => o.WitnessId == listener.humanID && o.SameEvent(r)) ||
                    added.Any(o => o.WitnessId == listener.humanID && o.SameEvent(r))) continue;

                added.Add(Retell(r, teller, listener));

                // Some of it also goes out by letter.
                if (!Mailworthy(r)) continue;
                float mailChance = MailChance + (Has(teller, "Char-Nosy") ? MailChanceNosy : 0f);
                if (UnityEngine.Random.value >= mailChance) continue;
                // Mails.CanGossipMail can still refuse before Mails.GossipMail is called.
                if (!Mails.CanGossipMail(teller, listener, r)) continue;
                Mails.GossipMail(teller, listener, r);
            }
            // Added through Add for the cap; the diary is skipped because SourceId is set.
            foreach (var r in added) Add(r);
            if (added.Count > 0) Plugin.Debug($"Cotilleo: {added.Count} rumores han pasado de boca en boca esta hora");
        }

        /// <summary>
        /// Who hears it: somebody the teller knows well enough, who is neither
        /// the subject of the story nor the one who told it.
        /// </summary>
        private static Human PickListener(Human teller, Rumour r)
        {
            var found = new List<Human>();
            foreach (var acq in teller.acquaintances)
            {
                var h = acq.with;
                if (h == null || h.isPlayer || h.isDead) continue;
                // Acquaintances below known 0.3 are not told.
                if (acq.known < 0.3f) continue;     // knows them, but not well enough
                // The subject of the story and the person it came from are never picked.
                if (h.humanID == r.SubjectId || h.humanID == r.SourceId) continue;
                found.Add(h);
            }
            // One random listener, or null when none qualifies.
            return found.Count > 0 ? found[UnityEngine.Random.Range(0, found.Count)] : null;
        }

        private static Rumour Retell(Rumour r, Human teller, Human listener)
        {
            // Stories grow in the retelling.
            string take = r.Take;
            // A doubtful gunshot becomes certain 40% of the time in each retelling.
            if (r.Kind == GossipKind.Gunshot && take == "doubt" && UnityEngine.Random.value < 0.4f)
                take = "sure";
            // Harmless screams turn strange 30% of the time; arguments and street screams are kept
            // as they are.
            if (r.Kind == GossipKind.Scream && (take == "tv" || take == "intimate") && UnityEngine.Random.value < 0.3f)
                take = "strange";
            // Keeps the event's time, place and details; the listener becomes the witness and the
            // teller the source.
            return new Rumour
            {
                WitnessId = listener.humanID,
                SubjectId = r.SubjectId,
                Kind = r.Kind,
                Time = r.Time,
                AddressId = r.AddressId,
                Seen = false,                       // a second-hand rumour is never first-hand
                Take = take,
                Where = r.Where,
                Running = r.Running,
                Drunk = r.Drunk,
                SourceId = teller.humanID,
                Hops = r.Hops + 1,
                FabricatedBy = r.FabricatedBy,      // a lie retold keeps its author
            };
        }

        /// <summary>
        /// Turns this person's suspicious sightings into rumours, never the
        /// same sighting twice.
        /// </summary>
        private static void CollectSightings(Citizen cit)
        {
            // An active murderer collects no sightings, so they never tell what they saw.
            if (cit.lastSightings == null) return;
            if (IdentityDialog.IsActiveMurderer(cit)) return;
            foreach (var kv in cit.lastSightings)
            {
                var who = kv.Key;
                var sighting = kv.Value;
                if (who == null || sighting == null || who.isPlayer || who.humanID == cit.humanID) continue;
                // Only sightings marked poi count; phone and sound sightings are skipped.
                if (!sighting.poi || sighting.phone || sighting.sound != 0) continue;
                // Sightings older than ExpireHours are ignored.
                if (Now - sighting.time > ExpireHours) continue;
                // A rumour of the same subject within 6 hours of this sighting means it is already
                // stored.
                if (RelationState.Rumours.Any(r => r.WitnessId == cit.humanID && r.Kind == GossipKind.Suspicious &&
                    r.SubjectId == who.humanID && Mathf.Abs(r.Time - sighting.time) < SameSightingHours)) continue;

                // Time is the sighting's time, not now, so expiry and the when wording refer to
                // the sighting.
                Add(new Rumour
                {
                    WitnessId = cit.humanID,
                    SubjectId = who.humanID,
                    Kind = GossipKind.Suspicious,
                    Time = sighting.time,
                    Seen = true,
                    Where = SightingPlace(sighting),
                    Running = sighting.run,
                    Drunk = sighting.drunk,
                });
                Plugin.Debug($"Cotilleo: {cit.GetCitizenName()} vio a {who.GetCitizenName()} en pleno asesinato " +
                             $"({SessionData.Instance.TimeString(sighting.time)})");
            }
        }

        private static string SightingPlace(Human.Sighting sighting)
        {
            // A node missing from the map gives no place; the phrase then uses its no-place
            // variant.
            if (!PathFinder.Instance.nodeMap.TryGetValue(sighting.node, out NewNode node)) return null;
            var loc = node.gameLocation;
            if (loc == null) return null;
            // Residences use the apartment wording with their address; anything else uses the
            // location name.
            if (loc.thisAsAddress != null && loc.thisAsAddress.residence != null)
                return string.Format(Texts.Variant("place_apartment"), Place(loc.thisAsAddress));
            return loc.name;
        }

        private static string Description(Human h, float conscientiousness)
        {
            var d = h.descriptors;
            // Height and build are always candidates; hair adds style and colour, or a bald line
            // instead.
            var parts = new List<string>
            {
                Strings.Get("descriptors", d.height.ToString()),
                Strings.Get("descriptors", d.build.ToString()),
            };
            if (d.hairType == Descriptors.HairStyle.Bald)
                parts.Add(Texts.Variant("desc_bald"));
            else
            {
                parts.Add(Strings.Get("descriptors", d.hairType.ToString()));
                parts.Add(Strings.Get("descriptors", d.hairColourCategory.ToString()));
            }
            // Glasses (short- or far-sighted) and beards are added as extra candidate details.
            foreach (var t in h.characterTraits)
            {
                if (t == null || t.trait == null) continue;
                // Glasses and beards are what a witness remembers.
                if (t.trait.name == "Affliction-ShortSighted" || t.trait.name == "Affliction-FarSighted")
                    parts.Add(Texts.Variant("desc_glasses"));
                if (t.trait.name == "Quirk-FacialHair")
                    parts.Add(Texts.Variant("desc_beard"));
            }

            // The more conscientious the witness, the more details; the choice
            // is seeded, so the same witness describes the same person the same way.
            int detail = conscientiousness >= 0.6f ? parts.Count : conscientiousness >= 0.3f ? 2 : 1;
            // Seeded from the subject and rounded conscientiousness: humanID 10 at 0.5 gives 310 +
            // 500 = 810, so the pick is repeatable.
            var rng = new System.Random(h.humanID * 31 + Mathf.RoundToInt(conscientiousness * 1000f));
            // The candidates are shuffled by the seeded generator and the first few kept.
            var picked = parts.OrderBy(_ => rng.Next()).Take(detail).ToList();

            // Three details read "a, b" then desc_and then "c"; a single detail stands alone.
            string joined = picked.Count == 1 ? picked[0] :
                string.Join(", ", picked.Take(picked.Count - 1)) + Texts.Variant("desc_and") + picked[picked.Count - 1];
            // The noun follows the subject's gender, with a neutral word for anyone else.
            string pronoun = Texts.Variant(h.gender == Human.Gender.Female ? "desc_woman" : h.gender == Human.Gender.Male ? "desc_man" : "desc_person");
            return string.Format(Texts.Variant("desc_format"), pronoun, joined);
        }

        // ───────────────────────────────────────────────────────────────
        // What somebody tells the detective they heard
        // ───────────────────────────────────────────────────────────────
        /// <summary>How interesting a piece of gossip is: the most interesting is told first.</summary>
        internal static int Priority(Rumour r)
        {
            // Tell sorts untold rumours by this, highest first.
            switch (r.Kind)
            {
                case GossipKind.Suspicious:   return 5;     // somebody may have seen the murderer
                case GossipKind.Gunshot:      return 4;
                // A strange scream ranks with gunshots; other screams rank with visitors.
                case GossipKind.Scream:       return r.Take == "strange" ? 4 : 3;
                case GossipKind.NightVisitor: return 3;
                case GossipKind.LateArrival:  return 2;
                default:                      return 1;
            }
        }

        /// <summary>
        /// Negative ids return null without a lookup.
        /// </summary>
        internal static Human HumanById(int id) =>
            id >= 0 && CityData.Instance.citizenDictionary.TryGetValue(id, out Human h) ? h : null;

        internal static NewAddress AddressById(int id) =>
            id >= 0 && CityData.Instance.addressDictionary.TryGetValue(id, out NewAddress a) ? a : null;

        /// <summary>
        /// Addresses without a residence read as "?".
        /// </summary>
        internal static string Place(NewAddress a) =>
            a != null && a.residence != null ? a.residence.GetResidenceString() : "?";

        /// <summary>How many rumours this person carries, and how many they have not told yet.</summary>
        public static int CountFor(Human witness, out int untold)
        {
            untold = 0;
            int total = 0;
            foreach (var r in RelationState.Rumours)
                if (r.WitnessId == witness.humanID) { total++; if (!r.Told) untold++; }
            return total;
        }

        /// <summary>Secrets: visitors, shots, suspicious sightings and strange screams.</summary>
        private static bool Sensitive(Rumour r)
        {
            // Visitors, gunshots and sightings are always secrets; screams only when strange or
            // from the street.
            switch (r.Kind)
            {
                case GossipKind.NightVisitor:
                case GossipKind.Gunshot:
                case GossipKind.Suspicious:
                    return true;
                case GossipKind.Scream:
                    return r.Take == "strange" || r.Take == "street";
                default:
                    return false;
            }
        }

        /// <summary>
        /// Whether this person will tell the detective this rumour: their trust
        /// in the detective, how outgoing they are, their opinion of the
        /// detective, and whether the rumour is a secret.
        /// </summary>
        public static float ShareChance(Citizen cit, Rumour r)
        {
            // Example: trust 0.8, extraversion 0.2, opinion 0.5, sensitive: 0.45 + 0.36 + 0.03 +
            // 0.3 − 0.2 = 0.94.
            var state = RelationState.Get(cit);
            float chance = ShareBase + (state.Trust - 0.5f) * ShareTrust
                         + cit.extraversion * ShareExtraversion;
            if (state.KnowsDetective) chance += Detective.Opinion(cit) * ShareOpinion;
            chance += Sensitive(r) ? ShareSensitive : ShareTrivial;
            if (!Sensitive(r) && Has(cit, "Char-Nosy")) chance += 0.1f;   // gossip-mongers share trivia freely
            // The liar pushes their own invention forward.
            if (r.FabricatedBy == cit.humanID) chance += 0.35f;                       // a made-up rumour is meant to be told
            // Clamped, so no rumour is ever certain or impossible to share.
            return Mathf.Clamp(chance, 0.05f, 0.95f);
        }

        public static List<string> Tell(Citizen cit)
        {
            var lines = new List<string>();

            var state = RelationState.Get(cit);
            // Trust below the threshold ends the conversation before grievances or rumours.
            if (state.Trust < MinTellTrust)
            {
                lines.Add(Texts.Variant("gossip_distrust"));
                return lines;
            }

            // A grievance comes before any rumour.
            string grievance = Feuds.Grievance(cit);
            // A grievance line fills the single slot, so no rumour follows it.
            if (grievance != null) lines.Add(grievance);

            // Stored sightings are turned into rumours first so they can be told now.
            CollectSightings(cit);

            // Rumours about people the citizen protects are never offered.
            var list = RelationState.Rumours.Where(r => r.WitnessId == cit.humanID &&
                            !Protects(cit, HumanById(r.SubjectId))).ToList();

            // Never about the same person twice.
            var toldSubjects = new HashSet<int>(list.Where(r => r.Told && r.SubjectId >= 0).Select(r => r.SubjectId));
            // Untold rumours, most interesting first, then fewer hops, then newest.
            var untold = list.Where(r => !r.Told && (r.SubjectId < 0 || !toldSubjects.Contains(r.SubjectId)))
                .OrderByDescending(Priority).ThenBy(r => r.Hops).ThenByDescending(r => r.Time).ToList();

            int withheld = 0;
            foreach (var r in untold)
            {
                // Stops as soon as the slot is filled.
                if (lines.Count >= MaxToldPerAsk) break;

                // Withheld before, and trust hasn't risen enough since to re-decide.
                if (r.WithheldAtTrust >= 0f && state.Trust < r.WithheldAtTrust + ReconsiderTrust)
                { withheld++; continue; }

                // Each remaining rumour gets its own roll.
                float chance = ShareChance(cit, r);
                if (UnityEngine.Random.value >= chance)
                {
                    // The trust at refusal is kept so Tell waits for it to rise by
                    // ReconsiderTrust.
                    r.WithheldAtTrust = state.Trust;
                    withheld++;
                    Plugin.Debug($"Cotilleo callado por {cit.GetCitizenName()} ({r.Kind}, probabilidad {chance:0%})");
                    continue;
                }

                // ToldAt lets Details find this as the most recent told rumour.
                r.Told = true;
                r.ToldAt = Now;
                // Everything about the same subject, or the same event, is one conversation.
                foreach (var o in list)
                    if (!o.Told && (r.SubjectId >= 0 && o.SubjectId == r.SubjectId ||
                        (r.SubjectId < 0 && o.SubjectId < 0 && o.Kind == r.Kind && o.AddressId == r.AddressId && Mathf.Abs(o.Time - r.Time) < 3f)))
                        o.Told = true;
                // Only the chosen rumour is phrased; the related ones are silently marked told.
                lines.Add(Phrase(r, cit));
                Plugin.Debug($"Cotilleo contado por {cit.GetCitizenName()} (probabilidad {chance:0%}): {lines[lines.Count - 1]}");
            }

            // Something was said, so no filler line.
            if (lines.Count > 0) return lines;

            // Withholding gives an evasive or a plain answer at even odds; otherwise nothing new,
            // or nothing at all.
            if (withheld > 0) lines.Add(Texts.Variant(UnityEngine.Random.value < 0.5f ? "gossip_evasive" : "gossip_nothing"));
            else lines.Add(Texts.Variant(list.Count > 0 ? "gossip_nothing_new" : "gossip_nothing"));
            return lines;
        }

        /// <summary>The full sentence for a rumour, as the witness tells it.</summary>
        internal static string Phrase(Rumour r, Human witness, string whenOverride = null)
        {
            var subject = HumanById(r.SubjectId);
            var addr = AddressById(r.AddressId);
            string place = Place(addr);

            // Second-hand rumours are phrased as hearsay naming where they came from.
            if (r.SourceId >= 0)
                return SecondHandPhrase(r, witness, subject, addr, place);

            // whenOverride replaces the precision-based time wording.
            string when = whenOverride ?? When(r.Time, Precision(witness));

            // Sightings with a known subject have their own wording.
            if (r.Kind == GossipKind.Suspicious && subject != null)
                return SuspiciousPhrase(r, witness, subject, when);

            // Named only if the witness knows the subject; otherwise a man or a woman.
            string who = WhoFor(witness, subject);
            // Screams and gunshots build the key from the take, so a strange scream reads
            // "gossip_scream_strange".
            string key = r.Kind switch
            {
                GossipKind.LateArrival  => r.Seen ? "gossip_late_seen"    : "gossip_late_heard",
                GossipKind.NightVisitor => r.Seen ? "gossip_visitor_seen" : "gossip_visitor_heard",
                GossipKind.Scream       => "gossip_scream_" + r.Take,
                GossipKind.Gunshot      => "gossip_gunshot_" + r.Take,
                _                       => "gossip_noise",
            };
            // The victim line is added when someone linked has been found dead.
            return Fill(Texts.Variant(key), when, who, place) + Reinterpretation(r, addr, subject);
        }

        /// <summary>
        /// Formats a template with the time as its first argument, lowercasing
        /// the time when it doesn't open the sentence, and capitalises the result.
        /// </summary>
        private static string Fill(string template, string when, params string[] rest)
        {
            // The time is lowercased unless the template opens with it; when must not be empty.
            if (!template.StartsWith("{0}"))
                when = when.Substring(0, 1).ToLower() + when.Substring(1);
            // The time becomes argument 0 and the other strings follow in order.
            return Cap(string.Format(template, new object[] { when }.Concat(rest).ToArray()));
        }

        /// <summary>
        /// Only the first character changes.
        /// </summary>
        private static string Cap(string s) =>
            string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);

        /// <summary>
        /// Only the name of a person this witness actually knows; anyone else
        /// is "a man" or "a woman".
        /// </summary>
        private static string WhoFor(Human witness, Human subject) =>
            subject == null || AcquaintanceOf(witness, subject) == null
                ? Texts.Variant(subject?.gender == Human.Gender.Female ? "gossip_a_woman" : "gossip_a_man")
                : subject.GetCitizenName();

        /// <summary>
        /// What the rumour turned out to mean, once someone linked to it has
        /// been found dead.
        /// </summary>
        private static string Reinterpretation(Rumour r, NewAddress addr, Human subject)
        {
            // Empty text when nobody linked is found dead.
            var victim = VictimLinkedTo(r, addr, subject);
            return victim == null
                ? string.Empty
                : " " + string.Format(Texts.Variant(victim.gender == Human.Gender.Female ? "gossip_reinterpret_f" : "gossip_reinterpret"), victim.GetCitizenName());
        }

        /// <summary>
        /// Somebody else's story, passed on by somebody who isn't the one who
        /// saw it.
        /// </summary>
        private static string SecondHandPhrase(Rumour r, Human witness, Human subject, NewAddress addr, string place)
        {
            var source = HumanById(r.SourceId);
            // The source is named only when the witness knows them.
            string who = source != null && AcquaintanceOf(witness, source) != null
                ? source.GetCitizenName()
                : Texts.Variant(source?.gender == Human.Gender.Female ? "gossip_src_woman" : "gossip_src_man");

            // Hearsay always gives vague time, as with precision 0.
            string when = When(r.Time, 0f);
            when = when[0].ToString().ToLower() + when.Substring(1);

            // A sighting is retold with a description of the person seen.
            string described = r.Kind == GossipKind.Suspicious
                ? (subject != null ? Description(subject, 0f) : Texts.Variant("desc_person"))
                : WhoFor(witness, subject);

            string key = r.Kind switch
            {
                GossipKind.LateArrival  => "gossip2_late",
                GossipKind.NightVisitor => "gossip2_visitor",
                GossipKind.Scream       => r.Take == "intimate" ? "gossip2_scream_intimate" : r.Take == "street" ? "gossip2_scream_street" : "gossip2_scream",
                GossipKind.Gunshot      => r.Take == "sure" ? "gossip2_gunshot_sure" : "gossip2_gunshot_doubt",
                GossipKind.Suspicious   => r.Where != null ? "gossip2_suspicious" : "gossip2_suspicious_noplace",
                _                       => "gossip2_noise",
            };
            // Arguments are teller, time, who and place; sightings pass their stored place text
            // instead of the address.
            return Cap(string.Format(Texts.Variant(key), who, when, described, r.Kind == GossipKind.Suspicious ? r.Where : place)) +
                   Reinterpretation(r, addr, subject);
        }

        private static string SuspiciousPhrase(Rumour r, Human witness, Human subject, string when)
        {
            var acq = AcquaintanceOf(witness, subject);
            // Named only when the witness knows them at least RecognizeKnown; otherwise described.
            string who = acq != null && acq.known >= RecognizeKnown ? subject.GetCitizenName() : Description(subject, Precision(witness));
            string intro = r.Where != null
                ? Fill(Texts.Variant("gossip_suspicious"), when, who, r.Where)
                : Fill(Texts.Variant("gossip_suspicious_noplace"), when, who);
            // Running comes first, then drunk, then a general bad-look line.
            return intro + " " + (r.Running ? Texts.Variant("gossip_suspicious_running")
                : r.Drunk ? Texts.Variant(subject.gender == Human.Gender.Female ? "gossip_suspicious_drunk_f" : "gossip_suspicious_drunk")
                          : Texts.Variant("gossip_suspicious_bad"));
        }

        /// <summary>
        /// Whose death this rumour turned out to be about: the person named in
        /// a scream or gunshot if they were found dead around then, or whoever
        /// of the address's inhabitants was. Null when nobody has been found.
        /// </summary>
        private static Human VictimLinkedTo(Rumour r, NewAddress addr, Human subject)
        {
            // A named subject counts only for screams and gunshots; other kinds fall back to the
            // address's inhabitants.
            bool namedDead = subject != null && IsFoundDead(subject, r.Time) && r.Kind is GossipKind.Scream or GossipKind.Gunshot;
            if (namedDead) return subject;

            if (addr == null) return null;
            // The first inhabitant found dead in the window is returned.
            foreach (var inh in addr.inhabitants)
                if (inh != null && IsFoundDead(inh, r.Time)) return inh;
            return null;
        }

        /// <summary>
        /// The death must be reported and fall between 1 hour before and 4 hours after the rumour's
        /// time.
        /// </summary>
        private static bool IsFoundDead(Human h, float time) =>
            h.isDead && h.death != null && h.death.reported &&
            h.death.time >= time - 1f && h.death.time <= time + 4f;

        private static string DayKey(float time)
        {
            // Between 20:00 and 07:00 the day word follows NightIndex, so 22:00 yesterday asked
            // about at 10:00 today is last night: for the asker the night ends at 07:00, five
            // hours before NightIndex turns. Daytime uses calendar days.
            if (Between(HourOf(time), 20f, 7f))
            {
                // Five hours are added to now so the night ends at 07:00 for the asker; 2 nights
                // back is the night before, more is "days".
                int nights = NightIndex(Now + 5f) - NightIndex(time);
                if (nights > 0)
                {
                    switch (nights)
                    {
                        case 2: return "when_nightbefore";
                        case 1: return "when_lastnight";
                        default: return "when_days";
                    }
                }
                // Still the same night: recent within 3 hours, otherwise tonight.
                return Now - time < 3f ? "when_recent" : "when_tonight";
            }
            // Calendar days by midnight; 1 is yesterday, more is "days".
            int days = Mathf.FloorToInt(Now / 24f) - Mathf.FloorToInt(time / 24f);
            if (days > 0)
            {
                switch (days)
                {
                    case 1: return "when_yesterday";
                    default: return "when_days";
                }
            }
            // Same calendar day: recent within 3 hours, otherwise today.
            return Now - time < 3f ? "when_recent" : "when_today";
        }

        internal static string DayWord(float time)
        {
            string w = Texts.Variant(DayKey(time));
            // Lowercased for use mid-sentence; the text must not be empty.
            return w[0].ToString().ToLower() + w.Substring(1);
        }

        private static string When(float time, float conscientiousness)
        {
            // Three precision bands choose exact, approximate or vague time.
            float hour = HourOf(time);
            string day = DayKey(time);
            string part;
            if (conscientiousness >= 0.6f)
            {
                // Five-minute rounding: 13.3 h gives 800 minutes, hour 1 and 20 minutes, using the
                // singular template.
                int q = Mathf.RoundToInt(hour * 12f) * 5;
                int h = Hour12(q / 60);
                part = string.Format(Texts.Variant(h == 1 ? "time_exact_one" : "time_exact"), h, q % 60);
            }
            else if (conscientiousness >= 0.3f)
            {
                // Rounded to the hour: 12.6 becomes 13, then 1 on a 12-hour clock.
                int h = Hour12(Mathf.RoundToInt(hour));
                part = string.Format(Texts.Variant(h == 1 ? "time_about_one" : "time_about"), h);
            }
            else
                part = Texts.Variant(hour >= 22f || hour < 1f ? "time_vague_late" :
                       hour < 5f  ? "time_vague_small" :
                       hour < 8f  ? "time_vague_dawn" :
                       hour < 14f ? "time_vague_morning" :
                       hour < 20f ? "time_vague_afternoon" :
                                    "time_vague_evening");
            // Day word, time part and a trailing comma.
            return Texts.Variant(day) + ", " + part + ",";
        }

        private static int Hour12(int h)
        {
            // 0 and 12 become 12, 13 becomes 1.
            h %= 12;
            return h == 0 ? 12 : h;
        }

        // ───────────────────────────────────────────────────────────────
        // State
        // ───────────────────────────────────────────────────────────────
        // The last address id each person was at.
        private static readonly Dictionary<int, int> _lastAddress = new();
        // (person, address, night) entries already witnessed.
        private static readonly HashSet<(int, int, int)> _seenEntries = new();
        // When each hearer last reported each kind of sound.
        private static readonly Dictionary<(int, GossipKind), float> _lastHeard = new();
        /// <summary>
        /// -1 means CoupleNoises has not run since the last reset.
        /// </summary>
        private static int _lastNoiseHour = -1;
        /// <summary>
        /// -1 means Spread has not run since the last reset.
        /// </summary>
        private static int _lastSpreadHour = -1;

        // When a witness last recorded a suspicious sighting of a person.
        private static readonly Dictionary<(int, int), float> _lastSuspicious = new();

        // Diary lines written per writer per night.
        private static readonly Dictionary<(int, int), int> _diaryCount = new();

        /// <summary>
        /// Runs after every room change of a human; errors are logged so the game's own handler is
        /// not disturbed.
        /// </summary>
        [HarmonyPatch(typeof(Human), nameof(Human.OnRoomChange))]
        private static class RoomChangePatch
        {
            private static void Postfix(Human __instance)
            {
                try { OnRoomChange(__instance); }
                catch (Exception e) { Plugin.Logger.LogError("Error en cotilleos (cambio de habitación): " + e); }
            }
        }

        /// <summary>
        /// Runs after an AI hears an illegal sound; the investigate node and target are passed on.
        /// </summary>
        [HarmonyPatch(typeof(NewAIController), nameof(NewAIController.HearIllegal))]
        private static class HearPatch
        {
            private static void Postfix(NewAIController __instance, AudioEvent audioEvent, NewNode newInvestigateNode, Actor newTarget)
            {
                try { OnHear(__instance.human, audioEvent, newInvestigateNode, newTarget); }
                catch (Exception e) { Plugin.Logger.LogError("Error en cotilleos (sonido): " + e); }
            }
        }


        /// <summary>
        /// Turns sightings marked poi into suspicious rumours as they are recorded.
        /// </summary>
        [HarmonyPatch(typeof(Human), nameof(Human.UpdateLastSighting))]
        private static class SightingPatch
        {
            private static void Postfix(Human __instance, Human citizen, bool phoneCall, int isSound)
            {
                try
                {
                    // Phone calls, sounds, players and anything before the game starts are
                    // ignored.
                    if (phoneCall || isSound != 0 || __instance == null || citizen == null ||
                        __instance.isPlayer || citizen.isPlayer || SessionData.Instance == null ||
                        !SessionData.Instance.startedGame) return;

                    // The sighting just stored must exist and be marked poi.
                    if (!__instance.lastSightings.TryGetValue(citizen, out var s) || s == null || !s.poi) return;

                    var key = (__instance.humanID, citizen.humanID);
                    // One rumour per witness and subject per 6 hours; the time is stored before
                    // the murderer check.
                    if (_lastSuspicious.TryGetValue(key, out float before) && Now - before < SameSightingHours) return;
                    _lastSuspicious[key] = Now;

                    // An active murderer does not report what they saw.
                    if (IdentityDialog.IsActiveMurderer(__instance)) return;

                    // Time comes from the sighting itself, with its place, running and drunk
                    // flags.
                    Add(new Rumour { WitnessId = __instance.humanID, SubjectId = citizen.humanID, Kind = GossipKind.Suspicious,
                                     Time = s.time, Seen = true, Where = SightingPlace(s), Running = s.run, Drunk = s.drunk });
                    Plugin.Debug($"Cotilleo: {__instance.GetCitizenName()} ha visto a {citizen.GetCitizenName()} en pleno asesinato");
                }
                catch (Exception e) { Plugin.Logger.LogError("Error en cotilleos (avistamiento): " + e); }
            }
        }
    }
}

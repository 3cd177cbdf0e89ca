using System;
using System.Collections.Generic;
using static StatusController;

namespace SodRelaciones
{
    /// <summary>
    /// What the citizen knows of who the detective is.
    /// </summary>
    public enum IdentityGiven { Unknown, RealName, Alias, Refused }

    /// <summary>
    /// What a rumour is about. Stored as its number in the sidecar.
    /// </summary>
    public enum GossipKind { Scream, Gunshot, CoupleNoise, NightVisitor, LateArrival, Suspicious }

    public class Alias
    {
        public string Name { get; set; }
        public bool FakeId { get; set; }
        public bool Burned { get; set; }
    }

    public class CitizenRecord
    {
        /// <summary>
        /// Police compares this against 0.4 when deciding whether a citizen calls in a wanted
        /// player.
        /// </summary>
        public float Trust { get; set; }
        public IdentityGiven Identity { get; set; }
        public string AliasName { get; set; }
        public bool CaughtLying { get; set; }
        public bool Suspicious { get; set; }
        public bool KnowsDetective { get; set; }
        public string Motive { get; set; }
        public float MotiveTime { get; set; }
        /// <summary>
        /// -1 means there is no target.
        /// </summary>
        public int MotiveTarget { get; set; } = -1;
        public string SawCrimeAddress { get; set; }
        public HashSet<string> Confronted { get; set; } = new HashSet<string>();
        public List<CrimeType> SawCrimes { get; set; } = new List<CrimeType>();
        /// <summary>
        /// Starts at -999 so that any elapsed-time check passes before the first witnessing.
        /// </summary>
        public float LastWitnessTime { get; set; } = -999f;
        public bool RecognitionDone { get; set; }
    }

    public class Report
    {
        public int WitnessId { get; set; }
        public string WitnessName { get; set; }
        public List<CrimeType> Crimes { get; set; } = new List<CrimeType>();
        public List<string> ExtraCrimes { get; set; } = new List<string>();
        public string Address { get; set; }
        public int AddressId { get; set; } = -1;
        public float WitnessedAt { get; set; }
        public float FileAt { get; set; }
        public bool Filed { get; set; }
        public bool Cancelled { get; set; }
        public int Fine { get; set; }
        public int StolenValue { get; set; }
        public bool Serious { get; set; }
        public bool Surcharged { get; set; }
        /// <summary>
        /// A partial collection on arrest moves this to gameTime + GraceHours for every filed,
        /// unpaid report.
        /// </summary>
        public float DueAt { get; set; }
        public bool Paid { get; set; }
    }

    public class Rumour
    {
        public int WitnessId { get; set; }
        public GossipKind Kind { get; set; }
        public int SubjectId { get; set; } = -1;     // who it is about, -1 if no one in particular
        public int AddressId { get; set; } = -1;     // where it happened, -1 if no place
        public int SourceId { get; set; } = -1;      // who told the witness; -1 if first hand
        public float WithheldAtTrust { get; set; } = -1f;   // trust over which the witness didn't tell
        public float Time { get; set; }              // when it happened, for recency comparisons
        public bool Seen { get; set; }               // first hand
        public string Take { get; set; }             // colour the witness added
        public bool Told { get; set; }               // already led to an answer (player or NPC)
        public string Where { get; set; }            // place named at the time, for display
        public bool Running { get; set; }            // the subject fled the scene afterwards
        public float ToldAt { get; set; } = -1f;     // when the investigator learned it (set on a player ask)
        public bool Drunk { get; set; }              // witness was drunk at the time: a garbled account
        public int Hops { get; set; }                // chain distance from an eyewitness (0 = first hand)
        public int FabricatedBy { get; set; } = -1;  // a drunk witness invented it from someone else's story
        public int ClaimedSourceId { get; set; } = -1; // for a drunk confabulation: who they attribute it to
        public bool Detailed { get; set; }           // the teller gave more detail on a second ask
        public bool Verified { get; set; }           // witnessed independently and found to match
        public bool DiaryLinked { get; set; }        // the witness has a diary entry about this event
        /// <summary>
        /// The ids must match exactly (including -1) and the times must differ by less than 0.05.
        /// For example, 10.00 and 10.04 count as the same event.
        /// </summary>
        public bool SameEvent(Rumour o) =>
            Kind == o.Kind && SubjectId == o.SubjectId && AddressId == o.AddressId &&
            Math.Abs(Time - o.Time) < 0.05f;
    }

    public class Arrival
    {
        public int Night { get; set; }
        public float Hour { get; set; }
    }

    public class Feud
    {
        public int AId { get; set; }
        public int BId { get; set; }
        public string Kind { get; set; } = "neighbour";
        public string Cause { get; set; }
        public bool Murderous { get; set; }
        public float Since { get; set; }
        /// <summary>
        /// Starts at -999 so the first feud mail is never held back by elapsed time.
        /// </summary>
        public float LastMail { get; set; } = -999f;
        public bool ToldByA { get; set; }   // A has told someone about B
        public bool ToldByB { get; set; }
        public bool DetailedByA { get; set; }
        public bool DetailedByB { get; set; }
    }

    public class Mail
    {
        public int Id { get; set; }
        public int FromId { get; set; }
        public int ToId { get; set; }
        public float Time { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// This is null for diary entries and keyless gossip. CanGossipMail ignores such mails, and
        /// DebugPurgeOldGossip removes the keyless mails that are not diary entries.
        /// </summary>
        public string EventKey { get; set; }   // gossip origin, for "already mailed about this"
    }
}

/*
 * Turns gossip, feud and diary texts into mails that the game's own mail system can show. Create
 * stores each mail in RelationState.Mails, trimming the oldest, and then calls Build. Build
 * registers two DDS blocks (subject and body), a message made of those blocks, and a one-message
 * tree. It then adds a thread to the sender's and recipient's thread lists and injects the texts
 * into the dds.blocks string table. Tick retries mails that have not been built yet and re-injects
 * texts once a subject key is missing from that table. _built keeps each mail to a single build
 * attempt, and Reset clears both caches and the timer.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppSystem.IO;
using StateSaveData;
using UnityEngine;
using static DDSSaveClasses;

namespace SodRelaciones
{
    /// <summary>
    /// Mails and diary entries through the game's own mail system. The game renders a DDS
    /// message from its text table: we register the text under dds.blocks (the same table the
    /// DDS strings are loaded into), write a DDSMessageSave and a one-message threadless tree,
    /// and append a MessageThreadSave to the human's threads.
    /// </summary>
    public static class Mails
    {
        /// <summary>
        /// Every id and text key comes from this prefix, the mail id and a distinct suffix, so
        /// TreeId(m) gives the same string when threads are later purged.
        /// </summary>
        private const string IdPrefix = "sodrel_mail_";
        /// <summary>
        /// Create trims RelationState.Mails to this many, dropping entries from the front, which
        /// holds the oldest.
        /// </summary>
        private const int MaxMails = 600;

        /// <summary>
        /// Ids of mails whose Build either finished or threw; Tick skips them, and
        /// DebugPurgeOldGossip removes ids it purges.
        /// </summary>
        private static readonly HashSet<int> _built = new HashSet<int>();
        /// <summary>
        /// Message id to body text, filled by InjectTexts and read through TryBody.
        /// </summary>
        private static readonly Dictionary<string, string> _bodies = new Dictionary<string, string>();
        /// <summary>
        /// Counts Tick calls, not seconds: it goes up by one per call and Tick works on every fifth
        /// call.
        /// </summary>
        private static float _timer;

        public static void Reset() { _built.Clear(); _bodies.Clear(); _timer = 0f; }

        private static string MsgId(Mail m) => IdPrefix + m.Id;
        private static string TreeId(Mail m) => IdPrefix + m.Id + "_t";
        private static string InstanceId(Mail m) => IdPrefix + m.Id + "_i";
        private static string SubjectKey(Mail m) => IdPrefix + m.Id + "_s";
        private static string BodyKey(Mail m) => IdPrefix + m.Id + "_b";
        /// <summary>
        /// Used as hours in this file: Now / 24 gives a day number, and 24 is the one-day window in
        /// CanGossipMail.
        /// </summary>
        private static float Now => SessionData.Instance.gameTime;

        // Variants are picked by index and added as plain strings: the text system shuffles
        // $1/$2 references, which would swap the version with the closing line.
        private static string Pick(string keyPrefix, int count)
            => Texts.Get(keyPrefix + UnityEngine.Random.Range(0, count));

        // ---- Public mail creation -----------------------------------------

        public static void GossipMail(Human from, Human to, Rumour r)
        {
            // Format slots: {0} recipient's first name, {1} the gossip phrase, {2} one of three
            // closing lines, {3} sender's first name.
            string body = string.Format(Texts.Get("mail_body"), to.GetFirstName(),
                Gossip.Phrase(r, from, null), Pick("mail_close_", 3), from.GetFirstName());
            Mail m = Create(from, to, Pick("mail_subject_", 3), body);
            // Set after Create, so the mail is already built; CanGossipMail compares this key
            // against later gossip.
            m.EventKey = Gossip.EventKey(r);
        }

        public static void FeudMail(Human from, Human to, string cause)
        {
            string body = string.Format(Texts.Variant("feud_mail_" + cause), to.GetFirstName(), from.GetFirstName());
            Mail m = Create(from, to, Texts.Variant("feud_subject"), body);
            // The key holds the day number: sender 12, recipient 34, Now = 50 gives
            // "feud:12:34:2".
            m.EventKey = "feud:" + from.humanID + ":" + to.humanID + ":" + Mathf.FloorToInt(Now / 24f);
        }

        /// <summary>
        /// Returns false if a keyed mail has the same event key and shares the sender or the
        /// recipient, or if the recipient got any keyed mail less than 24 hours ago. For example, a
        /// keyed mail to them at 100 with Now at 110 differs by 10, so the result is false. Mails
        /// without a key, such as diary entries, never block.
        /// </summary>
        public static bool CanGossipMail(Human from, Human to, Rumour r)
        {
            string key = Gossip.EventKey(r);
            foreach (Mail m in RelationState.Mails)
            {
                if (m.EventKey == null) continue;
                if (m.EventKey == key && (m.FromId == from.humanID || m.ToId == to.humanID)) return false;
                if (m.ToId == to.humanID && Now - m.Time < 24f) return false;
            }
            return true;
        }

        /// <summary>
        /// A note in the citizen's secret diary: a message from themselves to themselves.
        /// </summary>
        public static void DiaryEntry(Human writer, float time, string body)
        {
            string date = SessionData.Instance.LongDateString(time, true, false, true, false, true, false, false, false);
            // Passes the entry's own time, so the mail is stamped with when it was written rather
            // than with Now.
            Create(writer, writer, string.Format(Texts.Get("diary_subject"), date), body, time);
        }

        /// <summary>
        /// Any negative time means "now". Build runs right away, but if either human cannot be
        /// found it returns without marking the mail, and Tick tries again later.
        /// </summary>
        private static Mail Create(Human from, Human to, string subject, string body, float time = -1f)
        {
            Mail m = new Mail
            {
                Id = RelationState.NextMailId++,
                FromId = from.humanID, ToId = to.humanID,
                Time = time >= 0 ? time : Now,
                Subject = subject, Body = body
            };
            List<Mail> list = RelationState.Mails;
            list.Add(m);
            // With 601 mails this removes one entry at index 0.
            if (list.Count > MaxMails) list.RemoveRange(0, list.Count - MaxMails);
            Build(m);
            LogCreated(m, from, to);
            return m;
        }

        private static void LogCreated(Mail m, Human from, Human to)
        {
            // Written only when detailed logging is on, because Plugin.Debug checks DebugLog.
            Plugin.Debug($"Correo de {from.GetCitizenName()} a {to.GetCitizenName()}: «{m.Subject}» {m.Body.Replace("\n", " ")}");
        }

        // ---- DDS construction ---------------------------------------------

        public static void Tick()
        {
            _timer += 1f;
            if (_timer < 5f) return;
            _timer = 0f;
            // Build uses Toolbox.Instance and CityData.Instance, so nothing is done until both
            // exist.
            if (Toolbox.Instance == null || CityData.Instance == null) return;

            // Once one built mail's subject key is missing from the string table, that mail and
            // every built mail after it in the list get their texts injected again. Mails earlier
            // in the list are assumed to still be present.
            bool missing = false;
            foreach (Mail m in RelationState.Mails)
            {
                if (!_built.Contains(m.Id))
                {
                    Build(m);
                    // A mail that was just built has already had its texts injected by Build.
                    continue;
                }
                // Only the subject key is checked; the body is injected along with it.
                if (!missing && !HasText(SubjectKey(m))) missing = true;
                if (missing) InjectTexts(m);
            }
        }

        private static bool HasText(string key)
        {
            Il2CppSystem.Collections.Generic.Dictionary<string, Strings.DisplayString> table;
            // False when the dds.blocks table itself is absent.
            return Strings.stringTable.TryGetValue("dds.blocks", out table) && table.ContainsKey(key);
        }

        private static void InjectTexts(Mail m)
        {
            StringsPatch.Inject("dds.blocks", SubjectKey(m), m.Subject);
            StringsPatch.Inject("dds.blocks", BodyKey(m), m.Body);
            // Keyed by the message id, which is also the message's element name, so TryBody can be
            // looked up by message.
            _bodies[MsgId(m)] = m.Body;
        }

        private static void Build(Mail m)
        {
            // If either participant cannot be found, the mail is left out of _built, so Tick
            // retries it every fifth call.
            if (!CityData.Instance.GetHuman(m.FromId, out Human from, true) ||
                !CityData.Instance.GetHuman(m.ToId, out Human to, true)) return;
            try
            {
                Toolbox toolbox = Toolbox.Instance;

                string[] keys = { SubjectKey(m), BodyKey(m) };
                for (int k = 0; k < keys.Length; k++)
                {
                    string key = keys[k];
                    // Assigning through the indexer replaces an existing entry, so rebuilding the
                    // same mail overwrites rather than duplicating.
                    toolbox.allDDSBlocks[key] = new DDSBlockSave { id = key, name = key };
                }

                DDSMessageSave message = new DDSMessageSave { id = MsgId(m), name = MsgId(m) };
                // Each condition points at one block by key; alwaysDisplay is set so the block is
                // shown with no further check.
                message.blocks.Add(new DDSBlockCondition
                {
                    blockID = SubjectKey(m), instanceID = SubjectKey(m) + "_c", alwaysDisplay = true
                });
                message.blocks.Add(new DDSBlockCondition
                {
                    blockID = BodyKey(m), instanceID = BodyKey(m) + "_c", alwaysDisplay = true
                });
                toolbox.allDDSMessages[message.id] = message;

                DDSMessageSettings setting = new DDSMessageSettings
                {
                    msgID = MsgId(m), instanceID = InstanceId(m),
                    elementName = MsgId(m), saidBy = 0, saidTo = 1
                };
                // startingMessage must equal setting.instanceID, because messageRef maps that
                // instance id to the settings.
                DDSTreeSave tree = new DDSTreeSave
                {
                    id = TreeId(m), name = TreeId(m),
                    treeType = TreeType.messageOnly, startingMessage = InstanceId(m),
                    triggerPoint = TriggerPoint.onPlayerViewEvidence
                };
                tree.messages.Add(setting);
                tree.messageRef = new Il2CppSystem.Collections.Generic.Dictionary<string, DDSMessageSettings>();
                tree.messageRef.Add(setting.instanceID, setting);
                toolbox.allDDSTrees[tree.id] = tree;

                InjectTexts(m);

                // Takes the game's next thread id and advances its counter.
                MessageThreadSave thread = new MessageThreadSave
                {
                    threadID = GameplayController.Instance.assignMessageThreadID++,
                    msgType = TreeType.messageOnly,
                    treeID = tree.id,
                    participantA = from.humanID,
                    participantB = to.humanID,
                    time = m.Time
                };
                // These four lists are parallel, one entry each for the single message.
                thread.messages.Add(setting.instanceID);
                thread.senders.Add(from.humanID);
                thread.recievers.Add(to.humanID);
                thread.timestamps.Add(m.Time);

                from.messageThreadsStarted.Add(thread);                 // Sent folder
                from.messageThreadFeatures.Add(thread);                 // inbox lookups
                // For a diary entry the sender and recipient are the same human, so the thread is
                // added to their list only once.
                if (to.humanID != from.humanID) to.messageThreadFeatures.Add(thread);

                _built.Add(m.Id);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"No se pudo crear el correo {m.Id}: {e}");
                // A failed mail is also marked as built, so the error is logged once and not on
                // every fifth Tick.
                _built.Add(m.Id);   // don't retry on every tick
            }
        }

        // ---- Debug / maintenance ------------------------------------------

        /// <summary>
        /// Test mail into the given citizen's computer from one of their acquaintances, if any,
        /// plus a diary entry.
        /// </summary>
        public static void DebugTest(Human h)
        {
            Human source = null;
            foreach (Acquaintance a in h.acquaintances)
            {
                if (a.with != null && !a.with.isPlayer && !a.with.isDead) { source = a.with; break; }
            }
            if (source != null)
            {
                Rumour r = Gossip.AnyRumourOf(source);
                GossipMail(source, h, r);
            }
            Rumour d = Gossip.AnyRumourOf(h);
            // Uses the diary text for the rumour and falls back to the spoken phrase when it is
            // null.
            DiaryEntry(h, Now, Gossip.DiaryText(d, h) ?? Gossip.Phrase(d, h, null));
            IdentityDialog.Notify($"Depuración: correo{(source != null ? " de " + source.GetCitizenName() : "")} y diario " +
                $"creados en el ordenador de {h.GetCitizenName()}");
        }

        /// <summary>Deletes gossip mails without an event key (the old, redundant ones).</summary>
        public static void DebugPurgeOldGossip()
        {
            // FindAll returns a new list, so removing from RelationState.Mails inside the loop is
            // allowed. FromId != ToId leaves diary entries alone.
            List<Mail> old = RelationState.Mails.FindAll(m => m.EventKey == null && m.FromId != m.ToId);
            foreach (Mail m in old)
            {
                string tree = TreeId(m);
                foreach (int id in new[] { m.FromId, m.ToId })
                {
                    // A participant who cannot be found is skipped, but the mail is still dropped
                    // below.
                    if (!CityData.Instance.GetHuman(id, out Human h, true)) continue;
                    RemoveThreads(h.messageThreadsStarted, tree);
                    RemoveThreads(h.messageThreadFeatures, tree);
                }
                _built.Remove(m.Id);
                RelationState.Mails.Remove(m);
            }
            IdentityDialog.Notify($"Depuración: borrados {old.Count} correos de cotilleo antiguos");
        }

        private static void RemoveThreads(Il2CppSystem.Collections.Generic.List<MessageThreadSave> list, string tree)
        {
            // Walks backwards so that RemoveAt does not shift any entry that has not yet been
            // checked.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (list[i] != null && list[i].treeID == tree) list.RemoveAt(i);
            }
        }

        // ---- Reading (Strings.GetTextForComponent patch) ---------------

        public static bool TryBody(string msgID, out string body) => _bodies.TryGetValue(msgID, out body);
    }
}

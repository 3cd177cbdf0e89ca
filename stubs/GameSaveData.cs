// Stand-in for the game's message (DDS) data: threads in a citizen's computer, and the trees,
// messages and blocks that the game resolves into a subject and a body through its string table.
using Il2CppSystem.Collections.Generic;

namespace StateSaveData
{
    public class MessageThreadSave
    {
        public int threadID;
        public DDSSaveClasses.TreeType msgType;
        public string treeID;
        public int participantA;
        public int participantB;
        public float time;
        public List<string> messages = new();
        public List<int> senders = new();
        public List<int> recievers = new();
        public List<float> timestamps = new();
    }
}

public class DDSSaveClasses
{
    public enum TreeType { conversation, messageOnly, vmail }
    public enum TriggerPoint { none, onPlayerViewEvidence }

    public class DDSBlockSave
    {
        public string id;
        public string name;
    }

    public class DDSBlockCondition
    {
        public string blockID;
        public string instanceID;
        public bool alwaysDisplay;
    }

    public class DDSMessageSave
    {
        public string id;
        public string name;
        public List<DDSBlockCondition> blocks = new();
    }

    public class DDSMessageSettings
    {
        public string msgID;
        public string instanceID;
        public string elementName;
        public int saidBy;
        public int saidTo;
    }

    public class DDSTreeSave
    {
        public string id;
        public string name;
        public TreeType treeType;
        public string startingMessage;
        public TriggerPoint triggerPoint;
        public List<DDSMessageSettings> messages = new();
        public Dictionary<string, DDSMessageSettings> messageRef = new();
    }
}

using System.Collections.Generic;

namespace EngineData
{
    /// <summary>
    /// The player's quest flags; a flag that was never set reads false.
    /// </summary>
    public class QuestFlagsData
    {
        public List<bool> m_questFlags = new List<bool>();

        public bool GetQuestBool(int index)
        {
            return index < m_questFlags.Count && m_questFlags[index];
        }
    }
}

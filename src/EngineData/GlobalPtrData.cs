namespace EngineData
{
    /// <summary>
    /// The game's global data, which game code hands to BridafenGlobalVariables.
    /// </summary>
    public class GlobalPtrData
    {
        public QuestFlagsData m_DownloadQuestFlags;
    }
}

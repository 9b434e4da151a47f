/// <summary>
/// The game's global variables; m_globalPtrData stays null until game code sets it.
/// </summary>
public class BridafenGlobalVariables
{
    public static BridafenGlobalVariables s_globalVariables = new BridafenGlobalVariables();

    public EngineData.GlobalPtrData m_globalPtrData;
}

// Stand-in for the installer host's plug-in contract: only the types and members that
// src/Plugin.cs calls. The host implements these interfaces and hands them to the plug-in.
namespace IRockwellSetup
{
    /// <summary>
    /// The setup stage of the current call; each check is true for that stage.
    /// </summary>
    public interface IRockwellSetupStage
    {
        bool IsStage_PreConfigureFeatures();
        bool IsStage_PreInstall();
        bool IsStage_InUpgradeBeforeInstall();
        bool IsStage_PostUnistall();
        bool IsStage_PostRepair();
    }

    /// <summary>
    /// The host's log and completion report.
    /// </summary>
    public interface IRockwellSetupCallback
    {
        void WriteToLog(string message);
        void SetComplete(RockwellPluginEndState endState, string message, string details);
    }

    /// <summary>
    /// The product being set up.
    /// </summary>
    public interface IRockwellSetupProduct
    {
        string GetName();
        bool IsInstalledFeature(string feature);
        bool IsSelectedFeature(string feature);
        void SetFeatureIsEnabled(string feature, bool isEnabled, string reason);
        bool IsUpgrade();
        string GetUpgradeCode();
    }

    /// <summary>
    /// How a plug-in's stage ended.
    /// </summary>
    public enum RockwellPluginEndState
    {
        PLUGIN_END_STATE_SUCCESSFUL
    }
}

/*
 * Fake host objects for the tests. Each test builds them, passes them to Plugin, and then checks
 * what the plug-in did through their public lists. The stage is fixed when it is built. The
 * callback records log lines and end states in order. The product answers from fields the test
 * fills and records only the features switched off.
 */
namespace CommonInstallPlugin.Tests
{
    using System.Collections.Generic;
    using IRockwellSetup;

    /// <summary>
    /// The host's three objects, played by the tests: one stage, a recording callback and a product.
    /// </summary>
    internal class FakeStage : IRockwellSetupStage
    {
        /// <summary>
        /// Any name other than the five stage names makes every check return false.
        /// </summary>
        private readonly string stage;

        public FakeStage(string stage)
        {
            this.stage = stage;
        }

        public bool IsStage_PreConfigureFeatures() { return stage == "PreConfigureFeatures"; }
        public bool IsStage_PreInstall() { return stage == "PreInstall"; }
        public bool IsStage_InUpgradeBeforeInstall() { return stage == "InUpgradeBeforeInstall"; }
        public bool IsStage_PostUnistall() { return stage == "PostUnistall"; }
        public bool IsStage_PostRepair() { return stage == "PostRepair"; }
    }

    internal class FakeCallback : IRockwellSetupCallback
    {
        /// <summary>
        /// Log lines in call order, compared whole by tests that expect an exact sequence.
        /// </summary>
        public List<string> Log = new List<string>();
        public List<RockwellPluginEndState> Completions = new List<RockwellPluginEndState>();

        public void WriteToLog(string message) { Log.Add(message); }
        public void SetComplete(RockwellPluginEndState endState, string message, string details) { Completions.Add(endState); }
    }

    internal class FakeProduct : IRockwellSetupProduct
    {
        public string Name;
        public List<string> Installed = new List<string>();
        public List<string> Selected = new List<string>();
        public string UpgradeCode;
        public List<string> Disabled = new List<string>();

        public string GetName() { return Name; }
        public bool IsInstalledFeature(string feature) { return Installed.Contains(feature); }
        public bool IsSelectedFeature(string feature) { return Selected.Contains(feature); }
        /// <summary>
        /// Only disabling is recorded. Enabling calls are dropped, and a feature disabled twice
        /// appears twice.
        /// </summary>
        public void SetFeatureIsEnabled(string feature, bool isEnabled, string reason) { if (!isEnabled) Disabled.Add(feature); }
        public bool IsUpgrade() { return UpgradeCode != null; }
        /// <summary>
        /// Returns null rather than an empty string when no upgrade code is set, matching
        /// IsUpgrade.
        /// </summary>
        public string GetUpgradeCode() { return UpgradeCode; }
    }
}

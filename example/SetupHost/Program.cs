// The example host: it plays the installer host that loads the plug-in, so that its stages can
// be run by hand. It is no part of the plug-in.
namespace SetupHost
{
    using System;
    using System.Linq;
    using CommonInstallPlugin;
    using IRockwellSetup;

    /// <summary>
    /// One object is the stage, the callback and the product, all taken from the command line;
    /// Plugin is created and called once for each stage named, in the order given.
    /// </summary>
    public class Program : IRockwellSetupStage, IRockwellSetupCallback, IRockwellSetupProduct
    {
        #region Variables

        /// <summary>
        /// Accepted stage names; each must match the string its IsStage_ method compares against,
        /// spelling included, or that stage could never be selected.
        /// </summary>
        private static readonly string[] Stages = { "PreConfigureFeatures", "PreInstall", "InUpgradeBeforeInstall", "PostUnistall", "PostRepair" };

        /// <summary>
        /// Set just before each Plugin call; for any name that passed the check in Main, exactly
        /// one IsStage_ method returns true.
        /// </summary>
        private string stage;
        private string name;
        /// <summary>
        /// Empty by default, so the feature checks return false instead of failing when no
        /// installed= or selected= option is given.
        /// </summary>
        private string[] installed = new string[0];
        private string[] selected = new string[0];
        /// <summary>
        /// Stays null unless an upgrade= option is given, and null is what IsUpgrade reads as "not
        /// an upgrade".
        /// </summary>
        private string upgradeCode;

        #endregion Variables

        public static int Main(string[] args)
        {
            // With fewer than two arguments the list becomes one empty name, which is not in
            // Stages, so usage is printed; for example "SetupHost.exe PreInstall" exits with 2.
            string[] stages = args.Length < 2 ? new[] { "" } : args[0].Split(',');
            // Except is a set difference, so any unknown name such as "PreInstall,Bogus" fails the
            // whole call, while a repeated name passes and runs twice.
            if (stages.Except(Stages).Any())
            {
                Console.Error.WriteLine("usage: SetupHost.exe STAGE[,STAGE...] \"PRODUCT NAME\" [installed=FEATURE[,FEATURE...]] [selected=FEATURE[,FEATURE...]] [upgrade=UPGRADECODE]");
                return 2;
            }

            var host = new Program { name = args[1] };
            foreach (var option in args.Skip(2))
            {
                // An option without '=' gives IndexOf -1, so value is the whole option; it matches
                // no prefix and is ignored. A repeated option overwrites the earlier one.
                string value = option.Substring(option.IndexOf('=') + 1);
                if (option.StartsWith("installed="))
                    host.installed = value.Split(',');
                else if (option.StartsWith("selected="))
                    host.selected = value.Split(',');
                else if (option.StartsWith("upgrade="))
                    host.upgradeCode = value;
            }

            foreach (var s in stages)
            {
                host.stage = s;
                // A new Plugin for each stage, with this one object passed in all three roles; the
                // boolean result is only printed.
                Console.WriteLine(s + " returned " + new Plugin().PerformRockwellSetupAction(host, host, host));
            }
            // Exits 0 whatever the stages returned.
            return 0;
        }

        #region Stage

        public bool IsStage_PreConfigureFeatures() { return stage == "PreConfigureFeatures"; }
        public bool IsStage_PreInstall() { return stage == "PreInstall"; }
        public bool IsStage_InUpgradeBeforeInstall() { return stage == "InUpgradeBeforeInstall"; }
        public bool IsStage_PostUnistall() { return stage == "PostUnistall"; }
        public bool IsStage_PostRepair() { return stage == "PostRepair"; }

        #endregion Stage

        #region Callback

        public void WriteToLog(string message) { Console.WriteLine(message); }
        /// <summary>
        /// Only the end state is printed; message and details are dropped.
        /// </summary>
        public void SetComplete(RockwellPluginEndState endState, string message, string details) { Console.WriteLine("SetComplete " + endState); }

        #endregion Callback

        #region Product

        public string GetName() { return name; }
        public bool IsInstalledFeature(string feature) { return installed.Contains(feature); }
        public bool IsSelectedFeature(string feature) { return selected.Contains(feature); }
        /// <summary>
        /// Only prints; the installed and selected lists stay as given, so later stages still see
        /// the same features.
        /// </summary>
        public void SetFeatureIsEnabled(string feature, bool isEnabled, string reason) { Console.WriteLine("SetFeatureIsEnabled " + feature + " " + isEnabled); }
        public bool IsUpgrade() { return upgradeCode != null; }
        /// <summary>
        /// Returns an empty string when no upgrade code was given, while IsUpgrade then returns
        /// false.
        /// </summary>
        public string GetUpgradeCode() { return upgradeCode ?? ""; }

        #endregion Product
    }
}

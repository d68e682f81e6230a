/*
 * Runs setup-time cleanup for an installer host, which calls PerformRockwellSetupAction once per
 * stage and passes stage, callback and product objects. Those objects are stored in static fields
 * so every helper can log through the callback and query the product. Depending on the stage, the
 * code does the following: disables installed sample features; deletes sample projects, runtime
 * directory files, caches and index files under the shared documents and application-data folders;
 * rewrites sequence conditions in an older related product's cached installer package through
 * MsiInterop; removes registry keys and values; starts a service; and reports completion. The
 * file, directory and registry helpers catch and log their own failures, so one failed deletion
 * does not stop a stage.
 */
namespace CommonInstallPlugin
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Text;
  using Microsoft.Win32;
  using System.ServiceProcess;

  using IRockwellSetup;

  /// <summary>
  /// Each instance owns its own sample-path list, but the host objects live in static fields, so
  /// they are shared by all instances and overwritten by every call.
  /// </summary>
  public class Plugin
    {
        #region Variables

        /// <summary>
        /// Assigned at the start of every PerformRockwellSetupAction call; the helpers read these
        /// fields rather than the method's parameters.
        /// </summary>
        public static IRockwellSetupStage PluginStage;
        /// <summary>
        /// WriteToLog checks this for null and discards messages while it is unset.
        /// </summary>
        public static IRockwellSetupCallback PluginCallback;
        public static IRockwellSetupProduct PluginProduct;
        /// <summary>
        /// Relative paths that each begin with a backslash; PreInstall appends them directly to the
        /// shared documents folder path.
        /// </summary>
        private List<string> FTView_Sample_Apps = new List<string>();

        #endregion Variables

        #region Public Method

        /// <summary>
        /// The list is filled once here, so every later PreInstall pass on this instance walks the
        /// same paths.
        /// </summary>
        public Plugin()
        {
            //Generate the sample app path list, which will be deleted in Preinstall stage
            FTView_Sample_Apps.Add("\\RSView Enterprise\\SE\\HMI projects\\FTViewDemo_HMI");
            FTView_Sample_Apps.Add("\\RSView Enterprise\\SE\\HMI projects\\InstantFizz_HMI");
            FTView_Sample_Apps.Add("\\RSView Enterprise\\SE\\HMI projects\\InstantFizz_SE");
            FTView_Sample_Apps.Add("\\RSView Enterprise\\ME\\HMI projects\\BlockMachine Demo");
            FTView_Sample_Apps.Add("\\RSView Enterprise\\ME\\HMI projects\\InstantFizz_ME");
            FTView_Sample_Apps.Add("\\RSView Enterprise\\ME\\HMI projects\\Objects 5 Screen Demo");
            FTView_Sample_Apps.Add("\\RSView Enterprise\\ME\\HMI projects\\On_board Audit Demo");
            FTView_Sample_Apps.Add("\\RSView Enterprise\\ME\\HMI projects\\SMTP Email Demo");
            FTView_Sample_Apps.Add("\\RSView Enterprise\\ME\\HMI projects\\TerminalInfo OCX Demo");
            FTView_Sample_Apps.Add("\\RSView Enterprise\\ME\\HMI projects\\User Mgmt Demo");
        }

        /// <summary>
        /// Performs the plugin actions for the current setup stage:
        /// PreConfigureFeatures disables installed sample features,
        /// PreInstall removes sample applications, caches and index files,
        /// InUpgradeBeforeInstall cleans registry entries, starts CodeMeter and resets the VBA folder,
        /// PostUnistall and PostRepair report successful completion.
        /// </summary>
        /// <param name="pStage"></param>
        /// <param name="pCallback"></param>
        /// <param name="pProduct"></param>
        /// <returns></returns>
        public bool PerformRockwellSetupAction(
                IRockwellSetupStage pStage,
                IRockwellSetupCallback pCallback,
                IRockwellSetupProduct pProduct)
        {
            // These must be set before any stage block runs, because DelFile, DeleteRegistryItem
            // and the other helpers reach the host only through the static fields.
            PluginStage = pStage;
            PluginCallback = pCallback;
            PluginProduct = pProduct;

            // The stage checks are independent ifs rather than else-ifs, so a stage object that
            // answered true to several checks would run each matching block, in this order.
            if (pStage.IsStage_PreConfigureFeatures())
            {
                WriteToLog("PreConfigureFeatures stage starts.");

                // This stage matches the product name exactly, whereas PreInstall uses Contains; a
                // name that merely includes these strings is skipped here.
                var productName = PluginProduct.GetName();
                //Uncheck Sample features in SE or ME
                if (productName.Equals("Studio Enterprise") && PluginProduct.IsInstalledFeature("SE_Studio_Samples") == true)
                {
                    // The feature is disabled only when it is already installed; an uninstalled
                    // sample feature is left as the host has it.
                    PluginProduct.SetFeatureIsEnabled("SE_Studio_Samples", false, "");
                }
                if (productName.Equals("Studio for Machine Edition") && PluginProduct.IsInstalledFeature("ME_Studio_Samples") == true)
                {
                    PluginProduct.SetFeatureIsEnabled("ME_Studio_Samples", false, "");
                }

                WriteToLog("PreConfigureFeatures stage ends.");
            }

            if (pStage.IsStage_PreInstall())
            {
                WriteToLog("PreInstall stage starts.");

                var productName = PluginProduct.GetName();

                #region Remove GetISVDemo IE plugin in SE

                // Contains matches any product name that includes either substring.
                if (productName.Contains("Site Edition Client") || productName.Contains("Studio Enterprise"))
                {
                    // The empty value name makes DeleteRegistryItem remove the whole key tree, and
                    // false selects the 32-bit registry view.
                    DeleteRegistryItem(RegistryHive.ClassesRoot, @"TypeLib\{9F7267C1-567B-11D3-AC3B-006097D8C7EB}", "", false);
                    DeleteRegistryItem(RegistryHive.ClassesRoot, @"TypeLib\{9F7267C1-567B-11D3-AC3B-006097D8C7EB}", "", false);
                }
                #endregion

                #region Disable CA (custom action) UninstallWarning from old MSI
                // The related older package is patched only when the host reports an upgrade.
                if (pProduct.IsUpgrade() == true)
                {
                    DisableCAUninstallWarning();
                }
                #endregion

                // A missing documents folder ends the stage with false before any file cleanup,
                // though the registry deletion and package patching above have already run.
                string filePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
                if (string.IsNullOrEmpty(filePath))
                {
                    return false;
                }


                #region Delete Samples in SE and ME
                // For either studio product, the water sample's runtime directory files and client
                // file are removed whatever the feature selection.
                if (productName.Contains("Studio Enterprise") || productName.Contains("Studio for Machine Edition"))
                {
                    #region Delete Samples Water

                    // DelSampleRnaD builds its paths from the application-data folder, not from
                    // filePath.
                    DelSampleRnaD("Samples Water", "Global");

                    string strSample = string.Format(@"{0}\RSView Enterprise\SE\Client\Samples Water.cli", filePath);
                    DelFile(strSample);

                    #endregion
                }
                // This runs only while the sample feature is still selected for the install.
                // Calling DelSampleRnaD again for the water sample does nothing for paths that no
                // longer exist.
                if ((productName.Contains("Studio Enterprise") && PluginProduct.IsSelectedFeature("SE_Studio_Samples") == true)
                    || (productName.Contains("Studio for Machine Edition") && PluginProduct.IsSelectedFeature("ME_Studio_Samples") == true)
                )
                {
                    #region Delete background files of the samples

                    string strSample = string.Empty;
                    foreach (var sample_app in FTView_Sample_Apps)
                    {
                        // This is plain concatenation: each list entry already starts with a
                        // backslash, so no separator is added between the folder and the entry.
                        strSample = string.Format(@"{0}{1}", filePath, sample_app);
                        DelDirectory(strSample);
                    }

                    DelSampleRnaD("Samples Water", "Global");
                    DelSampleRnaD("FTViewDemo", "Global");
                    DelSampleRnaD("InstantFizz", "Global");
                    // Three samples live under the Global scope folder and one under Local; the
                    // scope names a subfolder in each path DelSampleRnaD builds.
                    DelSampleRnaD("InstantFizz_SE", "Local");

                    string strClient1024 = string.Format(@"{0}\RSView Enterprise\SE\Client\IF_Client_1024x768.cli", filePath);
                    string strClient1280 = string.Format(@"{0}\RSView Enterprise\SE\Client\IF_Client_1280x1024.cli", filePath);
                    string strClient1920 = string.Format(@"{0}\RSView Enterprise\SE\Client\IF_Client_1920x1080.cli", filePath);
                    string strClientFTDemo = string.Format(@"{0}\RSView Enterprise\SE\Client\FTViewDemo.cli", filePath);

                    DelFile(strClient1024);
                    DelFile(strClient1280);
                    DelFile(strClient1920);
                    DelFile(strClientFTDemo);
                    #endregion
                }
                #endregion

                #region Delete FTLocalCache and Index.dat

                // The cache folder and both index files are deleted for every product that reaches
                // PreInstall, not only the studio products.
                string strFTLocalCachePath = string.Format(@"{0}\RSView Enterprise\SE\FTLocalCache", filePath);

                string strIndexPath = string.Format(@"{0}\RSView Enterprise\Software Data\Index.dat", filePath);

                string strKeyIndexPath = string.Format(@"{0}\RSView Enterprise\Software Data\KeyIndex.dat", filePath);

                DelDirectory(strFTLocalCachePath);
                DelFile(strIndexPath);
                DelFile(strKeyIndexPath);
                #endregion

                WriteToLog("PreInstall stage ends.");
            }

            if (pStage.IsStage_InUpgradeBeforeInstall())
            {
                WriteToLog("InUpgradeBeforeInstall stage starts.");
                
                // Removes the whole key tree from the 32-bit view of HKEY_LOCAL_MACHINE, because
                // the value name is empty.
                DeleteRegistryItem(RegistryHive.LocalMachine, @"SOFTWARE\Rockwell Software\Patch Installation Manager\FactoryTalk View", "", false);
                // The result is ignored; StartService reports problems only through the log.
                StartService("CodeMeter.exe");

                #region Delete VBA code

                string strVBAPath = string.Empty;

                // The folder is looked up again because PreInstall's filePath is scoped to that
                // block. Returning false here skips the VBA reset and the password removal, but
                // the registry deletion and service start above have already run.
                string filePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
                if (string.IsNullOrEmpty(filePath))
                {
                    return false;
                }

                strVBAPath = string.Format(@"{0}\RSView Enterprise\Software Data\VBA", filePath);

                // Deleting and then recreating the folder leaves it empty. If Delete throws,
                // CreateDirectory is skipped and only a log line records it.
                if (System.IO.Directory.Exists(strVBAPath))
                {
                    try
                    {
                        System.IO.Directory.Delete(strVBAPath, true);
                        System.IO.Directory.CreateDirectory(strVBAPath);
                    }
                    catch (Exception excepVBACode)
                    {
                        WriteToLog("Failed to delete directory: [" + strVBAPath + "], exception message:" + excepVBACode.Message);
                    }
                }

                #endregion

                #region Remove DL Password from registry

                // Unlike the other deletions in this stage, this one uses the default 64-bit view
                // and removes only a named value.
                DeleteDLPassword();

                #endregion

                WriteToLog("InUpgradeBeforeInstall stage ends.");

            }


            // The post-uninstall and post-repair stages only report a successful end state to the
            // host, passing empty strings for the remaining arguments.
            if (pStage.IsStage_PostUnistall())
            {
                WriteToLog("PostUnistall stage starts.");

                PluginCallback.SetComplete(RockwellPluginEndState.PLUGIN_END_STATE_SUCCESSFUL, "", "");

                WriteToLog("PostUnistall stage ends.");

            }

            if (pStage.IsStage_PostRepair())
            {
                WriteToLog("PostRepair stage starts.");

                PluginCallback.SetComplete(RockwellPluginEndState.PLUGIN_END_STATE_SUCCESSFUL, "", "");

                WriteToLog("PostRepair stage ends.");
            }

            // True is returned for every stage, including stages that match none of the checks.
            // False comes only from a missing shared documents folder.
            return true;
        }

        #endregion Public Method

        #region Private Method

        /// <summary>
        /// Write the str msg.
        /// </summary>
        /// <param name="obj"></param>
        private void WriteToLog(params object[] obj)
        {
            if (PluginCallback != null)
            {
                // Arguments are appended one after another with no separator, after the fixed
                // prefix that ends in a tab. A call with a message and a GUID yields the prefix,
                // the message and then the GUID; null arguments append nothing.
                var str = new StringBuilder("[FTViewSetupPlugin]:\t");
                foreach (var s in obj)
                {
                    str.Append(s);
                }
                PluginCallback.WriteToLog(str.ToString());
            }
        }

        /// <summary>
        /// Unregister or clean sample runtime server
        /// </summary>
        /// <param name="strSampleName"></param>
        /// <param name="strSampleScope"></param>
        private void DelSampleRnaD(string strSampleName, string strSampleScope)
        {
            // If the application-data folder is unavailable, nothing is deleted and only a log
            // line is written.
            string strFilePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            if (string.IsNullOrEmpty(strFilePath))
            {
                WriteToLog("Getting CommonApplicationData failed. ");
                return;
            }

            // With sample N and scope Local, the server file is
            // {base}\Rockwell\RNAServer\Local\N.RnaD. The client path and the localhost client
            // path follow the same pattern.
            var strRNAServerFile = string.Format(@"{0}\Rockwell\RNAServer\{1}\{2}.RnaD", strFilePath, strSampleScope, strSampleName);
            var strRNAClientFile = string.Format(@"{0}\Rockwell\RNAClient\{1}\{2}.RnaD", strFilePath, strSampleScope, strSampleName);
            var strRNALocalHostClientFile = string.Format(@"{0}\Rockwell\RNAClient\Directories\localhost\{1}\{2}.RnaD", strFilePath, strSampleScope, strSampleName);

            // Each of the three locations also has a store folder named after the sample under
            // RnaStore; DelDirectory removes it recursively.
            var strRNAServerFolder = string.Format(@"{0}\Rockwell\RNAServer\{1}\RnaStore\{2}", strFilePath, strSampleScope, strSampleName);
            var strRNAClientFolder = string.Format(@"{0}\Rockwell\RNAClient\{1}\RnaStore\{2}", strFilePath, strSampleScope, strSampleName);
            var strRNALocalHostClientFolder = string.Format(@"{0}\Rockwell\RNAClient\Directories\localhost\{1}\RnaStore\{2}", strFilePath, strSampleScope, strSampleName);

            DelFile(strRNAServerFile);
            DelFile(strRNAClientFile);
            DelFile(strRNALocalHostClientFile);

            DelDirectory(strRNAServerFolder);
            DelDirectory(strRNAClientFolder);
            DelDirectory(strRNALocalHostClientFolder);


        }

        /// <summary>
        /// delete the file
        /// </summary>
        /// <param name="fileName"></param>
        private void DelFile(string fileName)
        {
            // A missing file is skipped without logging; any exception from the delete is caught,
            // logged with its message, and not rethrown.
            if (System.IO.File.Exists(fileName))
            {
                try
                {
                    System.IO.File.Delete(fileName);
                }
                catch (Exception excepFile)
                {
                    WriteToLog("Failed to delete file: [" + fileName + "], exception message:" + excepFile.Message);
                }
            }
        }

        /// <summary>
        /// delete the directory
        /// </summary>
        /// <param name="path"></param>
        private void DelDirectory(string path)
        {
            // With true, Directory.Delete removes all contents. Any exception is logged and the
            // caller carries on with its next path.
            if (Directory.Exists(path))
            {
                try
                {
                    Directory.Delete(path, true);
                }
                catch (Exception excepDir)
                {
                    WriteToLog("Failed to delete directory: [" + path + "], exception message:" + excepDir.Message);
                }
            }
        }

        /// <summary>
        /// Delete a registry key or value using the supplied registry hive, subkey path, value name (if the value name is null or empty, the 
        /// registry key specified in strSubKey is deleted).
        /// If parameter bIsRegistryView64 is false, the 32-bit registry view is used, otherwise the 64-bit view. 
        /// </summary>
        /// <param name="regHive"></param>
        /// <param name="strSubKey"></param>
        /// <param name="strName"></param>
        private bool DeleteRegistryItem(RegistryHive regHive, string strSubKey, string strName, bool bIsRegistryView64 = true)
        {
            // Starts true and turns false only when the delete itself throws; a missing subkey is
            // logged and still counts as success.
            bool bIsSuccessful = true;

            RegistryView regView = RegistryView.Registry64;
            if (bIsRegistryView64 == false)
            {
                regView = RegistryView.Registry32;
            }

            bool bDelValue = !string.IsNullOrEmpty(strName);

            // OpenBaseKey with an explicit view picks the 32-bit or 64-bit registry regardless of
            // whether this process is 32-bit or 64-bit.
            RegistryKey openKey = RegistryKey.OpenBaseKey(regHive, regView);
            // Opened writable so that DeleteValue can act on it; OpenSubKey returns null when the
            // path does not exist.
            RegistryKey subKey = openKey.OpenSubKey(strSubKey, true);

            if (subKey == null)
            {
                WriteToLog(strSubKey + " doesn't find.");
            }
            else
            {
                if (bDelValue)
                {
                    try
                    {
                        subKey.DeleteValue(strName);
                    }
                    catch
                    {
                        bIsSuccessful = false;
                    }
                }
                else
                {
                    try
                    {
                        // The tree is deleted through the base key using the full subkey path, so
                        // the key and all its subkeys and values go together.
                        openKey.DeleteSubKeyTree(strSubKey);
                    }
                    catch
                    {
                        bIsSuccessful = false;
                    }
                }
                // The subkey handle is closed in both branches, and the base key is always closed
                // after it.
                subKey.Close();
            }
            openKey.Close();

            return bIsSuccessful;
        }

        /// <summary>
        /// Start a specific service(for example CodeMeter)
        /// </summary>
        /// <param name="strName"></param>
        /// <returns></returns>
        private bool StartService(string strName)
        {
            // Declared outside the try block so that the catch block can dispose it.
            ServiceController sc = null;

            try
            {
                // The constructor does not check the name. An unknown service surfaces when Status
                // is read, as an exception that the catch turns into false.
                sc = new ServiceController(strName);

                WriteToLog("Find service [" + strName + "].");

                if (sc != null)
                {
                    if (sc.Status.Equals(System.ServiceProcess.ServiceControllerStatus.Stopped))
                    {
                        WriteToLog("Service [" + strName + "] is stopped.");
                        // Start only issues the request and does not wait for the Running state,
                        // so true means the request was sent.
                        sc.Start();
                        sc.Dispose();
                        return true;
                    }
                    else
                    {
                        // Any state other than Stopped, such as Running, StartPending or Paused,
                        // is left untouched, and the method returns false.
                        WriteToLog("Service [" + strName + "] is not stopped.");
                    }
                    sc.Dispose();
                }
            }
            catch (Exception excepSc)
            {
                if (sc != null)
                {
                    sc.Dispose();
                }
                WriteToLog("Invalidate service name: [" + strName + "]");
                WriteToLog("Exception occured while Check Service Running Status, exception message: " + excepSc.Message);
                return false;
            }


            return false;
        }

        /// <summary>
        /// Disable CA (custom action) UninstallWarning from old MSI
        /// Here's the logic to remove the old action. Note that this depends on specific standard product information being present in the old product.
        /// 1.Get product code of related MSI
        /// 2.Get product name
        /// 3.Check the version
        /// 4.Get the MSI that should be modified
        /// 5.Disable the action
        /// 6.Failures are logged only
        /// </summary>
        private void DisableCAUninstallWarning()
        {

            // Related products are enumerated by index starting at 0 until the installer answers
            // NoMoreItems.
            bool bContinue = true;
            uint uIndex = 0;
            try
            {
                while (bContinue)
                {
                    // 39 characters hold a braced GUID of 38 characters plus the terminating null.
                    StringBuilder szGuidOfRelatedProd = new StringBuilder(39);
                    string strUpgradeCode = PluginProduct.GetUpgradeCode();

                    MsiInterop.MsiError err = MsiInterop.MsiEnumRelatedProducts(strUpgradeCode, 0, uIndex, szGuidOfRelatedProd);


                    // A result that is neither NoMoreItems nor NoError skips this index without
                    // ending the loop; only the index advances.
                    if (err == MsiInterop.MsiError.NoMoreItems)
                    {
                        bContinue = false;
                    }
                    else if (err == MsiInterop.MsiError.NoError)
                    {
                        StringBuilder sbProductName = new StringBuilder(256);
                        StringBuilder sbProductVersion = new StringBuilder(256);
                        // nLen carries the buffer size in characters into the call and the written
                        // length back out, so it is reset before each later query.
                        uint nLen = 100; // 39 normally

                        err = MsiInterop.MsiGetProductInfo(szGuidOfRelatedProd.ToString(), "ProductName", sbProductName, ref nLen);

                        // A failed lookup ends the whole enumeration, not just the current
                        // product, and leaves the remaining related products unchecked.
                        if (err != MsiInterop.MsiError.NoError)
                        {
                            WriteToLog("Check for product on box: failed to get product name for ", szGuidOfRelatedProd.ToString());
                            return;
                        }

                        nLen = 30;
                        err = MsiInterop.MsiGetProductInfo(szGuidOfRelatedProd.ToString(), "VersionString", sbProductVersion, ref nLen);

                        if (err != MsiInterop.MsiError.NoError)
                        {
                            WriteToLog("Check for product on box: failed to get product version for ", szGuidOfRelatedProd.ToString());
                            return;
                        }

                        // Only a related product whose name contains the checked literal and whose
                        // version string contains one of the two version substrings is patched;
                        // any other product is skipped and the enumeration continues.
                        if (sbProductName.ToString().Contains("FactoryTalk® View")
                            && (sbProductVersion.ToString().Contains("6.00.00") || sbProductVersion.ToString().Contains("6.10.00")))
                        {
                            nLen = 100;

                            StringBuilder szPkgOfProd = new StringBuilder(256);
                            // LocalPackage returns the path of the installer package cached on
                            // this machine for that product; this is the file whose tables are
                            // changed below.
                            err = MsiInterop.MsiGetProductInfo(szGuidOfRelatedProd.ToString(), "LocalPackage", szPkgOfProd, ref nLen);

                            if (err != MsiInterop.MsiError.NoError)
                            {
                                WriteToLog("Get package of product failed:  ", szGuidOfRelatedProd.ToString());
                                return;
                            }

                            IntPtr hDatabase = IntPtr.Zero;

                            // Transact mode holds changes until MsiDatabaseCommit, so the updates
                            // reach the package file only through the commit further down.
                            err = MsiInterop.MsiOpenDatabase(szPkgOfProd.ToString(), MsiInterop.MsiDbPersistMode.Transact, out hDatabase);

                            if (err != MsiInterop.MsiError.NoError)
                            {
                                WriteToLog("Open database failed:  ", szPkgOfProd);
                                return;
                            }

                            // Setting a sequence row's Condition to the string 0 makes it always
                            // false, so the installer skips that action when it runs the sequence
                            // from this package.
                            string strSQL = "UPDATE InstallExecuteSequence"
                                            + " SET Condition='0'"
                                            + " WHERE Action='UninstallWarning'";

                            IntPtr hView = IntPtr.Zero;
                            err = MsiInterop.MsiDatabaseOpenView(hDatabase, strSQL, out hView);

                            if (err != MsiInterop.MsiError.NoError)
                            {
                                WriteToLog("Open View failed:  ", szPkgOfProd);
                            }

                            // IntPtr.Zero as the record means the query has no parameters to bind.
                            err = MsiInterop.MsiViewExecute(hView, IntPtr.Zero);

                            if (err != MsiInterop.MsiError.NoError)
                            {
                                WriteToLog("Execute MSI SQL failed:  ", szPkgOfProd);
                            }

                            // The second listed version also has a second action disabled. The
                            // first view is closed and its handle released before the same
                            // variable receives the new view.
                            if (sbProductVersion.ToString().Contains("6.10.00"))
                            {
                                strSQL = "UPDATE InstallExecuteSequence"
                                        + " SET Condition='0'"
                                        + " WHERE Action='SQLServerCheck_Uninstall'";

                                MsiInterop.MsiViewClose(hView);
                                MsiInterop.MsiCloseHandle(hView);
                                hView = IntPtr.Zero;
                                err = MsiInterop.MsiDatabaseOpenView(hDatabase, strSQL, out hView);

                                if (err != MsiInterop.MsiError.NoError)
                                {
                                    WriteToLog("Open View failed:  ", szPkgOfProd);
                                }

                                err = MsiInterop.MsiViewExecute(hView, IntPtr.Zero);

                                if (err != MsiInterop.MsiError.NoError)
                                {
                                    WriteToLog("Execute MSI SQL failed:  ", szPkgOfProd);
                                }

                            }

                            // The commit writes the executed updates into the cached package; the
                            // view handle is released before the database handle.
                            MsiInterop.MsiViewClose(hView);
                            MsiInterop.MsiCloseHandle(hView);
                            MsiInterop.MsiDatabaseCommit(hDatabase);
                            MsiInterop.MsiCloseHandle(hDatabase);
                        }
                    }

                    ++uIndex;
                }
            }
            catch (Exception excepUninstall)
            {
                // An exception from any interop or host call ends the enumeration and is only
                // logged, so the upgrade stage continues.
                WriteToLog("Exception happened when trying to remove action of old MSI:  ", excepUninstall.Message);
            }
        }

        /// <summary>
        /// Delete the DL password in the regedit
        /// </summary>
        private void DeleteDLPassword()
        {
            // Removes only the named value under the Winlogon key, using the default 64-bit view;
            // the key itself stays.
            DeleteRegistryItem(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon", "DLPassword");
        }
        #endregion Private Method

    }
}

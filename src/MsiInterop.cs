namespace CommonInstallPlugin
{
  using System;
  using System.Text;
  using System.Runtime.InteropServices;

  /// <summary>
  /// This class definitions are based on the MSI native API. 
  /// Interop class for MSI run-time engine 
  ///
  /// for details please refer to : http://msdn.microsoft.com/en-us/library/aa370344(VS.85).aspx
  /// </summary>
  public class MsiInterop
  {
      #region (-) native msi dll

      /// <summary>
      /// define the dll name of native msi dll
      /// </summary>
      private const string MSI_LIB = "msi";

      #endregion

      #region (-) callback functions

      /// <summary>
      /// This is the callback handed to MsiSetExternalUI. The message type is messageType &amp;
      /// MessageTypeMask, which drops the low bits; for example, 0x0B000005 masks to 0x0B000000,
      /// CommonData.
      /// </summary>
      public delegate int MsiInstallUIHandler(IntPtr context, uint messageType,
                                              [MarshalAs(UnmanagedType.LPTStr)] string message);

      #endregion

      #region (-) native msi enumerations

      /// <summary>
      /// Windows Installer operation Type. The message type is specified in the high-order byte of the value.  
      /// </summary>
      public const uint MessageTypeMask = 0xFF000000;


      /// <summary>
      /// Specifies what operation should be performed on the log file by MsiEnableLog.
      /// </summary>
      public enum MsiLogAttribute
      {
        /// <summary>
        /// Each new log session appends to the existing log file. 
        /// </summary>
        Append = 1,

        /// <summary>
        /// Flush each line to the log. This will allow the log file to be complete if the install terminates without the MsiCloseHandle being called. 
        /// </summary>
        FlushEachLine = 2,
      }

      /// <summary>
      /// This is the general enable logging mode for the install file. 
      /// </summary>
      public enum MsiInstallLogMode : uint
      {
        /// <summary>
        /// Disables logging.
        /// </summary>
        None = 0,

        /// <summary>
        /// Logs fatal error messages. The error value 2147500037 (0x80004005) is also logged.
        /// </summary>
        FatalExit = (1 << ((int)MsiInstallMessage.FatalExit >> 24)),

        /// <summary>
        /// Logs other error messages that are displayed before the fatal error message.
        /// </summary>
        Error = (1 << ((int)MsiInstallMessage.Error >> 24)),

        /// <summary>
        /// Logs warning messages.
        /// </summary>
        Warning = (1 << ((int)MsiInstallMessage.Warning >> 24)),

        /// <summary>
        /// Logs user requests.
        /// </summary>
        User = (1 << ((int)MsiInstallMessage.User >> 24)),

        /// <summary>
        /// Logs information such as removable file names that could be corrupt. This information can be used to identify the cause of fatal errors.
        /// </summary>
        Info = (1 << ((int)MsiInstallMessage.Info >> 24)),

        /// <summary>
        /// Logs the use of the installer's "Resolve Source" dialog boxes.
        /// </summary>
        ResolveSource = (1 << ((int)MsiInstallMessage.ResolveSource >> 24)),

        /// <summary>
        /// Logs disk space warning messages.
        /// </summary>
        OutOfDiskSpace = (1 << ((int)MsiInstallMessage.OutOfDiskSpace >> 24)),

        /// <summary>
        /// Logs the start of each installation action.
        /// </summary>
        ActionStart = (1 << ((int)MsiInstallMessage.ActionStart >> 24)),

        /// <summary>
        /// Logs the parameters for each installation action.
        /// </summary>
        ActionData = (1 << ((int)MsiInstallMessage.ActionData >> 24)),

        /// <summary>
        /// Logs other status information.
        /// </summary>
        CommonData = (1 << ((int)MsiInstallMessage.CommonData >> 24)),

        /// <summary>
        /// Logs the final state of the Property table (after the install terminates).
        /// </summary>
        PropertyDump = 0x00000400,

        /// <summary>
        /// Shares bit 12 with Initialize. It is written as a literal rather than derived from a
        /// message type.
        /// </summary>
        Verbose = 0x00001000,

        /// <summary>
        /// Adds extra debugging information. 
        /// This extra information includes: number of extra pages, internal tick count, upgrade mode, 
        /// custom action DLL information, custom action execution information, GetProcAddress information, 
        /// registered custom action server information, registered COM server names, modules and procedures in the queue, 
        /// table names and column types/names, Control and Dialog names, ComponentID, component names, CAVersion, 
        /// foreground process, user token information, estimated file costs, token and source information for MsiInstallProduct.
        /// </summary>
        ExtraDebug = 0x00002000,


        //
        // Image bits in the 4.0 UI 
        //

        /// <summary>
        /// The 3.x flag INSTALLLOGMODE_PROGRESS shares the same bit as the 
        /// 2.0 flag INSTALLLOGMODE_ACTIONDATA. The 4.0 UI uses the same bit 
        /// as a new flag to distinguish 4.0 from non-4.0 log files. 
        /// </summary>
        Progress   = PropertyDump,     // same value as 3_x_INSTALLLOGMODE_PROGRESS
        /// <summary>
        /// Initialize maps to 1 &lt;&lt; 12 = 0x1000, the same bit as Verbose, so a mask that holds
        /// one also holds the other.
        /// </summary>
        Initialize = (1 << ((int)MsiInstallMessage.Initialize >> 24)),
        /// <summary>
        /// Terminate maps to 1 &lt;&lt; 13 = 0x2000, the same bit as ExtraDebug.
        /// </summary>
        Terminate  = (1 << ((int)MsiInstallMessage.Terminate >> 24)),
        ShowDialog = (1 << ((int)MsiInstallMessage.ShowDialog >> 24)),

        /// <summary>
        /// These flags sum to 0x7FDF. FilesInUse (bit 5, 0x20) is in neither this mask nor
        /// MsiLogMode.
        /// </summary>
        ExternalUI = FatalExit | Error | Warning | User | Info | ResolveSource | OutOfDiskSpace
                     | ActionStart | ActionData | CommonData | Progress | Initialize | Terminate | ShowDialog,
        /// <summary>
        /// These flags sum to 0x1FDF. Progress equals PropertyDump and Initialize equals Verbose,
        /// so this mask differs from ExternalUI only by the Terminate and ShowDialog bits (0x6000).
        /// </summary>
        MsiLogMode = FatalExit | Error | Warning | User | Info | ResolveSource | OutOfDiskSpace
                     | ActionStart | ActionData | CommonData | PropertyDump | Verbose,
      };

      /// <summary>
      /// Passed as the level argument of MsiConfigureProductEx. Minimum is 1 and Maximum is 0xFFFF
      /// (65535).
      /// </summary>
      public enum MsiInstallLevel
      {
        Default = 0,
        Minimum = 1,
        Maximum = 0xFFFF,
      };

      /// <summary>
      /// The message type sits in the high byte. Shifting right by 24 gives its index, and its
      /// log-mode bit is 1 &lt;&lt; index. For example, Warning is 0x02000000 &gt;&gt; 24 = 2, so
      /// its bit is 4; CommonData 0x0B gives 0x800. All values fit in 32 bits, so the int casts in
      /// MsiInstallLogMode keep them whole.
      /// </summary>
      public enum MsiInstallMessage : long
      {
        FatalExit = 0x00000000L,     // high bit -> error
        Error = 0x01000000L,     // high bit -> error
        Warning = 0x02000000L,
        User = 0x03000000L,
        Info = 0x04000000L,
        FilesInUse = 0x05000000L,
        ResolveSource = 0x06000000L,
        OutOfDiskSpace = 0x07000000L,
        ActionStart = 0x08000000L,
        ActionData = 0x09000000L,
        Progress = 0x0A000000L,
        CommonData = 0x0B000000L,
        Initialize = 0x0C000000L,
        Terminate = 0x0D000000L,
        ShowDialog = 0x0E000000L,
      } 

      // State of an installed or advertised component or feature. 
      public enum MsiInstallState
      {
        NotUsed = -7,
        BadConfig = -6,
        Incomplete = -5,
        SourceAbsent = -4,
        MoreData = -3,
        InvalidArg = -2,
        Unknown = -1,
        Broken = 0,
        /// <summary>
        /// Advertised and Removed share the value 1, so converting 1 back to a name may give either
        /// one.
        /// </summary>
        Advertised = 1,
        Removed = 1,
        Absent = 2,
        Local = 3,
        Source = 4,
        Default = 5,
      };

      /// <summary>
      /// Values 0 to 5 are exclusive levels held in the low bits. The flags from bit 5 up are ORed
      /// onto one of them; for example, Basic | HideCancel = 3 | 0x20 = 0x23.
      /// </summary>
      public enum MsiInstallUILevel : uint
      {
        NoChange = 0,  // UI level is unchanged 
        Default = 1,  // default UI is used 
        None = 2,  // completely silent installation
        Basic = 3,  // simple progress only 
        Reduced = 4,  // authored UI, wizard dialogs suppressed 
        Full = 5,  // authored UI with wizards, progress, errors 

        // These flags can be "OR-ed" with one of the above to set other mode bits using InstallUILevel
        EndDialog = (1 << 7),  // display success/failure dialog at end of install 
        ProgressOnly = (1 << 6),  // display only progress dialog
        HideCancel = (1 << 5),  // do not display the cancel button in basic UI 
        SourceResOnly = (1 << 8),  // only display unresolved source notifications 
      };


      #endregion

      #region (-) native msi APIs

      /// <summary>
      /// CharSet.Auto binds the Unicode exports on Windows NT-based systems, so string and
      /// StringBuilder arguments marshal as UTF-16.
      /// </summary>
      [DllImport(MSI_LIB, CharSet = CharSet.Auto)]
      public static extern MsiError
        MsiConfigureProductEx(string product,
                              MsiInstallLevel level,
                              MsiInstallState installState,
                              string commandLine);



      [DllImport(MSI_LIB, CharSet = CharSet.Auto)]
      public static extern MsiError MsiInstallProduct(string product, string commandLine);


      /// <summary>
      /// Returns the handler that was set before. The delegate passed in must stay referenced for
      /// as long as it is registered, because native code keeps only a function pointer that the
      /// garbage collector cannot see.
      /// </summary>
      [DllImport(MSI_LIB, CharSet = CharSet.Auto)]
      public static extern MsiInstallUIHandler MsiSetExternalUI(MsiInstallUIHandler handler,
                                                             MsiInstallLogMode filter, IntPtr context);
      /// <summary>
      /// This function sets the internal UI level. 
      /// </summary>
      [DllImport(MSI_LIB, CharSet = CharSet.Auto)]
      public static extern MsiInstallUILevel MsiSetInternalUI(MsiInstallUILevel level, ref IntPtr parentWindow);
  
  
      /// <summary>
      /// This function is used to enable installer logging in a caller's process. Enabling the log causes all 
      /// error, status, and verbose messages to be written to the specified file. 
      /// This also determines whether an error code indicating failure is returned to the caller.
      /// </summary>
      /// <param name="logMode">The MsiInstallLogMode value that indicates output based on message type.</param>
      /// <param name="logFile">The full path and name of the log file. </param>
      /// <param name="logAttributes">Specifies what operation should be performed on the log. </param>
      [DllImport(MSI_LIB, CharSet = CharSet.Auto)]
      public static extern MsiError MsiEnableLog(MsiInstallLogMode logMode, string logFile, MsiLogAttribute logAttributes);


      /// <summary>
      /// This function enumerates the Product code of an installed product related to this upgrade code.
      /// Details refer to: http://msdn.microsoft.com/en-us/library/aa370345(VS.85).aspx
      /// </summary>
      /// <param name="upgradeCode">A string that contains the GUID of the Upgrade code whose related products are to be enumerated. 
      /// The braces are required.</param>
      /// <param name="reserved">This parameter is reserved for future use and must be zero. </param>
      /// <param name="index">The index of the related product to retrieve.</param>
      /// <param name="product">The returned product code GUID that belongs to the specified upgrade code or products by index. </param>
      /// <returns>if function succeeds, return value is ERROR_SUCCESS. 
      /// All other values indicate an error code and function failed in that case.</returns>
      [DllImport(MSI_LIB, CharSet = CharSet.Auto)]
      public static extern MsiError MsiEnumRelatedProducts(string upgradeCode, uint reserved, uint index, StringBuilder product);


      /// <summary>
      /// The MsiGetProductInfo function gets attributes of a product that is advertised or installed.
      /// </summary>
      /// <param name="productcode">The ProductCode that specifies the product of interest. The braces are required.</param>
      /// <param name="property">The Property to be queried.</param>
      /// <param name="value">Receives the information for the Property. If szBuffer is NULL, pcchValueBuf receives the number of characters (not including the terminating null character).</param>
      /// <param name="valueSize">The maximum size, in characters of the buffer pointed to by szBuffer, including the terminating null character. On return, the value contains the number of characters written. </param>
      [DllImport(MSI_LIB , CharSet = CharSet.Auto)]
      public static extern MsiError MsiGetProductInfo(string productcode, string property, StringBuilder value, ref uint valueSize);

      [DllImport(MSI_LIB, CharSet = CharSet.Auto)]
      public static extern MsiError MsiOpenProduct(string product, out IntPtr handle);

      /// <summary>
      /// In Transact mode, edits are kept only if MsiDatabaseCommit is called before the database
      /// handle is closed.
      /// </summary>
      [DllImport(MSI_LIB, CharSet = CharSet.Auto)]
      public static extern MsiError MsiOpenDatabase(string path, MsiDbPersistMode persist, out IntPtr handle);

      [DllImport(MSI_LIB, CharSet = CharSet.Auto)]
      public static extern MsiError MsiDatabaseOpenView(IntPtr database, string query, out IntPtr view);

      /// <summary>
      /// Pass IntPtr.Zero as the record when the query has no ? parameters.
      /// </summary>
      [DllImport(MSI_LIB, CharSet = CharSet.Auto)]
      public static extern MsiError MsiViewExecute(IntPtr view, IntPtr record);

      /// <summary>
      /// Ends execution of the view; the view handle still needs MsiCloseHandle afterwards.
      /// </summary>
      [DllImport(MSI_LIB, CharSet = CharSet.Auto)]
      public static extern MsiError MsiViewClose(IntPtr view);

      /// <summary>
      /// Releases handles from MsiOpenProduct, MsiOpenDatabase and MsiDatabaseOpenView. No strings
      /// cross this call, so no CharSet is set.
      /// </summary>
      [DllImport(MSI_LIB)]
      public static extern MsiError MsiCloseHandle(IntPtr handle);

      /// <summary>
      /// Writes pending Transact changes. Closing the database handle without this call discards
      /// them.
      /// </summary>
      [DllImport(MSI_LIB, CharSet = CharSet.Auto)]
      public static extern MsiError MsiDatabaseCommit(IntPtr database);

      #endregion

      #region (-) nested enumerations

      /// <summary>
      /// Database open mode 
      /// </summary>
      public enum MsiDbPersistMode
      {
        ReadOnly = 0,
        Transact = 1,
        Direct = 2,
        Create = 3,
        CreateDirect = 4,
        PatchFile = 16,  // MSIDBOPEN_PATCHFILE for the Unicode exports that CharSet.Auto binds
      };

      /// <summary>
      /// MSI error codes
      /// </summary>
      public enum MsiError : uint
      {
        /// <summary>
        /// NoError and Success are the same value, 0, so a comparison with either one matches.
        /// </summary>
        NoError = 0,
        Success = 0,
        FileNotFound = 2,
        AccessDenied = 5,
        InvalidHandle = 6,
        NotEnoughMemory = 8,
        InvalidData = 13,
        OutOfMemory = 14,
        InvalidParameter = 87,
        OpenFailed = 110,
        DiskFull = 112,
        CallNotImplemented = 120,
        BadPathName = 161,
        NoData = 232,
        /// <summary>
        /// Returned when the buffer and size passed in are too small for the value.
        /// </summary>
        MoreData = 234,
        /// <summary>
        /// Marks the end of an index-based enumeration such as MsiEnumRelatedProducts.
        /// </summary>
        NoMoreItems = 259,
        Directory = 267,
        FileInvalid = 1006,
        AppHelpBlock = 1259,
        InstallServiceFailure = 1601,
        InstallUserExit = 1602,
        InstallFailure = 1603,
        InstallSuspend = 1604,
        UnknownProduct = 1605,
        UnknownFeature = 1606,
        UnknownComponent = 1607,
        UnknownProperty = 1608,
        InvalidHandleState = 1609,
        BadConfiguration = 1610,
        IndexAbsent = 1611,
        InstallSourceAbsent = 1612,
        InstallPackageVersion = 1613,
        ProductUninstalled = 1614,
        BadQuerySyntax = 1615,
        InvalidField = 1616,
        InstallAlreadyRunning = 1618,
        InstallPackageOpenFailed = 1619,
        InstallPackageInvalid = 1620,
        InstallUIFailure = 1621,
        InstallLogFailure = 1622,
        InstallLanguageUnsupported = 1623,
        InstallTransformFailure = 1624,
        InstallPackageRejected = 1625,
        FunctionNotCalled = 1626,
        FunctionFailed = 1627,
        InvalidTable = 1628,
        DatatypeMismatch = 1629,
        UnsupportedType = 1630,
        CreateFailed = 1631,
        InstallTempUnwritable = 1632,
        InstallPlatformUnsupported = 1633,
        InstallNotUsed = 1634,
        PatchPackageOpenFailed = 1635,
        PatchPackageInvalid = 1636,
        PatchPackageUnsupported = 1637,
        ProductVersion = 1638,
        InvalidCommandLine = 1639,
        InstallRemoteDisallowed = 1640,
        SuccessRebootInitiated = 1641,
        PatchTargetNotFound = 1642,
        InstallTransformRejected = 1643,
        InstallRemoteProhibited = 1644,
        InvalidDataType = 1804,
        BadUserName = 2202,
        SucessRebootRequired = 3010,
        /// <summary>
        /// The unsigned form of the HRESULT 0x80004005. It fits only because the underlying type is
        /// uint.
        /// </summary>
        E_Fail = 0x80004005
      }
     
      #endregion
    }
}

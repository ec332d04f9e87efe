namespace LandaRia
{
    public partial class SPIBase
    {
        /// <summary>
        /// Values for program ID's
        /// </summary>
        public enum SPIProgramIds
        {
            Unknown = 0,
            Miscellaneous = 1,
            SyncFiles = 2,
            SyncDeskTop = 3,
            SyncScheduler = 4,
            SyncStatus = 5,
            SyncPreview = 6,
            SyncCmd = 7,
            SPIAlert = 8,
            SyncStatusD = 9,
            ComService = 10,
            SyncLockStatus = 11,
            SyncSchedMgr = 12,
            SyncEndpoint = 13,              // Formerly MELRADEX_ConfigService.exe
            SPIComConfig = 14,
            SelbeVex = 15,
            SyncLog = 17,  
            SPIRemoteCmd = 18,
            SyncEndpointAgent = 19,
            MFTStatus = 20,
            Website = 21,
            Communications = 22,
            ClientAgentConfig = 23,
            MFTAPI = 24,
            MFTAPIWebsite = 25,

        } // MELRADEXProgramIds


        /// <summary>
        /// Windows API error codes.
        /// </summary>
        internal enum APIErrors
        {
            /// <summary>
            /// Matches the Win32 INVALID_HANDLE_VALUE sentinel when it is read as a signed int.
            /// </summary>
            INVALID_HANDLE_VALUE = -1,
            ERROR_SUCCESS = 0x0,                 // Same as no_error
            NO_ERROR = 0,                        // Same as error_success
            ERROR_FILE_NOT_FOUND = 0x2,
            ERROR_PATH_NOT_FOUND = 0x3,          // ERROR_PATH_NOT_FOUND
            ERROR_ACCESS_DENIED = 0x5,           // ERROR_ACCESS_DENIED
            ERROR_INVALID_DATA = 0xD,
            ERROR_INVALID_DRIVE = 0xF,
            ERROR_HANDLE_EOF = 38,
            ERROR_INVALID_NAME = 123,
            ERROR_EXTENDED_ERROR = 1208
        }


        /// <summary>
        /// Alternate values for subroutines to use to make sure they set program flow according to their internal
        /// requirements.
        /// </summary>
        public enum EnterExitTraceLevels
        {
            NoTracing = 0,
            Normal,
            ForceTracing
        }

        //* MELRADEXErrCodes
        /// <summary>
        /// Values that DLLs can use for positive return codes.
        /// </summary>
        public enum SPIErrCodes
        {
            UserCancel = 1001,                      // Operation canceled by user
            FileNotFound = 1002,                    // Cannot open path 'stuff'
            UnableToCreate = 1003,                  // Unable to create stuff
            NewFile = 1004,                         // New stuff configuration file w/default settings
            APIError = 1005,                        // API error
            WrongClass = 1006,                      // Parameter has wrong element or class
            WorkspaceOpenFail = 1007,               // Workspace open failure stuff
            DBOpenFail = 1008,                      // Database open fail
            NotFound = 1009,                        // Record not found
            Fail = 1010,                            // General failure
            NoTemp = 1011,                          // No temporary name available (exceeds MELRADEX_MaxConflict)
            OpenFail = 1012,                        // OpenFile API call failure
            FileAttrFail = 1013,                    // Unable to get file attribute information with FindFirstFile()
            NoFileHandle = 1014,                    // FileHandle equals 0 or INVALID_HANDLE_VALUE
            FileAttrChanged = 1015,                 // File attributes changed during operation
            RenameFail = 1016,                      // Unable to rename
            DeleteFail = 1017,                      // Unable to delete file
            DateStampFail = 1018,                   // Unable to date stamp file
            WrongStatus = 1019,                     // Wrong status message passed
            Unlicensed = 1020,                      // Product Is Not Licensed To Run
            LicMalfunction = 1021,                  // Licence parametres has been changed. Please feel license code
            MsgInitFailed = 1022,                   // InitializeMsgApp failed
            NoAgent = 1023,                         // Unable to connect to Surelink

            /// <summary>
            /// From here on the codes name .NET and ADO.NET exception types instead of operation
            /// failures.
            /// </summary>
            ExObj = 1024,
            NullReference = 1025,
            AppDomainUnloaded = 1026,
            Application = 1027,
            Argument = 1028,
            ArgumentNull = 1029,
            ArgumentOutOfRange = 1030,
            Arithmetic = 1031,
            ArrayTypeMismatch = 1032,
            BadImageFormat = 1033,
            CannotUnloadAppDomain = 1034,
            DivideByZero = 1036,
            DllNotFound = 1037,
            DuplicateWaitObject = 1038,
            Format = 1039,
            IndexOutOfRange = 1040,
            InvalidCast = 1041,
            InvalidOperation = 1042,
            NotFiniteNumber = 1043,
            ObjectDisposed = 1044,
            Overflow = 1045,
            SPIException = 1046,
            DataConstraint = 1047,
            DataException = 1048,
            DBConcurrency = 1049,
            DeletedRowInaccessible = 1050,
            DuplicateName = 1051,
            DataEvaluate = 1052,
            InRowChangingEvent = 1053,
            InvalidConstraint = 1054,
            DataInvalidExpression = 1055,
            MissingPrimaryKey = 1056,
            NoNullAllowed = 1057,
            DataOperationAborted = 1058,
            RowNotInTable = 1059,
            DataStrongTyping = 1060,
            DataSyntaxError = 1061,
            TypedDataSetGenerator = 1062,
            DataVersionNotFound = 1063,
            InvalidUser = 1064,
            InvalidPswd = 1065,
            NotAuthorized = 1066

        } // MELRADEXErrCodes

        /// <summary>
        /// Additonal options that can be set to control execution
        /// </summary>
        public enum SPIAppOption
        {
            None = 0,
            Turbo = 1
        }


        /// <summary>
        /// Values match the Win32 LOCALE_SYSTEM_DEFAULT and LOCALE_USER_DEFAULT identifiers.
        /// </summary>
        private enum LocaleDefaultType
        {
            LOCALE_SYSTEM_DEFAULT = 2048,
            LOCALE_USER_DEFAULT = 1024,
        }


        /// <summary>
        /// Values are the Win32 LCTYPE constants and must keep their exact numbers to be passed to
        /// locale APIs.
        /// </summary>
        private enum LocaleTypes
        {
            LOCALE_FONTSIGNATURE = 88,
            LOCALE_ICENTURY = 36,
            LOCALE_ICOUNTRY = 5,
            LOCALE_ICURRDIGITS = 25,
            LOCALE_ICURRENCY = 27,
            LOCALE_IDATE = 33,
            LOCALE_IDAYLZERO = 38,
            LOCALE_IDEFAULTCODEPAGE = 11,
            LOCALE_IDEFAULTCOUNTRY = 10,
            LOCALE_IDEFAULTLANGUAGE = 9,
            LOCALE_IDIGITS = 17,
            LOCALE_IINTLCURRDIGITS = 26,
            LOCALE_ILANGUAGE = 1,
            LOCALE_ILDATE = 34,
            LOCALE_ILZERO = 18,
            LOCALE_IMEASURE = 13,
            LOCALE_IMONLZERO = 39,
            LOCALE_INEGCURR = 28,
            LOCALE_INEGNUMBER = 4112,
            LOCALE_INEGSEPBYSPACE = 87,
            LOCALE_INEGSIGNPOSN = 83,
            LOCALE_INEGSYMPRECEDES = 86,
            LOCALE_IPOSSEPBYSPACE = 85,
            LOCALE_IPOSSIGNPOSN = 82,
            LOCALE_IPOSSYMPRECEDES = 84,
            LOCALE_ITIME = 35,
            LOCALE_ITLZERO = 37,
            /// <summary>
            /// This is the high-bit flag, written as int.MinValue so it fits the signed enum.
            /// </summary>
            LOCALE_NOUSEROVERRIDE = -2147483648,
            LOCALE_S1159 = 40,
            LOCALE_S2359 = 41,
            LOCALE_SABBREVCTRYNAME = 7,
            LOCALE_IFIRSTDAYOFWEEK = 4108,
            LOCALE_SABBREVDAYNAME1 = 49,
            LOCALE_SABBREVDAYNAME2 = 50,
            LOCALE_SABBREVDAYNAME3 = 51,
            LOCALE_SABBREVDAYNAME4 = 52,
            LOCALE_SABBREVDAYNAME5 = 53,
            LOCALE_SABBREVDAYNAME6 = 54,
            LOCALE_SABBREVDAYNAME7 = 55,
            LOCALE_SABBREVLANGNAME = 3,
            LOCALE_SABBREVMONTHNAME1 = 68,
            LOCALE_SABBREVMONTHNAME10 = 77,
            LOCALE_SABBREVMONTHNAME11 = 78,
            LOCALE_SABBREVMONTHNAME12 = 79,
            LOCALE_SABBREVMONTHNAME13 = 4111,
            LOCALE_SABBREVMONTHNAME2 = 69,
            LOCALE_SABBREVMONTHNAME3 = 70,
            LOCALE_SABBREVMONTHNAME4 = 71,
            LOCALE_SABBREVMONTHNAME5 = 72,
            LOCALE_SABBREVMONTHNAME6 = 73,
            LOCALE_SABBREVMONTHNAME7 = 74,
            LOCALE_SABBREVMONTHNAME8 = 75,
            LOCALE_SABBREVMONTHNAME9 = 76,
            LOCALE_SCOUNTRY = 6,
            LOCALE_SCURRENCY = 20,
            LOCALE_SDATE = 29,
            LOCALE_SDAYNAME1 = 42,
            LOCALE_SDAYNAME2 = 43,
            LOCALE_SDAYNAME3 = 44,
            LOCALE_SDAYNAME4 = 45,
            LOCALE_SDAYNAME5 = 46,
            LOCALE_SDAYNAME6 = 47,
            LOCALE_SDAYNAME7 = 48,
            LOCALE_SDECIMAL = 14,
            LOCALE_SENGCOUNTRY = 4098,
            LOCALE_SENGLANGUAGE = 4097,
            LOCALE_SGROUPING = 16,
            LOCALE_SINTLSYMBOL = 21,
            LOCALE_SLANGUAGE = 2,
            LOCALE_SLIST = 12,
            LOCALE_SLONGDATE = 32,
            LOCALE_SMONDECIMALSEP = 22,
            LOCALE_SMONGROUPING = 24,
            LOCALE_SMONTHNAME1 = 56,
            LOCALE_SMONTHNAME10 = 65,
            LOCALE_SMONTHNAME11 = 66,
            LOCALE_SMONTHNAME12 = 67,
            LOCALE_SMONTHNAME2 = 57,
            LOCALE_SMONTHNAME3 = 58,
            LOCALE_SMONTHNAME4 = 59,
            LOCALE_SMONTHNAME5 = 60,
            LOCALE_SMONTHNAME6 = 61,
            LOCALE_SMONTHNAME7 = 62,
            LOCALE_SMONTHNAME8 = 63,
            LOCALE_SMONTHNAME9 = 64,
            LOCALE_SMONTHOUSANDSEP = 23,
            LOCALE_SNATIVECTRYNAME = 8,
            LOCALE_SNATIVEDIGITS = 19,
            LOCALE_SNATIVELANGNAME = 4,
            LOCALE_SNEGATIVESIGN = 81,
            LOCALE_SPOSITIVESIGN = 80,
            LOCALE_SSHORTDATE = 31,
            LOCALE_STHOUSAND = 15,
            LOCALE_STIME = 30,
            LOCALE_STIMEFORMAT = 4099,
        }


        /// <summary>
        /// Product categories that product ID's are grouped into.
        /// </summary>
        public enum ProductCategories
        {
            None = 0,
            MFTServer = 1,
            MFTClient = 2,
            SureSync = 3,
            SyncLockStatus = 4,
            SPIComService = 5,
            MigratePro = 6,
            SQLProtect = 7,
            SyncEndpoint = 9,
            MFTHub = 10,
            SPISyncWeb = 11,
        } // ProductCategories
    }
}

namespace EvroVik
{
    /// <summary>Represents the class of a control object.</summary>
    public enum ControlClass
    {
        /// <summary>Represents a control of no class</summary>
        InvalidControl = 0,
        /// <summary>Represents an Input Control</summary>
        InputControl = 1,
        /// <summary>Represents a Preference Control</summary>
        PrefControl = 2,
        /// <summary>Represents a Configuration Control</summary>
        ConfigControl = 3,
        /// <summary>Represents an Unsaved Control</summary>
        UnsavedControl = 4,
        /// <summary>Represents a control of All Classes.</summary>
        ControlClassAll = 5,
        /// <summary>Represents an alignment control.</summary>
        ALIGN = 6,
    }

    /// <summary>
    /// Represents the type of control
    /// </summary>
    public enum ControlType
    {
        /// <summary>Represents a control of null type</summary>
        NullDisplayType = 0,
        /// <summary>Represents a control that displays a slide bar.</summary>
        SlideBar = 1,
        /// <summary>Represents a control that displays a check box.</summary>
        CheckBox = 2,
        /// <summary>Represents a control that displays a pull down list.</summary>
        PullDownList = 3,
        /// <summary>Represents a control that displays a number.</summary>
        Number = 4,
        /// <summary>Represents a control that displays a text box.</summary>
        Text = 5,
        /// <summary>Represents a control that displays a non-editable text box.</summary>
        StaticText = 6,
        /// <summary>Represents a control that displays a date picker box.</summary>
        Date = 7,
        /// <summary>Represents a control that displays a time picker box.</summary>
        Time = 8,
        /// <summary>Represents a control that displays a group of edit boxes for IP Address; ie: 192.168.1.1</summary>
        IPAddress = 9,
        /// <summary>Represents a button that indicates increment or decrement.</summary>
        UpDown = 10,
        /// <summary>Represents a button that indicates increment or decrement for opposite semantics left / right.</summary>
        UpDownLeftRight = 11,
        /// <summary>Represents a control that has a status.</summary>
        StatusType = 12,
        /// <summary>Represents a control that has actions.</summary>
        ActionType = 13,
        /// <summary>Represents the channel edit function.</summary>
        ChannelEditType = 14,
        /// <summary>Represents the service function.</summary>
        ServiceType = 15,
        /// <summary>Represents the lamp entry function.</summary>
        LampEntryType = 16,
        /// <summary>Represents a control driven through the interface box.</summary>
        INTERFACE_BOX = 17,
    }

    /// <summary>
    /// A collection of the error codes that can be sent out in an error message.
    /// </summary>
    [System.ComponentModel.TypeConverter(typeof(Common.ComponentModel.EnumConverter))]
    public enum EErrors
    {
        /// <summary>
        /// Some names share a value, such as kErrNull and kSuccess at 0, and kErrNotSupported and
        /// kErrSWBug at 12; conversion of those values to text may yield either name.
        /// </summary>
        kErrNull = 0,
        // old errors
        kErrNotQueryable = 2,
        kErrInvalidParameter = 3,
        kErrTooManyParameters = 4,
        kErrTooFewParameters = 5,
        kErrNoSource = 6,
        kErrNotExecuted = 7,
        kErrChecksum = 8,
        kErrUnknownRequest = 9,
        kErrBitError = 10,
        kErrRxBreak = 11,
        kErrNotSupported = 12,      // same value as kErrSWBug
        kErrSWBug = 12,       // obsolete - use kErrNotSupported
        kErrAutoDiscovery = 13,
        kErrHWDetect = 14,
        kErrReplication = 15,
        kErrFlash = 16,
        kErrMemoryAlloc = 17,
        kErrDomain = 18,
        kErrKernel = 19,
        kErrDataManager = 20,
        kErrHWInitialization = 21,
        kErrNoPrefences = 22,
        // new errors
        kSuccess = 0,
        /// <summary>
        /// Codes from 100 up belong to the newer scheme; values between 22 and 100 are unassigned.
        /// </summary>
        kCommunicationError = 100,
        kControlNotFound = 101,
        kSubControlNotFound = 102,
        kWrongControlType = 103,
        kInvalidValue = 104,
        kDisabledControl = 105,
        kInvalidLanguage = 106,
        kExceededListSize = 107,
        kExceededTextSize = 108,
        kBadPointer = 109,
        kTimeout = 110,
        kBadComms = 111,
        kHwFailed = 112,
        kBadFile = 113,
        kNoMemory = 114,
        kNotImplemented = 115,
        kInvalidToken = 116,
        kInvalidAccessGroup = 117,
        kTryAgainLater = 118,
        // WebServices Warnings
        kWarnWSNull = 400,
        kWarnWSLoginFailed = 401,
        kWarnWSLogoutFailed = 402,
        kWarnWSAddUserFailed = 403,
        kWarnWSDeleteUserFailed = 404,
        kWarnWSAddGroupFailed = 405,
        kWarnWSSetGroupFailed = 406,
        kWarnWSCreateDomainFailed = 407,
        kWarnWSJoinDomainFailed = 408,
        kWarnWSPasswdChangeFailed = 409,
        kWarnWSGetGroupFailed = 410,
        kWarnWSGetUserList = 411,
        kWarnWSGetDomain = 412,
        kWarnWSSetDomain = 413,
        // WebServices Debugging
        kDebugWSSystem = 420,
        kDebugWSDiscovery = 430,
        // General Warnings
        kWarnPost = 440,
        kLogUserInterface = 450,
        // Generic SW Warnings
        kWarnSW = 500,
        kWarnBadComms = 501,
        kWarnDomainKeyRead = 502,
        kWarnNetwork = 503,
        kWarnTime = 504,
        kWarnAccessGroup = 505,
        kWarnKernel = 506,
        kWarnEeprom = 507,
        // Generic SW Debugging
        kDebugProfile = 600,
        // Generic Fixme Statements
        kFyiNull = 900,
        kFyiPower = 901,
        kFyiAddress = 902,
        kFyiActiveProj = 903,
        kFyiBaudRate = 904,
        kFyiStandby = 905,
        kFyiSignalInfo = 906,
        kFyiOsd = 907,
        kFyiShutter = 909,
        kFyiChannel = 910,
        kFyiPicMute = 911,
        kFyiPIP = 912,
        kFyiLamp = 913,
        kFyiEngine = 914,
        kFyiEthernet = 915,
        kFyiTime = 916,
        kFyiUserManip = 917,
        kFyiDomainManip = 918,
        // Generic diagnostic
        kFyiDiagnostic = 999,
        // add a level for make warnings
        // use as value sent in Notify,sent when fault detected
        // option for display in ErrorMessage block is kMkSys + value of fault
        kErrMakeWarning = 10000,
        // add a level for make clear warnings
        // use as value sent in Notify,sent when fault clears
        // option for display in ErrorMessage block is kMkClear + value of fault
        kErrMakeClear = 20000,
        //Tacm Errors
        kErrTacmFile = 3000,
        kErrTacmSWExit = 3001,
        kErrTacmPipe = 3002,
        kErrTacmI2C = 3003,
        kErrTacmUnknown = 3004,
        kErrTacmSelfTest = 3005,
        //Tacm WARNINGS
        kWarnTacmScript = 3500,
        kWarnTacmSelfTest = 3501,
        //Tacm Connection Debugging
        kFyiTacmThread = 3900,
        kFyiTacmClass = 3901,
        kFyiTacmButton = 3902,
        kFyiTacmInput = 3903,
        kFyiTacmGPIO = 3904,
        kFyiTacmRelay = 3905,
        kFyiTacmLed = 3906,
        kFyiTacmBuzzer = 3907,
        kFyiTacmCommand = 3908,
        kFyiTacmAutoScript = 3909,
        kFyiTacmCue = 3910,
        // Media Box Errors
        kErrMBInvalidMessage = 4000,
        kErrMBAlreadyExists = 4001,
        kErrMBDoesNotExist = 4002,
        kErrMBFileCreation = 4003,
        kErrMBNoResponse = 4004,
        kErrMBNotPlaying = 4200,
        kErrMBNotStopped = 4201,
        kErrMBScheduleConflict = 4400,
    }
}

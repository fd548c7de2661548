/*
 * Named values shared across the program: the tablet's and the main window's states, the reception
 * mode, the update and startup steps, and the result codes of the card-authentication service and
 * of the portrait read. Some enums fix every value explicitly. Where they do not, members count up
 * by one from zero in declaration order, so inserting or reordering a member changes the value of
 * every member after it.
 */
namespace FaceCooperation
{
    /// <summary>
    /// What the tablet is doing, as the PC last saw it; Unconnected until the tablet starts up.
    /// </summary>
    public enum TabletState
    {
        /// <summary>
        /// Unconnected is 0, the default of any TabletState field that was never assigned; the rest
        /// count up by one, so Idle is 1 and PinAuthSelect is 16.
        /// </summary>
        Unconnected = 0,
        Idle,
        Startup,
        SendUpdateFile,
        WaitingForCustomer,
        ProcessingCustomer,
        ProcessingError,
        ProcessingTimedError,
        InsuranceError,
        ReceptionClosed,
        PerformingUpdate,
        StaffModePasscodeWait,
        StaffModeWaitingCard,
        StaffModeProcesing,
        SpRequest,
        BioAuthSelect,
        PinAuthSelect
    }

    /// <summary>
    /// Values count up from Initial = 0 to Stopped = 6; the main window chooses which buttons to
    /// enable from this state.
    /// </summary>
    public enum MainState
    {
        Initial = 0,
        ReceptionOpen,
        ReceptionClosed,
        ReceptionTimeOut,
        /// <summary>
        /// The main window sets ReceptionOpenRetry after a failed start while retries remain, and
        /// sets Initial once they are used up.
        /// </summary>
        ReceptionOpenRetry,
        NotRegistered,
        Stopped
    }

    /// <summary>
    /// The service's reception mode, as ModeInquiry reports it and SetMode sends it to the tablet.
    /// </summary>
    public enum Mode : uint
    {
        /// <summary>
        /// The values are fixed explicitly, so reordering the members does not change them; the
        /// underlying type is uint.
        /// </summary>
        UNASSISTED_FULL = 0,
        UNASSISTED_PIN_ONLY = 1,
        ASSISTED = 2
    }

    public enum AuthType : uint
    {
        /// <summary>
        /// Explicit values 0 to 2 on a uint base, fixed against reordering.
        /// </summary>
        Card = 0,
        Iphone = 1,
        Android = 2
    }

    /// <summary>
    /// The prescription choice the tablet sends as one byte of the record payload.
    /// </summary>
    public enum PrescriptionType : byte
    {
    }

    /// <summary>
    /// How an authentication ended, beside its ErrorCode.
    /// </summary>
    public enum AdditionalFlag
    {
        /// <summary>
        /// None is 0, the default of an unset flag; Success through FailurePinRemain2 follow as 1
        /// to 10.
        /// </summary>
        None = 0,
        Success,
        SuccessBut3MonthExpire,
        SuccessButFirstReg,
        SuccessButCerExpired,
        DelayedFailure,
        Failure,
        FatalFailure,
        CommFailure,
        FailurePinRemain1,
        FailurePinRemain2
    }

    public enum StartupMode
    {
        /// <summary>
        /// RebootTablet is 0, so it is also the value of an unassigned StartupMode.
        /// </summary>
        RebootTablet,
        TabletRebootRequested,
        TabletReinitRequested,
        TabletBeginRecieved
    }

    public enum UpdateState
    {
        /// <summary>
        /// Inactive is 0, the default; the other steps take 1 to 11 in declaration order,
        /// WaitingForRestart being 11.
        /// </summary>
        Inactive = 0,
        WaitingForBeginUpdates,
        SendUpdateInfo,
        WaitingForReadyToUpdate,
        SendAppUpdate,
        WaitingForAppComplete,
        SendOsUpdate,
        WaitingForOsComplete,
        ForceReboot,
        CompleteUpdates,
        WaitingForShutdown,
        WaitingForRestart
    }

    public enum PreferedEnding
    {
        /// <summary>
        /// CleanupManager asks the update manager for Shutdown when it closes reception.
        /// </summary>
        Shutdown,
        Restart
    }

    public enum ApiFinalizer
    {
        NotNeeded,
        Needed
    }

    /// <summary>
    /// Its name is the action text passed to the service's Setup.
    /// </summary>
    public enum OnshiAuthAction
    {
        /// <summary>
        /// As the only member, update is 0 and also the default of the type.
        /// </summary>
        update
    }

    public enum LightCode
    {
        LightOff,
        LightOn
    }

    public enum FT_STATUS
    {
        /// <summary>
        /// FT_OK is 0, so an unassigned FT_STATUS reads as FT_OK.
        /// </summary>
        FT_OK = 0
    }

    public enum PowerResult
    {
        /// <summary>
        /// Success is 0 and Error is 1, so a zeroed PowerResult reads as Success.
        /// </summary>
        Success = 0,
        Error
    }

    /// <summary>
    /// Result codes of the card-authentication service. A code written in a name has that value.
    /// </summary>
    public enum OnshiError : uint
    {
        /// <summary>
        /// E_SUCCESS and OK share the value 0. When two names share a value, Enum.ToString may
        /// return either one, so a logged 0 can appear under either name.
        /// </summary>
        E_SUCCESS = 0,
        OK = E_SUCCESS,
        /// <summary>
        /// These names carry only their code. The enum is uint-based because codes such as
        /// 0x81000025 are above int.MaxValue, and casting such a value to int gives a negative
        /// number.
        /// </summary>
        E_RESERVED_0x00000005 = 0x00000005,
        E_RESERVED_0x00000008 = 0x00000008,
        E_RESERVED_0x02100001 = 0x02100001,
        E_RESERVED_0x03100001 = 0x03100001,
        E_RESERVED_0x03100002 = 0x03100002,
        E_RESERVED_0x03100003 = 0x03100003,
        E_RESERVED_0x03100004 = 0x03100004,
        E_RESERVED_0x03100006 = 0x03100006,
        E_RESERVED_0x04100001 = 0x04100001,
        E_RESERVED_0x04100011 = 0x04100011,
        E_RESERVED_0x04100012 = 0x04100012,
        E_RESERVED_0x81000025 = 0x81000025,
        E_RESERVED_0x81000030 = 0x81000030,
        E_RESERVED_0x81000032 = 0x81000032,
        E_RESERVED_0x81000033 = 0x81000033,
        E_RESERVED_0x81000034 = 0x81000034,
        E_RESERVED_0x81000035 = 0x81000035,
        E_RESERVED_0x81000036 = 0x81000036,
        E_RESERVED_0x8199999A = 0x8199999A,
        E_RESERVED_0x82000007 = 0x82000007,
        E_RESERVED_0x82000008 = 0x82000008,
        E_RESERVED_0x82000009 = 0x82000009,
        /// <summary>
        /// E_PIN_WRONG and E_PIN_WRONG_1 lie outside the consecutive block that follows.
        /// </summary>
        E_PIN_WRONG = 0x04000010,
        E_PIN_WRONG_1 = 0x04000011,
        /// <summary>
        /// Codes 0x01000001 to 0x0100002F run consecutively, one per name, with no gaps.
        /// </summary>
        E_ALREADY_IN_USE = 0x01000001,
        E_CARDREADER_ERROR_SCARD_W_REMOVED_CARD = 0x01000002,
        E_CARD_ACCESS_ERROR = 0x01000003,
        E_CARD_EJECTED = 0x01000004,
        /// <summary>
        /// CardEjectTimer keeps polling while CheckCardEject returns E_CARD_NOT_EJECT; any other
        /// code, errors included, stops it and runs its action.
        /// </summary>
        E_CARD_NOT_EJECT = 0x01000005,
        E_CARD_NOT_FOUND = 0x01000006,
        E_CARD_NOT_SUPPORTED = 0x01000007,
        E_CERTIFICATE_EXPIRED = 0x01000008,
        E_CERTIFICATE_IS_REVOKED = 0x01000009,
        E_CHANGED_TO_ANOTHER_MODE = 0x0100000A,
        E_CREDENTIAL_MANAGER_CONFIG_ERROR = 0x0100000B,
        E_DIFFERENT_MODES = 0x0100000C,
        E_DIFFERENT_SUBJECT_NAME = 0x0100000D,
        E_DISCONNECT_CARD_READER = 0x0100000E,
        E_EXPIRATION_WITHIN_3_MONTHS = 0x0100000F,
        E_EXPIRING_SOON = 0x01000010,
        E_FAILED_GET_INSURANCE_INFO_TO_REGISTER_DUE_TO_INTERMEDIATE_SERVER = 0x01000011,
        E_FAILED_GET_INSURANCE_INFO_TO_REGISTER_DUE_TO_INTERMEDIATE_SERVER_NWS = 0x01000012,
        E_FILE_READ_ERROR = 0x01000013,
        E_FIRSTLINK_FAILED = 0x01000014,
        E_GET_INSURANCE_INFO_FAILED = 0x01000015,
        E_INCORRECT_CREDENTIALS = 0x01000016,
        E_INSTITUTIONAL_CERTIFICATE_IS_EXPIRED = 0x01000017,
        E_INSTITUTIONAL_CERTIFICATE_IS_REVOKED = 0x01000018,
        E_INSTITUTIONAL_CERTIFICATE_NOT_FOUND = 0x01000019,
        E_INSTITUTIONAL_CERTIFICATE_VERIFY_ERROR = 0x0100001A,
        E_INSURANCE_INFO_INVALID = 0x0100001B,
        E_INSURANCE_INFO_NOT_FOUND = 0x0100001C,
        E_IS_NOT_REGISTERED = 0x0100001D,
        E_LOGIN_FAILED = 0x0100001E,
        E_MAINA_PORTAL_IS_STOPPED = 0x0100001F,
        E_MEMORY_ERROR = 0x01000020,
        E_MISMATCH_VER = 0x01000021,
        E_NEED_FIRSTLINK = 0x01000022,
        E_NETWORK_ERROR = 0x01000023,
        E_NOT_INITIALIZED = 0x01000024,
        E_OUTPUT_ERROR = 0x01000025,
        E_PARAM_ERROR = 0x01000026,
        E_PIN_BLOCKED = 0x01000027,
        E_REGIST_TERMINAL_INFO = 0x01000028,
        E_REQUEST_WAS_CANCELLED = 0x01000029,
        E_RW_NOT_CHECKED = 0x0100002A,
        E_RW_NOT_FOUND = 0x0100002B,
        E_SETTING_VALUE_IS_NOT_CORRECT = 0x0100002C,
        E_SHARING_VIOLATION = 0x0100002D,
        E_TOKEN_NOT_SUPPORTED = 0x0100002E,
        E_VER_READ = 0x0100002F,
        /// <summary>
        /// 0x7FFFFFFF is the largest value that also fits in an int.
        /// </summary>
        apiAccessErrorCode = 0x7FFFFFFF
    }

    /// <summary>
    /// Result codes of the portrait read.
    /// </summary>
    public enum F5FRKJNHErrorCode : uint
    {
        /// <summary>
        /// NoError and OK are both 0; the codes after them run from 1 to 28 without gaps.
        /// </summary>
        NoError = 0,
        OK = NoError,
        UnknownError = 1,
        InvalidParameter = 2,
        MemoryError = 3,
        SharingViolation = 4,
        ResourceManagerUnavailable = 5,
        FailedOpenReaderWriter = 6,
        CardFormatError = 7,
        NumberBCorrect = 8,
        PinBlocked = 9,
        /// <summary>
        /// PinWrong is 10, and PinWrongN is 10 + N for N from 1 to 9, so PinWrong3 is 13 and
        /// PinWrong9 is 19.
        /// </summary>
        PinWrong = 10,
        PinWrong1 = 11,
        PinWrong2 = 12,
        PinWrong3 = 13,
        PinWrong4 = 14,
        PinWrong5 = 15,
        PinWrong6 = 16,
        PinWrong7 = 17,
        PinWrong8 = 18,
        PinWrong9 = 19,
        InformationSignatureVerificationFailed = 20,
        CertificateKValidationFailed = 21,
        PublicKeyVerificationFailed = 22,
        AuthenticationResultVerificationFailed = 23,
        CardlibInternalError = 24,
        SWFileNotFound = 25,
        SWFileincorrect = 26,
        SWFileKeyNotFound = 27,
        CryptographicError = 28
    }
}

namespace QuadaRio.API
{
    /// <summary>
    /// Error codes of the cloud's ErrorCode field; the names are the server's code strings and,
    /// prefixed with "error_", their translation keys.
    /// </summary>
    public enum ErrorCodes
    {
        login_failed,
        unauthorized,
        forbidden,
        server_error,
        app_internal,
        canceled,
        unspecified,
    }

    public enum Right
    {
        USER = 0,
        ADMIN = 1,
        TECH_STAFF = 2,
        CUSTOMER_ADMIN = 3,
    }

    /// <summary>
    /// Sent to the server by name; the names are also translation keys.
    /// </summary>
    public enum GuestAccess
    {
        VIEW,
        CONTROL,
        FULL,
    }

    /// <summary>
    /// Lower case, as the server sends them: a status key reads "alarm:fire". unknown is the
    /// default, for a status the server did not give.
    /// </summary>
    public enum StatusType
    {
        unknown,
        normal,
        alarm,
        prealarm,
        fault,
        disabled,
        area,
        output,
    }

    /// <summary>
    /// Positive values are the server's device codes, the first field of extra_device_type; Nano2
    /// devices use 20 to 31. The others are given by the app from the address ID: gateways -1,
    /// zones and Zigbee devices below -1.
    /// </summary>
    public enum DeviceType
    {
        Zigbee = -4,
        ZigbeeArea = -3,
        Area = -2,
        GWP = -1,
        Unknown = 0,
        X2_Motion = 1,
        X2_Door = 2,
        X2_Vibration = 3,
        X2_FEPS = 4,
        X2_Input = 5,
        X2_MLT = 6,
        X2_NanoMotion = 7,
        LoraMini_RPT = 8,
        X2_Motion_1 = 20,
        X2_Door_1 = 21,
        X2_Climate_1 = 22,
        X2_Smoke = 23,
        X2_Input_1 = 24,
        X2_WaterAlarm = 25,
        X2_WaterLevel = 26,
        X2_WaterFlow = 27,
        X2_EnergyFlow = 28,
        X2_AirFlow = 29,
    }

    /// <summary>
    /// The server's numeric log type, sent as TypeData.
    /// </summary>
    public enum LogType
    {
        Unknown = 0,
        Alarm = 1, AlarmRestored = 2, Fault = 3, FaultRestored = 4, Prealarm = 5, PrealarmRestored = 6,
        Disabled = 7, Enabled = 8, AckAlarm = 9, AckFault = 10, AckPrealarm = 11,
        AddressChanged = 12, AddressInfoChanged = 13, AddressInfoRemoved = 14, ZoneChanged = 15,
        AreaDisabled = 16, AreaEnabled = 17, AreaEnabledHome = 18,
        ControlAreaDisable = 19, ControlAreaEnable = 20, ControlAreaEnableHome = 21,
        OutputHigh = 22, OutputLow = 23, ControlOutputHigh = 24, ControlOutputLow = 25,
        ControlOutputHigh1 = 26, ControlOutputLow1 = 27, ControlOutputHigh2 = 28, ControlOutputLow2 = 29,
        DoorOpen = 30, DoorClosed = 31, DoorLocked = 32, DoorUnlocked = 33, DoorBlocked = 34,
        ControlDoorOpen = 35, ControlDoorBlock = 36, ControlDoorLock = 37, ControlDoorUnlock = 38,
        ControlInputDisable = 39, ControlInputEnable = 40, ControlTestOff = 41, ControlTestOn = 42,
        Acknowledge = 43, GetInfo = 44, Reset = 45, LacEvent = 46, LacEventFail = 47,
        SmsServiceRequest = 48, MailServiceRequest = 49,
    }

    public enum DrawingDisplayType
    {
        NONE = 0,
        IMAGE = 1,
        MAP = 2,
    }
}

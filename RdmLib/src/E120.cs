/*
 * Holds the RDM constants shared by the request builder, the response parser and the programmer:
 * start codes, command classes, response types, parameter IDs and NACK reason codes. The values
 * follow ANSI E1.20, plus a block of IDs in the manufacturer range. Nothing here runs. Callers
 * copy a value into RdmRequest fields or compare a parsed RdmResponse field against one. Every
 * member is static readonly rather than const, so none can be a switch case label, and callers
 * compare with if chains as RdmProgrammer does.
 */
namespace RdmLib
{
    /// <summary>
    /// The class is abstract and its constructor protected, so it cannot be created directly and
    /// serves only to group the static values.
    /// </summary>
    public abstract class E120
    {
        protected E120() { }

        /// <summary>
        /// These are the default first two bytes of every request and response object. RdmResponse
        /// skips these two bytes when parsing instead of checking them.
        /// </summary>
        public static readonly byte SC_RDM = 0xCC;
        public static readonly byte SC_SUB_MESSAGE = 0x01;

        /// <summary>
        /// Each response class is its request class plus one, e.g. GET_COMMAND 0x20 is answered
        /// with GET_COMMAND_RESPONSE 0x21.
        /// </summary>
        public static readonly byte DISCOVERY_COMMAND = 0x10;
        public static readonly byte DISCOVERY_COMMAND_RESPONSE = 0x11;
        public static readonly byte GET_COMMAND = 0x20;
        public static readonly byte GET_COMMAND_RESPONSE = 0x21;
        public static readonly byte SET_COMMAND = 0x30;
        public static readonly byte SET_COMMAND_RESPONSE = 0x31;
        /// <summary>
        /// These are compared against the byte RdmResponse calls ResponseType. RdmProgrammer treats
        /// ACK as success. For ACK_TIMER it reads a big-endian delay from the first two parameter
        /// data bytes, in units of 100 ms.
        /// </summary>
        public static readonly byte RESPONSE_TYPE_ACK = 0x00;
        public static readonly byte RESPONSE_TYPE_ACK_TIMER = 0x01;
        public static readonly byte RESPONSE_TYPE_NACK_REASON = 0x02;
        public static readonly byte REPONSE_TYPE_ACK_OVERFLOW = 0x03;

        /// <summary>
        /// These are sent with DISCOVERY_COMMAND. RdmProgrammer uses all three, and parses the
        /// unique-branch reply by hand rather than through RdmResponse.
        /// </summary>
        public static readonly ushort DISC_UNIQUE_BRANCH = 0x0001;
        public static readonly ushort DISC_MUTE = 0x0002;
        public static readonly ushort DISC_UN_MUTE = 0x0003;

        /// <summary>
        /// Standard E1.20 parameter IDs. RdmProgrammer names DEVICE_INFO and QUEUED_MESSAGE
        /// directly, and Get or Set accept any of them as an argument.
        /// </summary>
        public static readonly ushort PROXIED_DEVICES =  0x0010;
        public static readonly ushort PROXIED_DEVICE_COUNT =  0x0011;
        public static readonly ushort COMMS_STATUS =  0x0015;	
        public static readonly ushort QUEUED_MESSAGE =  0x0020;
        public static readonly ushort STATUS_MESSAGES =  0x0030;
        public static readonly ushort STATUS_ID_DESCRIPTION =  0x0031;
        public static readonly ushort CLEAR_STATUS_ID =   0x0032;
        public static readonly ushort SUB_DEVICE_STATUS_REPORT_THRESHOLD = 0x0033;	
        public static readonly ushort SUPPORTED_PARAMETERS =  0x0050;
        public static readonly ushort PARAMETER_DESCRIPTION =  0x0051;	
        public static readonly ushort DEVICE_INFO =  0x0060;
        public static readonly ushort PRODUCT_DETAIL_ID_LIST =  0x0070;
        public static readonly ushort DEVICE_MODEL_DESCRIPTION =  0x0080;
        public static readonly ushort MANUFACTURER_LABEL =  0x0081;
        public static readonly ushort DEVICE_LABEL =   0x0082;
        public static readonly ushort FACTORY_DEFAULTS =   0x0090;
        public static readonly ushort LANGUAGE_CAPABILITIES =  0x00A0;
        public static readonly ushort LANGUAGE =   0x00B0;
        public static readonly ushort SOFTWARE_VERSION_LABEL =  0x00C0;
        public static readonly ushort BOOT_SOFTWARE_VERSION_ID =    0x00C1;
        public static readonly ushort BOOT_SOFTWARE_VERSION_LABEL =  0x00C2;
        public static readonly ushort DMX_PERSONALITY =  0x00E0;
        public static readonly ushort DMX_PERSONALITY_DESCRIPTION =  0x00E1;
        public static readonly ushort DMX_START_ADDRESS =  0x00F0;
        public static readonly ushort SLOT_INFO =  0x0120;
        public static readonly ushort SLOT_DESCRIPTION =  0x0121;
        public static readonly ushort DEFAULT_SLOT_VALUE =  0x0122;
        public static readonly ushort SENSOR_DEFINITION =  0x0200;
        public static readonly ushort SENSOR_VALUE =   0x0201;
        public static readonly ushort RECORD_SENSORS =  0x0202;
        public static readonly ushort DEVICE_HOURS =  0x0400;
        public static readonly ushort LAMP_HOURS =   0x0401;
        public static readonly ushort LAMP_STRIKES =   0x0402;
        public static readonly ushort LAMP_STATE =   0x0403;
        public static readonly ushort LAMP_ON_MODE =  0x0404;
        public static readonly ushort DEVICE_POWER_CYCLES = 0x0405;
        public static readonly ushort DISPLAY_INVERT = 0x0500;
        public static readonly ushort DISPLAY_LEVEL =  0x0501;
        public static readonly ushort PAN_INVERT =  0x0600;
        public static readonly ushort TILT_INVERT =  0x0601;
        public static readonly ushort PAN_TILT_SWAP =  0x0602;
        public static readonly ushort REAL_TIME_CLOCK = 0x0603;
        public static readonly ushort IDENTIFY_DEVICE =  0x1000;
        public static readonly ushort RESET_DEVICE =  0x1001;
        public static readonly ushort POWER_STATE =   0x1010 ;
        public static readonly ushort PERFORM_SELFTEST =  0x1020 ;
        public static readonly ushort SELF_TEST_DESCRIPTION =  0x1021 ;
        public static readonly ushort CAPTURE_PRESET =  0x1030;
        public static readonly ushort PRESET_PLAYBACK =  0x1031;
        /// <summary>
        /// IDs from 0x9000 up lie in the range E1.20 leaves to manufacturers, so the standard does
        /// not define their data. RdmProgrammer sends the first four with SET_COMMAND.
        /// </summary>
        public static readonly ushort ENTER_BOOTLOADER_MODE =         0x9000;
        public static readonly ushort EXIT_BOOTLOADER_MODE =          0x9001;
        public static readonly ushort PERFORM_FIRMWARE_UPGRADE =      0x9002;
        public static readonly ushort ERASE_FLASH =                   0x9003;
        public static readonly ushort LR_UID =                        0x9004;
        public static readonly ushort LR_DEVICE_INFO =                0x9010;
        public static readonly ushort LR_DEVICE_ID =                  0x9011;
        public static readonly ushort LR_DEVICE_MODEL_DESC =          0x9012;
        public static readonly ushort LR_MANUFACTURER_LABEL =         0x9013;
        /// <summary>
        /// These have no dedicated method in RdmProgrammer. A caller passes one to Get or Set and
        /// supplies the parameter data itself.
        /// </summary>
        public static readonly ushort LR_FS_MKFS =                    0x9100;
        public static readonly ushort LR_FS_OPEN_FILE =               0x9101;
        public static readonly ushort LR_FS_CLOSE_FILE =              0x9102;
        public static readonly ushort LR_FS_DATA =                    0x9103;
        public static readonly ushort LR_FS_RENAME_FROM =             0x9104;
        public static readonly ushort LR_FS_RENAME_TO =               0x9105;

        /*
            NACK Reasons
        */
        public static readonly ushort NR_UNKNOWN_PID =		0x0000;
        /// <summary>
        /// Sixteen-bit reason codes that a device puts in the parameter data of a NACK_REASON
        /// response. RdmProgrammer does not decode them and counts any NACK as failure.
        /// </summary>
        public static readonly ushort NR_FORMAT_ERROR =		0x0001;
        public static readonly ushort NR_HARDWARE_FAULT =		0x0002;
        public static readonly ushort NR_PROXY_REJECT =		0x0003;
        public static readonly ushort NR_WRITE_PROTECT =		0x0004;
        public static readonly ushort NR_UNSUPPORTED_COMMAND_CLASS =0x0005;
        public static readonly ushort NR_DATA_OUT_OF_RANGE =		0x0006;
        public static readonly ushort NR_BUFFER_FULL =		0x0007;
        public static readonly ushort NR_PACKET_SIZE_UNSUPPORTED =	0x0008;
        public static readonly ushort NR_SUB_DEVICE_OUT_OF_RANGE =	0x0009;
    }
}

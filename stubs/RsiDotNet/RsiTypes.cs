// Stand-in du SDK .NET du fabricant du lecteur HandKey (assemblage RsiDotNet) : seulement les types
// et membres qu'utilise handkeyclientcmd, écrits d'après leurs appelants.
using System;
using System.Runtime.InteropServices;

namespace RecogSys.RdrAccess
{
    public class RSI_ID
    {
        private String mId = "";

        public void SetID(String pId)
        {
            mId = pId;
        }

        public String GetID()
        {
            return mId;
        }
    }

    /// <summary>
    /// Gabarit de la main : 9 octets, à zéro à la création
    /// </summary>
    public unsafe class RSI_TEMPLATE
    {
        public byte* str = (byte*)NativeMemory.AllocZeroed(9);

        public void Set(byte[] pBytes)
        {
            for (int i = 0; i < 9 && i < pBytes.Length; i++)
            {
                str[i] = pBytes[i];
            }
        }

        ~RSI_TEMPLATE()
        {
            NativeMemory.Free(str);
        }
    }

    public enum RSI_AUTHORITY_LEVEL
    {
        RSI_AL_NONE,
        RSI_AL_USER,
        RSI_AL_INTERMEDIATE,
        RSI_AL_ADMINISTRATOR,
        RSI_AL_CARD_ADMIN,
        RSI_AL_SUPER_USER
    }

    public class RSI_USER_RECORD
    {
        public RSI_ID pID = new RSI_ID();
        public RSI_TEMPLATE pTemplateVector = new RSI_TEMPLATE();
        public ushort rejectThreshold;
        public byte timeZone;
        public RSI_AUTHORITY_LEVEL authorityLevel;
    }

    /// <summary>
    /// Horodatage du lecteur, années comptées depuis 2000
    /// </summary>
    public class RSI_TIME_DATE
    {
        public byte year;
        public byte month;
        public byte day;
        public byte hour;
        public byte minute;
        public byte second;
    }

    public class RSI_STATUS
    {
        // Nombre de logs en attente dans le lecteur
        public int dlog_rdy;
    }

    public enum RSI_DATALOG_FORMAT
    {
        RSI_DLF_SYSTEM_LOG_ON, RSI_DLF_SYSTEM_LOG_OFF, RSI_DLF_SYSTEM_FATAL_EXCEPTION, RSI_DLF_SYSTEM_OUT_OF_MEMORY,
        RSI_DLF_SYSTEM_FLASH_ERROR, RSI_DLF_SYSTEM_ASSERT, RSI_DLF_IDENTITY_VERIFIED, RSI_DLF_IDENTITY_REFUSED_INVALID,
        RSI_DLF_IDENTITY_REFUSE_DENIED, RSI_DLF_POWER_ACTIVITY_IGNORED, RSI_DLF_POWER_OFF_POWER_SAVER_ON,
        RSI_DLF_POWER_OFF_POWER_SAVER_OFF, RSI_DLF_POWER_ON_POWER_SAVER_ON, RSI_DLF_POWER_ON_POWER_SAVER_OFF,
        RSI_DLF_POWER_OFF_POWER_SAVER_ON_FINGER, RSI_DLF_POWER_OFF_POWER_SAVER_ON_ALARMED,
        RSI_DLF_POWER_ON_POWER_SAVER_ON_ALARMED, RSI_DLF_POWER_ON_POWER_SAVER_ON_FINGER, RSI_DLF_CLOCK_YEAR_2000,
        RSI_DLF_CARD_USER_IDENTIFIED, RSI_DLF_CARD_USER_VERIFIED, RSI_DLF_IDENTITY_VERIFIED_BROADCAST,
        RSI_DLF_IDENTITY_IDENTIFIED_BROADCAST, RSI_DLF_IDENTITY_VERIFIED_RETAINED, RSI_DLF_IDENTITY_IDENTIFIED_RETAINED,
        RSI_DLF_STATION_ACTIVITY, RSI_DLF_STATION_ACTIVITY_RETAINED, RSI_DLF_STATION_ALARM, RSI_DLF_STATION_ALARM_RETAINED,
        RSI_DLF_DOOR_FORCED_OPEN, RSI_DLF_DOOR_OPEN_TOO_LONG, RSI_DLF_GUEST_PASS_TIME_UP, RSI_DLF_GUEST_PASS_USE_LIMIT,
        RSI_DLF_ADMIN_ENROLL, RSI_DLF_ADMIN_DELETE, RSI_DLF_DATABASE_CLEAR, RSI_DLF_NOTIFY_CARD_EXPIRED,
        RSI_DLF_NOTIFY_CARD_LIFE_EXCEEDED, RSI_DLF_NOTIFY_ATM_SUSPENDED, RSI_DLF_NOTIFY_PASSWORD_LIMIT_WARNING,
        RSI_DLF_NOTIFY_PASSWORDS_INCORRECT, RSI_DLF_NOTIFY_UNAUTHORIZED_PASSAGE_COMPLETE
    }

    public class RSI_DATALOG
    {
        public RSI_DATALOG_FORMAT format;
        public RSI_ID pOperand = new RSI_ID();
        public RSI_TIME_DATE pTimestamp = new RSI_TIME_DATE();
    }

    public enum RSI_MODEL
    {
        RSI_RDR_MODEL_HANDKEY,
        RSI_RDR_MODEL_RSCANNER
    }

    public class RSI_READER_INFO
    {
        public RSI_MODEL model;
        public int usersEnrolled;
    }

    public class CRsiDataBank
    {
    }

    public class RSI_DISPLAY_MESSAGE
    {
    }
}

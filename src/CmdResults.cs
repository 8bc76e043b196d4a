/*
 * Defines the objects that carry the outcome of board commands and the COM interfaces through
 * which they are read. SHDCmdResult holds the fields common to every reply: the transmission
 * result, an executed flag derived from it, the NACK code, any runtime exception, the demo flag
 * and the raw send result. Command-specific classes derive from it and add reply fields.
 * SHDGetVersionResult also turns its five version bytes into a date number, a decimal version and
 * a display string. The classes declared with ClassInterfaceType.None show COM clients only the
 * interfaces they implement, not an automatically generated class interface.
 */
using System;
using System.Runtime.InteropServices;

using HERO_VirtualDrv;

namespace JalmeZa
{
    #region New messages

    /// <summary>
    /// Read-only COM view of SHDCmdResult. The class has public setters, but COM clients that go
    /// through this interface can only read the values.
    /// </summary>
    [Guid("DAA4976A-43C3-4BC5-BC4B-E474F4C3C83F")]
    public interface ComSHDCmdResultInterface
    {
        bool CmdExecuted
        {
            get;
        }

        string stCmd
        {
            get;
        }

        E_MessageResult eResult
        {
            get;
        }

        E_SMSPMixerNackErrorCodes NACKErrorCode
        {
            get;
        }

        Exception RunTimeException
        {
            get;
        }

        bool InDemoMode
        {
            get;
        }

        SendMessageResult SendMsgResult
        {
            get;
        }
    }

    /// <summary>
    /// Repeats the common result members instead of inheriting ComSHDCmdResultInterface. A COM
    /// client holding this default interface can therefore reach them directly, alongside the
    /// version fields and the three formatting methods.
    /// </summary>
    [Guid("DAA46969-43C3-4bc5-BC4B-E47694C3C83F")]
    public interface ComSHDGetVersionInterface
    {
        bool CmdExecuted
        {
            get;
        }

        string stCmd
        {
            get;
        }

        E_MessageResult eResult
        {
            get;
        }

        E_SMSPMixerNackErrorCodes NACKErrorCode
        {
            get;
        }

        Exception RunTimeException
        {
            get;
        }

        bool InDemoMode
        {
            get;
        }

        byte VersionNumber
        {
            get;
        }

        byte VersionRelease
        {
            get;
        }

        byte VersionDay
        {
            get;
        }

        byte VersionMonth
        {
            get;
        }

        byte VersionYear
        {
            get;
        }

        long GetDateAsLong();


        double GetVersion();

        string GetVersionString();
    }

    #endregion

    #region Results

    /// <summary>
    /// Result of a board command; a fresh result is not a success
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("1D53A3E8-E51A-ABBE-953E-E72A55D5C938")]
    public class SHDCmdResult : ComSHDCmdResultInterface
    {
        /// <summary>
        /// Starts at UndefinedMessageResult, so a result built this way reports CmdExecuted as
        /// false until a caller sets it.
        /// </summary>
        public SHDCmdResult() : this(E_MessageResult.UndefinedMessageResult) { }

        public SHDCmdResult(E_MessageResult pResult)
        {
            this.eResult = pResult;
            // CmdExecuted is computed only here, from the constructor argument. Assigning eResult
            // afterwards does not update it.
            this.CmdExecuted = (pResult == E_MessageResult.MsgTransSuccess);
        }

        public bool CmdExecuted { get; set; }
        public string stCmd { get; set; }
        public E_MessageResult eResult { get; set; }
        public E_SMSPMixerNackErrorCodes NACKErrorCode { get; set; }
        public Exception RunTimeException { get; set; }
        public bool InDemoMode { get; set; }
        public SendMessageResult SendMsgResult { get; set; }
    }

    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ComSHDGetVersionInterface))]
    [Guid("1D53A3E8-E51A-BCA8-912E-E72ACCD11938")]
    public class SHDGetVersionResult : SHDCmdResult, ComSHDGetVersionInterface
    {
        public byte VersionNumber { get; set; }
        public byte VersionRelease { get; set; }
        public byte VersionDay { get; set; }
        public byte VersionMonth { get; set; }
        public byte VersionYear { get; set; }

        /// <summary>
        /// yyyymmdd, e.g. 20250314
        /// </summary>
        public long GetDateAsLong()
        {
            // The year byte is an offset from 2000. For example, year 25, month 3 and day 14 give
            // (2000 + 25) * 10000 + 3 * 100 + 14 = 20250314.
            return (2000L + VersionYear) * 10000 + VersionMonth * 100 + VersionDay;
        }

        /// <summary>
        /// Release is two digits: version 1 release 11 is 1.11
        /// </summary>
        public double GetVersion()
        {
            // Dividing by 100.0 forces floating point, so version 1 release 5 gives 1.05. A
            // release of 100 or more carries into the integer part: release 150 gives 2.5.
            return VersionNumber + VersionRelease / 100.0;
        }

        /// <summary>
        /// e.g. "1.11 (14/03/2025)"
        /// </summary>
        public string GetVersionString()
        {
            // Release, day and month are zero-padded to two digits. For example, 1, 5, 7, 3 and 25
            // format as "1.05 (07/03/2025)".
            return string.Format("{0}.{1:00} ({2:00}/{3:00}/{4})", VersionNumber, VersionRelease, VersionDay, VersionMonth, 2000 + VersionYear);
        }
    }

    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(ComSHDGetFreeRunningCounterResultInterface))]
    [Guid("1D53A3E8-E51A-9E65-945E-E72AC4579938")]
    public class SHDGetFreeRunningCounterResult : SHDCmdResult, ComSHDGetFreeRunningCounterResultInterface
    {
        public int FreeRunningCounter { get; set; }
    }

    public class SHDGetAutomaticAgitationResult : SHDCmdResult
    {
        /// <summary>
        /// Initialised so that AgitationData is never null on a new result, even before the reply
        /// has been parsed.
        /// </summary>
        public CmdAutomaticAgitationArgs AgitationData { get; set; } = new CmdAutomaticAgitationArgs();
    }

    /// <summary>
    /// One flag per electrovalve, 24
    /// </summary>
    public class SHDGetAvailableEvResult : SHDCmdResult
    {
        public bool[] Ev { get; set; }
    }

    /// <summary>
    /// None of these arrays is initialised here; each stays null until the code that fills the
    /// reply assigns it.
    /// </summary>
    public class SHDGetIOResult : SHDCmdResult
    {
        public bool[] P1upInputs { get; set; }
        public bool[] HC244Inputs { get; set; }
        public bool[] Exp0Outputs { get; set; }
        public bool[] Exp1Outputs { get; set; }
        public bool[] Exp2Outputs { get; set; }
        public bool[] Exp3Outputs { get; set; }
        public bool[] P0CPU { get; set; }
    }

    #endregion
}

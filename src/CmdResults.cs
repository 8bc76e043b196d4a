using System;
using System.Runtime.InteropServices;

using HERO_VirtualDrv;

namespace JalmeZa
{
    #region New messages

    /// <summary>
    /// Common result shape for board commands; CmdExecuted and eResult tell whether the board
    /// acknowledged the command.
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

        /// <summary>
        /// Only meaningful when the board answered with a NACK; 0xFF marks a reply that did not
        /// match the sent message.
        /// </summary>
        E_SMSPMixerNackErrorCodes NACKErrorCode
        {
            get;
        }

        /// <summary>
        /// Holds the exception caught while sending, so callers can inspect failures without
        /// catching them.
        /// </summary>
        Exception RunTimeException
        {
            get;
        }

        /// <summary>
        /// True when the result was produced in simulation, with nothing written to the serial
        /// port.
        /// </summary>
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
    /// Version reply; the byte fields are combined into a number, a date and a string by the
    /// methods below.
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
}

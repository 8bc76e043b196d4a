/*
 * Declares the read-only COM interface for the free-running counter reply: the counter value plus
 * the same common result members that SHDGetFreeRunningCounterResult inherits from SHDCmdResult.
 */
using System;
using System.Runtime.InteropServices;

using HERO_VirtualDrv;


namespace JalmeZa
{
    [Guid("DAA4976d-43c3-4bc5-6907-E47Af4C3C83f")]
    public interface ComSHDGetFreeRunningCounterResultInterface
    {
        int FreeRunningCounter { get; }

        bool CmdExecuted { get; }

        string stCmd { get; }

        E_MessageResult eResult { get; }

        E_SMSPMixerNackErrorCodes NACKErrorCode { get; }

        Exception RunTimeException { get; }

        bool InDemoMode { get; }

        SendMessageResult SendMsgResult { get; }
    }
}

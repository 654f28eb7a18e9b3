/*
 * Adapts IUcr10Native onto the static entry points of Ucr10Native. Every member passes its
 * arguments unchanged, in the same order, to the same-named static method and returns that
 * method's int status as is. Nothing here checks, converts, locks or retries, so argument checks
 * and status handling fall to whoever calls through the interface. Ref parameters and byte arrays
 * are handed on as the same variables and array objects, so whatever the callee writes into them
 * reaches the caller.
 */
namespace Velderen.UCR10
{
    // Forwards IUcr10Native to the VelderenUCR10.dll entry points declared in Ucr10Native.
    internal sealed class DllNative : IUcr10Native
    {
        public int CloseUSBPort(int handle) { return Ucr10Native.CloseUSBPort(handle); }
        /// <summary>
        /// Each ref byte is a slot the caller reads after the call. version is passed on as the
        /// same array object, so its size is whatever the caller allocated.
        /// </summary>
        public int GetReaderInformation(ref byte address, byte[] version, ref byte readerType,
            ref byte protocols, ref byte maxFreq, ref byte minFreq, ref byte powerDbm, ref byte scanTime,
            ref byte antenna, ref byte beepEnabled, ref byte outputRep, ref byte checkAntenna, int handle)
        { return Ucr10Native.GetReaderInformation(ref address, version, ref readerType, ref protocols, ref maxFreq,
            ref minFreq, ref powerDbm, ref scanTime, ref antenna, ref beepEnabled, ref outputRep,
            ref checkAntenna, handle); }
        public int GetSeriaNo(ref byte address, byte[] serial, int handle)
        { return Ucr10Native.GetSeriaNo(ref address, serial, handle); }
        public int SetRfPower(ref byte address, byte powerDbm, int handle)
        { return Ucr10Native.SetRfPower(ref address, powerDbm, handle); }
        public int SetRegion(ref byte address, byte maxFreq, byte minFreq, int handle)
        { return Ucr10Native.SetRegion(ref address, maxFreq, minFreq, handle); }
        public int SetWorkMode(ref byte address, byte workMode, int handle)
        { return Ucr10Native.SetWorkMode(ref address, workMode, handle); }
        /// <summary>
        /// maskAdr and maskData are arrays while maskLen is a ref byte, so the callee can hand back
        /// both a mask length and mask bytes in caller-owned storage.
        /// </summary>
        public int GetSystemParameter(ref byte address, ref byte workMode, ref byte accuracy,
            ref byte repCondition, ref byte tagFilterTime, ref byte readPauseTime, ref byte tagProtocol,
            ref byte maskMem, byte[] maskAdr, ref byte maskLen, byte[] maskData, ref byte triggerTime,
            ref byte memAdr, ref byte memLen, int handle)
        { return Ucr10Native.GetSystemParameter(ref address, ref workMode, ref accuracy, ref repCondition,
            ref tagFilterTime, ref readPauseTime, ref tagProtocol, ref maskMem, maskAdr, ref maskLen,
            maskData, ref triggerTime, ref memAdr, ref memLen, handle); }
        /// <summary>
        /// Many byte and byte[] inputs sit side by side here. Since they share types, a swapped
        /// pair would still compile, so the order must match the Ucr10Native call exactly.
        /// antennaOut, totalLen and tagCount come back through ref.
        /// </summary>
        public int Inventory_G2(ref byte address, byte qValue, byte session, byte maskMem, byte[] maskAdr,
            byte maskLen, byte[] maskData, byte maskFlag, byte tidAddr, byte tidLen, byte tidFlag,
            byte target, byte antenna, byte scanTime, byte fastFlag, byte[] epcList, ref byte antennaOut,
            ref int totalLen, ref int tagCount, int handle)
        { return Ucr10Native.Inventory_G2(ref address, qValue, session, maskMem, maskAdr, maskLen, maskData, maskFlag,
            tidAddr, tidLen, tidFlag, target, antenna, scanTime, fastFlag, epcList, ref antennaOut,
            ref totalLen, ref tagCount, handle); }
        public int ReadData_G2(ref byte address, byte[] epc, byte epcWords, byte bank, byte wordPtr,
            byte wordCount, byte[] password, byte maskMem, byte[] maskAdr, byte maskLen, byte[] maskData,
            byte[] data, ref int tagError, int handle)
        { return Ucr10Native.ReadData_G2(ref address, epc, epcWords, bank, wordPtr, wordCount, password, maskMem,
            maskAdr, maskLen, maskData, data, ref tagError, handle); }
        /// <summary>
        /// writeWords comes before epcWords here, unlike the order in ReadData_G2. Both are byte,
        /// so the compiler would not catch the two being swapped.
        /// </summary>
        public int WriteData_G2(ref byte address, byte[] epc, byte writeWords, byte epcWords, byte bank,
            byte wordPtr, byte[] data, byte[] password, byte maskMem, byte[] maskAdr, byte maskLen,
            byte[] maskData, ref int tagError, int handle)
        { return Ucr10Native.WriteData_G2(ref address, epc, writeWords, epcWords, bank, wordPtr, data, password, maskMem,
            maskAdr, maskLen, maskData, ref tagError, handle); }
        public int WriteEPC_G2(ref byte address, byte[] password, byte[] newEpc, byte epcWords,
            ref int tagError, int handle)
        { return Ucr10Native.WriteEPC_G2(ref address, password, newEpc, epcWords, ref tagError, handle); }
        public int KillTag_G2(ref byte address, byte[] epc, byte epcWords, byte[] killPassword,
            byte maskMem, byte[] maskAdr, byte maskLen, byte[] maskData, ref int tagError, int handle)
        { return Ucr10Native.KillTag_G2(ref address, epc, epcWords, killPassword, maskMem, maskAdr, maskLen, maskData,
            ref tagError, handle); }
        public int Lock_G2(ref byte address, byte[] epc, byte epcWords, byte area, byte action,
            byte[] password, byte maskMem, byte[] maskAdr, byte maskLen, byte[] maskData, ref int tagError,
            int handle)
        { return Ucr10Native.Lock_G2(ref address, epc, epcWords, area, action, password, maskMem, maskAdr, maskLen,
            maskData, ref tagError, handle); }
        /// <summary>
        /// len is passed by value here but by ref in GetCfgParameter, where the callee can write a
        /// length back for cfgData.
        /// </summary>
        public int SetCfgParameter(ref byte address, byte option, byte cfgNo, byte[] cfgData, int len,
            int handle)
        { return Ucr10Native.SetCfgParameter(ref address, option, cfgNo, cfgData, len, handle); }
        public int GetCfgParameter(ref byte address, byte cfgNo, byte[] cfgData, ref int len, int handle)
        { return Ucr10Native.GetCfgParameter(ref address, cfgNo, cfgData, ref len, handle); }
    }
}

/*
 * Declares the native reader driver calls as an internal interface, plus public enums for memory
 * banks, targets, lock settings and keyboard encodings. Every call takes the reader address by
 * `ref`, takes the handle as its last argument and returns an `int`. Other `ref` parameters can be
 * written by the call, and `byte[]` arguments are buffers that the caller allocates.
 */
using System;

namespace Velderen.UCR10
{
    /// <summary>
    /// Native reader driver calls. `address` is the reader address.
    /// </summary>
    internal interface IUcr10Native
    {
        /// <summary>
        /// Only the handle is passed; no address is involved.
        /// </summary>
        int CloseUSBPort(int handle);

        /// <summary>
        /// Each `ref byte` lets the call write back one reader setting. `version` is a caller-sized
        /// buffer.
        /// </summary>
        int GetReaderInformation(ref byte address, byte[] version, ref byte readerType,
            ref byte protocols, ref byte maxFreq, ref byte minFreq, ref byte powerDbm,
            ref byte scanTime, ref byte antenna, ref byte beepEnabled, ref byte outputRep,
            ref byte checkAntenna, int handle);

        int GetSeriaNo(ref byte address, byte[] serial, int handle);

        /// <summary>
        /// `powerDbm` is passed by value here, unlike the `ref` form in `GetReaderInformation`.
        /// </summary>
        int SetRfPower(ref byte address, byte powerDbm, int handle);

        /// <summary>
        /// The argument order is max then min, so swapping the two arguments still compiles.
        /// </summary>
        int SetRegion(ref byte address, byte maxFreq, byte minFreq, int handle);

        int SetWorkMode(ref byte address, byte workMode, int handle);

        int GetSystemParameter(ref byte address, ref byte workMode, ref byte accuracy,
            ref byte repCondition, ref byte tagFilterTime, ref byte readPauseTime,
            ref byte tagProtocol, ref byte maskMem, byte[] maskAdr, ref byte maskLen,
            byte[] maskData, ref byte triggerTime, ref byte memAdr, ref byte memLen,
            int handle);

        // ----- G2 tag operations -----

        /// <summary>
        /// Runs one inventory round. `totalLen` receives the bytes used in
        /// `epcList` and `tagCount` the number of tags seen.
        /// </summary>
        int Inventory_G2(ref byte address, byte qValue, byte session,
            byte maskMem, byte[] maskAdr, byte maskLen, byte[] maskData,
            byte maskFlag, byte tidAddr, byte tidLen, byte tidFlag,
            byte target, byte antenna, byte scanTime, byte fastFlag,
            byte[] epcList, ref byte antennaOut, ref int totalLen, ref int tagCount,
            int handle);

        /// <summary>
        /// `wordPtr` and `wordCount` are bytes, so each is limited to 0–255.
        /// </summary>
        int ReadData_G2(ref byte address, byte[] epc, byte epcWords, byte bank,
            byte wordPtr, byte wordCount, byte[] password,
            byte maskMem, byte[] maskAdr, byte maskLen, byte[] maskData,
            byte[] data, ref int tagError, int handle);

        /// <summary>
        /// The call takes both `writeWords` and `epcWords`, one for the data and one for the EPC.
        /// </summary>
        int WriteData_G2(ref byte address, byte[] epc, byte writeWords, byte epcWords,
            byte bank, byte wordPtr, byte[] data, byte[] password,
            byte maskMem, byte[] maskAdr, byte maskLen, byte[] maskData,
            ref int tagError, int handle);

        int WriteEPC_G2(ref byte address, byte[] password, byte[] newEpc, byte epcWords,
            ref int tagError, int handle);

        int KillTag_G2(ref byte address, byte[] epc, byte epcWords, byte[] killPassword,
            byte maskMem, byte[] maskAdr, byte maskLen, byte[] maskData,
            ref int tagError, int handle);

        /// <summary>
        /// `area` and `action` are bytes, so `LockArea` and `LockAction` values must be cast to
        /// match.
        /// </summary>
        int Lock_G2(ref byte address, byte[] epc, byte epcWords, byte area, byte action,
            byte[] password, byte maskMem, byte[] maskAdr, byte maskLen, byte[] maskData,
            ref int tagError, int handle);

        // ----- Config store -----

        int SetCfgParameter(ref byte address, byte option, byte cfgNo,
            byte[] cfgData, int len, int handle);

        /// <summary>
        /// Because `len` is `ref`, it carries a value into the call and can be overwritten on
        /// return.
        /// </summary>
        int GetCfgParameter(ref byte address, byte cfgNo, byte[] cfgData, ref int len,
            int handle);
    }

    /// <summary>
    /// The values are set explicitly, so `(byte)MemoryBank.User` is 3.
    /// </summary>
    public enum MemoryBank { Reserved = 0, Epc = 1, Tid = 2, User = 3 }

    public enum Target { A = 0, B = 1, AThenB = 2, BThenA = 3 }

    public enum LockArea
    {
        KillPassword = 0,
        AccessPassword = 1,
        Epc = 2,
        Tid = 3,
        User = 4
    }

    public enum LockAction
    {
        Unlock = 0,
        PermanentUnlock = 1,
        Lock = 2,
        PermanentLock = 3
    }

    /// <summary>
    /// No values are given, so Hex is 0 through DecimalPadded 3, and reordering the members changes
    /// them.
    /// </summary>
    public enum KeyboardEncoding { Hex, Ascii, Decimal, DecimalPadded }
}

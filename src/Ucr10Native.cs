/*
 * Declares the managed entry points into the reader's native library, grouped by feature: port
 * session, reader settings, ISO18000-6C (G2) and 6B tag operations, buffer mode, configuration
 * groups and firmware upgrade. Every extern returns an int status and reports other results
 * through ref parameters or byte arrays that the caller allocates and the native code fills. All
 * externs except OpenUSBPort and CloseUSBPort take a ref byte address first. Load should run
 * before the first extern call, so that the runtime's lazy binding finds the architecture-specific
 * copy NativeLoader has already loaded, rather than searching for the file by name.
 */
using System;
using System.Runtime.InteropServices;

namespace Velderen.UCR10
{
    /// <summary>
    /// P/Invoke declarations for VelderenUCR10.dll. Every function uses __stdcall. OpenUSBPort
    /// returns the port handle through its ref parameter; every other call takes that handle
    /// as its last argument.
    /// </summary>
    public static class Ucr10Native
    {
        /// <summary>
        /// NativeLoader also uses this constant to build the path it loads, so it must match the
        /// file name on disk in both the x64 and x86 folders. If the two differ, the preloaded copy
        /// is not the one the runtime binds to.
        /// </summary>
        public const string DllName = "VelderenUCR10.dll";

        // ------------------------------------------------------------------ port session

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int OpenUSBPort(ref int handle);

        /// <summary>
        /// Takes the handle by value, since it only consumes the handle that OpenUSBPort wrote into
        /// the caller's variable.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int CloseUSBPort(int handle);

        // ------------------------------------------------------------------ reader info / region / scan

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int GetReaderInformation(ref byte address, byte[] version, ref byte readerType,
            ref byte protocols, ref byte maxFreq, ref byte minFreq, ref byte powerDbm, ref byte scanTime,
            ref byte antenna, ref byte beepEnabled, ref byte outputRep, ref byte checkAntenna, int handle);

        /// <summary>
        /// Because address is passed by ref, callers must pass a byte variable, not a constant, and
        /// the native side can write back into it. The same applies to every call below.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int SetRegion(ref byte address, byte maxFreq, byte minFreq, int handle);

        /// <summary>
        /// newAddress goes by value, while the current address still travels through the ref
        /// parameter ahead of it.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int SetAddress(ref byte address, byte newAddress, int handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int SetInventoryScanTime(ref byte address, byte scanTime, int handle);

        /// <summary>
        /// baud is a byte, so it holds only 0–255 and cannot carry a value such as 9600. Whatever
        /// the native side expects here must fit that range.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int SetBaudRate(ref byte address, byte baud, int handle);

        /// <summary>
        /// Each byte argument here and in the neighbouring setters crosses unchanged, and nothing
        /// on the managed side checks its range.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int SetRfPower(ref byte address, byte powerDbm, int handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int BuzzerAndLEDControl(ref byte address, byte activeTime, byte silentTime, byte times, int handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int SetWorkMode(ref byte address, byte workMode, int handle);

        // ------------------------------------------------------------------ system parameter / mask / trigger

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int GetSystemParameter(ref byte address, ref byte workMode, ref byte accuracy,
            ref byte repCondition, ref byte tagFilterTime, ref byte readPauseTime, ref byte tagProtocol,
            ref byte maskMem, byte[] maskAdr, ref byte maskLen, byte[] maskData, ref byte triggerTime,
            ref byte memAdr, ref byte memLen, int handle);

        /// <summary>
        /// maskAdr and maskData reach native code as bare pointers to their first elements, with no
        /// array length. Their size is therefore known only through maskLen and the caller's own
        /// allocation, and an array shorter than the native read runs past its end.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int SetMask(ref byte address, byte maskMem, byte[] maskAdr, byte maskLen, byte[] maskData, int handle);

        // SetActiveModeTagFilterTime is exported under a different name by the 64-bit build of the
        // library; both entry points are declared privately and dispatched on IntPtr.Size below.

        [DllImport(DllName, EntryPoint = "SetActiveModeTagFilterTime", CallingConvention = CallingConvention.StdCall)]
        private static extern int SetActiveModeTagFilterTime32(ref byte address, byte repCondition, byte tagFilterTime, int handle);

        /// <summary>
        /// The runtime resolves an EntryPoint only when that method is first called. A 32-bit
        /// process never calls this declaration, so the absence of this export from the 32-bit
        /// library causes no error. Calling it against a library that lacks the export throws
        /// EntryPointNotFoundException.
        /// </summary>
        [DllImport(DllName, EntryPoint = "SetResponsePamametersofAuto_runningMode", CallingConvention = CallingConvention.StdCall)]
        private static extern int SetActiveModeTagFilterTime64(ref byte address, byte repCondition, byte tagFilterTime, int handle);

        /// <summary>
        /// Like the other setters in this group, it returns only a status, with nothing read back.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int SetInventoryInterval(ref byte address, byte readPauseTime, int handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int SelectTagType(ref byte address, byte tagProtocol, int handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int SetTriggerTime(ref byte address, byte triggerTime, int handle);

        /// <summary>
        /// memAdr and memLen are single bytes, so each is limited to 0–255.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int SetTIDParameter(ref byte address, byte memAdr, byte memLen, int handle);

        // ------------------------------------------------------------------ multiplexing / beep / relay / gpio / comm

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int SetAntennaMultiplexing(ref byte address, byte antenna, int handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int SetBeepNotification(ref byte address, byte beepEnabled, int handle);

        /// <summary>
        /// relayTime crosses as one byte, with no conversion on the managed side.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int SetRelay(ref byte address, byte relayTime, int handle);

        /// <summary>
        /// Pairs with GetGPIOStatus, which uses the same outputPin name but receives it by ref.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int SetGPIO(ref byte address, byte outputPin, int handle);

        /// <summary>
        /// outputPin is written through the reference, so its value before the call is not a
        /// result.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int GetGPIOStatus(ref byte address, ref byte outputPin, int handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int SetCommType(ref byte address, byte commType, int handle);

        // ------------------------------------------------------------------ ISO18000-6C (G2) inventory / read / write

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int Inventory_G2(ref byte address, byte qValue, byte session, byte maskMem, byte[] maskAdr,
            byte maskLen, byte[] maskData, byte maskFlag, byte tidAddr, byte tidLen, byte tidFlag, byte target,
            byte antenna, byte scanTime, byte fastFlag, byte[] epcList, ref byte antennaOut,
            ref int totalLen, ref int tagCount, int handle);

        /// <summary>
        /// Unlike Inventory_G2, which takes an input antenna and a separate antennaOut, this call
        /// has a single ref antenna that serves both directions. epcList must be allocated large
        /// enough for the largest result, because the marshaller passes only a pointer and totalLen
        /// and tagCount come back through ref.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int Fast_EPC_Inventory_G2(ref byte address, byte qValue, byte session, byte target,
            byte scanTime, ref byte antenna, byte[] epcList, ref int totalLen, ref int tagCount, int handle);

        /// <summary>
        /// tagError is a second status alongside the int return value, so callers check both.
        /// wordPtr and wordCount are single bytes here. ExtReadData_G2 takes wordPtr as an array
        /// for wider pointers.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int ReadData_G2(ref byte address, byte[] epc, byte epcWords, byte bank, byte wordPtr,
            byte wordCount, byte[] password, byte maskMem, byte[] maskAdr, byte maskLen, byte[] maskData,
            byte[] data, ref int tagError, int handle);

        /// <summary>
        /// writeWords and epcWords are adjacent byte parameters. Swapping them still compiles and
        /// passes the values in the wrong order.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int WriteData_G2(ref byte address, byte[] epc, byte writeWords, byte epcWords,
            byte bank, byte wordPtr, byte[] data, byte[] password, byte maskMem, byte[] maskAdr, byte maskLen,
            byte[] maskData, ref int tagError, int handle);

        /// <summary>
        /// Takes no EPC, bank or mask arguments, only the password and the new EPC with its word
        /// count.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int WriteEPC_G2(ref byte address, byte[] password, byte[] newEpc, byte epcWords,
            ref int tagError, int handle);

        /// <summary>
        /// killPassword is passed as an array pointer like every other password, so its length is
        /// not checked here.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int KillTag_G2(ref byte address, byte[] epc, byte epcWords, byte[] killPassword,
            byte maskMem, byte[] maskAdr, byte maskLen, byte[] maskData, ref int tagError, int handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int Lock_G2(ref byte address, byte[] epc, byte epcWords, byte area, byte action,
            byte[] password, byte maskMem, byte[] maskAdr, byte maskLen, byte[] maskData, ref int tagError, int handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int BlockErase_G2(ref byte address, byte[] epc, byte epcWords, byte bank,
            byte wordPtr, byte wordCount, byte[] password, byte maskMem, byte[] maskAdr, byte maskLen,
            byte[] maskData, ref int tagError, int handle);

        /// <summary>
        /// Has no EPC or mask arguments, unlike SetPrivacyByEPC_G2 below.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int SetPrivacyWithoutEPC_G2(ref byte address, byte[] password, ref int tagError, int handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int SetPrivacyByEPC_G2(ref byte address, byte[] epc, byte epcWords, byte[] password,
            byte maskMem, byte[] maskAdr, byte maskLen, byte[] maskData, ref int tagError, int handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int ResetPrivacy_G2(ref byte address, byte[] password, ref int tagError, int handle);

        /// <summary>
        /// readProtected is written through the reference, next to tagError and the return value.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int CheckPrivacy_G2(ref byte address, ref byte readProtected, ref int tagError, int handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int EASConfigure_G2(ref byte address, byte[] epc, byte epcWords, byte[] password,
            byte eas, byte maskMem, byte[] maskAdr, byte maskLen, byte[] maskData, ref int tagError, int handle);

        /// <summary>
        /// Takes no tag selector or password, and its only result besides the return value is
        /// tagError.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int EASAlarm_G2(ref byte address, ref int tagError, int handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int BlockLock_G2(ref byte address, byte[] epc, byte epcWords, byte[] password,
            byte wordPtr, byte maskMem, byte[] maskAdr, byte maskLen, byte[] maskData, ref int tagError, int handle);

        /// <summary>
        /// Has the same parameter list, in the same order, as WriteData_G2. Code can switch between
        /// the two by name alone, but the same care about swapping writeWords and epcWords applies.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int BlockWrite_G2(ref byte address, byte[] epc, byte writeWords, byte epcWords,
            byte bank, byte wordPtr, byte[] data, byte[] password, byte maskMem, byte[] maskAdr, byte maskLen,
            byte[] maskData, ref int tagError, int handle);

        // ------------------------------------------------------------------ AT / transparent CMD / serial / antenna check

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int ChangeATMode(ref byte address, byte atMode, int handle);

        /// <summary>
        /// cmdLen and recvLen are bytes, so any length either one carries fits 0–255. recvData must
        /// be allocated by the caller before the call, since native code writes into it through a
        /// bare pointer.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int TransparentCMD(ref byte address, byte timeout, byte cmdLen, byte[] cmdData,
            ref byte recvLen, byte[] recvData, int handle);

        /// <summary>
        /// The serial array is filled in place, so the caller sizes it beforehand.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int GetSeriaNo(ref byte address, byte[] serial, int handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int SetCheckAnt(ref byte address, byte checkAntenna, int handle);

        // ------------------------------------------------------------------ ISO18000-6B inventory / read / write

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int InventorySingle_6B(ref byte address, ref byte antenna, byte[] id6B, int handle);

        /// <summary>
        /// conditionContent is read as input while id6B is written as output. antenna and tagCount
        /// both come back by ref.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int InventoryMultiple_6B(ref byte address, byte condition, byte startAddress,
            byte mask, byte[] conditionContent, ref byte antenna, byte[] id6B, ref int tagCount, int handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int ReadData_6B(ref byte address, byte[] id6B, byte startAddress, byte length,
            byte[] data, ref int tagError, int handle);

        /// <summary>
        /// written is a separate ref result next to tagError, alongside the dataLen the caller
        /// passes in.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int WriteData_6B(ref byte address, byte[] id6B, byte startAddress, byte[] data,
            byte dataLen, ref int written, ref int tagError, int handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int Lock_6B(ref byte address, byte[] id6B, byte lockAddress, ref int tagError, int handle);

        /// <summary>
        /// lockState is returned by ref, so a caller reads it only after checking the return value
        /// and tagError.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int CheckLock_6B(ref byte address, byte[] id6B, byte lockAddress,
            ref byte lockState, ref int tagError, int handle);

        // ------------------------------------------------------------------ QS / flash / module version

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int SetQS(ref byte address, byte qValue, byte session, int handle);

        /// <summary>
        /// Reads back the two values SetQS takes, through ref parameters in the same order.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int GetQS(ref byte address, ref byte qValue, ref byte session, int handle);

        /// <summary>
        /// Takes only the address and the handle.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int SetFlashRom(ref byte address, int handle);

        /// <summary>
        /// version is a caller-allocated buffer, as in GetReaderInformation.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int GetModuleVersion(ref byte address, byte[] version, int handle);

        // ------------------------------------------------------------------ extended: multi-word read/write

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int ExtReadData_G2(ref byte address, byte[] epc, byte epcWords, byte bank,
            byte[] wordPtr, byte wordCount, byte[] password, byte maskMem, byte[] maskAdr, byte maskLen,
            byte[] maskData, byte[] data, ref int tagError, int handle);

        /// <summary>
        /// wordPtr is a byte[] here and a single byte in WriteData_G2. The call shape otherwise
        /// matches, so a caller moving between the two must change only that argument.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int ExtWriteData_G2(ref byte address, byte[] epc, byte writeWords, byte epcWords,
            byte bank, byte[] wordPtr, byte[] data, byte[] password, byte maskMem, byte[] maskAdr, byte maskLen,
            byte[] maskData, ref int tagError, int handle);

        // ------------------------------------------------------------------ buffer mode

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int InventoryBuffer_G2(ref byte address, byte qValue, byte session, byte maskMem,
            byte[] maskAdr, byte maskLen, byte[] maskData, byte maskFlag, byte tidAddr, byte tidLen, byte tidFlag,
            byte target, byte antenna, byte scanTime, byte fastFlag, ref int bufferCount, ref int tagCount, int handle);

        /// <summary>
        /// Pairs with GetSaveLen, which returns the same value through a ref byte.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int SetSaveLen(ref byte address, byte saveLen, int handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int GetSaveLen(ref byte address, ref byte saveLen, int handle);

        /// <summary>
        /// Unlike Inventory_G2, epcList comes after totalLen and tagCount. P/Invoke matches
        /// arguments by position, so this order has to stay as declared.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int ReadBuffer_G2(ref byte address, ref int totalLen, ref int tagCount,
            byte[] epcList, int handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int ClearBuffer_G2(ref byte address, int handle);

        /// <summary>
        /// count is an int written through its reference, with no array to size.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int GetBufferCnt_G2(ref byte address, ref int count, int handle);

        // ------------------------------------------------------------------ config-parameter group

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int SetCfgParameter(ref byte address, byte option, byte cfgNo, byte[] cfgData,
            int len, int handle);

        /// <summary>
        /// len is an int by value in SetCfgParameter but by ref here, so the call can report a
        /// length back. cfgData must already be large enough.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int GetCfgParameter(ref byte address, byte cfgNo, byte[] cfgData,
            ref int len, int handle);

        // ------------------------------------------------------------------ firmware upgrade

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int ChangeToUpdateMode(ref byte address, int handle);

        /// <summary>
        /// len is a byte, so a single call describes at most 255 bytes of data. index is also a
        /// byte, limited to 0–255.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int WriteBinData(ref byte address, byte index, byte len, byte[] data, int handle);

        /// <summary>
        /// The checksum crosses as raw bytes, so the caller sets their order in the array, with no
        /// integer conversion on the managed side.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int CheckCRC32(ref byte address, byte[] crc32, int handle);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int WriteMark(ref byte address, int handle);

        /// <summary>
        /// Takes only the address and the handle, like WriteMark and ChangeToUpdateMode.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int ResetReader(ref byte address, int handle);

        /// <summary>
        /// Loads VelderenUCR10.dll from the x64 or x86 subfolder that matches the process
        /// architecture, by absolute path, so that later P/Invoke calls bind to that copy.
        /// </summary>
        public static void Load() => NativeLoader.EnsureLoaded();

        /// <summary>
        /// Calls the 64-bit export in a 64-bit process and the 32-bit export otherwise.
        /// </summary>
        public static int SetActiveModeTagFilterTime(ref byte address, byte repCondition, byte tagFilterTime, int handle)
        {
            // IntPtr.Size is 8 in a 64-bit process. In that case the condition is false and the
            // 64-bit export runs, while a 4-byte pointer selects the 32-bit export. Only the
            // branch taken is ever bound, so each library needs just the export its process
            // architecture uses.
            return IntPtr.Size != 8
                ? SetActiveModeTagFilterTime32(ref address, repCondition, tagFilterTime, handle)
                : SetActiveModeTagFilterTime64(ref address, repCondition, tagFilterTime, handle);
        }
    }
}

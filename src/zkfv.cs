/*
 * Exposes a native finger vein and fingerprint library to managed code as static methods, each
 * forwarding to one private export. Two kinds of handle are passed around: a device handle from
 * OpenDevice, used by the parameter and acquisition calls, and a cache handle from DBInit, used by
 * the add, delete, count, threshold, match, merge and identify calls. Most wrappers that take a
 * handle return ZKFV_ERR_INVALID_HANDLE from zkfverrdef for a zero handle before reaching the
 * library; Init, Terminate, GetDeviceCount, OpenDevice and CloseDevice pass straight through. Byte
 * arrays are pinned with Pinned for the length of each call and passed as addresses. Where a
 * length is passed by ref, it is first set to the buffer's capacity so the library can write back
 * the size it used.
 */
using System;
using System.Runtime.InteropServices;

namespace caldevo
{
    /// <summary>
    /// Holds no state of its own; every handle is owned by the caller, who passes it back in and
    /// releases it through CloseDevice or DBFree.
    /// </summary>
    public  class zkfv
    {  

        /* Fingerprint and finger vein sdk common interface */

        // Init the SDK, Dynamic library (DLL) initialization
        
        [DllImport("libzkfv.dll")]
        private static extern Int32 ZKFVM_Init();
        
        // Stop the library, Clean up all resources, release memory allocated
        [DllImport("libzkfv.dll")]
        private static extern Int32 ZKFVM_Terminate();

        // Get the count of devices, include finger vein and fingerprint devices
        [DllImport("libzkfv.dll")]
        private static extern Int32 ZKFVM_GetDeviceCount();
        
        // Open the device
        [DllImport("libzkfv.dll")]
        private static extern IntPtr ZKFVM_OpenDevice(Int32 index);

        /// <summary>
        /// Takes the handle returned by ZKFVM_OpenDevice.
        /// </summary>
        [DllImport("libzkfv.dll")]
        private static extern Int32 ZKFVM_CloseDevice(IntPtr handle);

        /// <summary>
        /// The value is a raw byte buffer whose meaning depends on nParamCode; cbParamValue is its
        /// length in bytes.
        /// </summary>
        [DllImport("libzkfv.dll")]
        private static extern Int32 ZKFVM_SetParameters(IntPtr handle, Int32 nParamCode, IntPtr paramValue, Int32 cbParamValue);
        
        /// <summary>
        /// cbParamValue goes in as the buffer capacity and is passed by ref so the library can
        /// write back a length.
        /// </summary>
        [DllImport("libzkfv.dll")]
        private static extern Int32 ZKFVM_GetParameters(IntPtr handle, Int32 nParamCode, IntPtr paramValue, ref Int32 cbParamValue);

        /* Fingerprint and finger vein sdk dynamic cache interface */
        [DllImport("libzkfv.dll")]
        private static extern IntPtr ZKFVM_DBInit();

        /// <summary>
        /// Releases a cache handle obtained from ZKFVM_DBInit.
        /// </summary>
        [DllImport("libzkfv.dll")]
        private static extern Int32 ZKFVM_DBFree(IntPtr handle);

        /// <summary>
        /// Reports fingerprint and finger vein counts separately through the two ref arguments.
        /// </summary>
        [DllImport("libzkfv.dll")]
        private static extern Int32 ZKFVM_DBCount(IntPtr handle, ref Int32 fpcount, ref Int32 fvcount);

        /// <summary>
        /// Stores three finger vein templates and one fingerprint template under a single fid, each
        /// passed as an address plus its byte length.
        /// </summary>
        [DllImport("libzkfv.dll")]
        private static extern Int32 ZKFVM_DBAddEx(IntPtr handle, Int32 fid,  IntPtr fvTemplate1, Int32 cbfvTemplate1, IntPtr fvTemplate2, Int32 cbfvTemplate2, IntPtr fvTemplate3, Int32 cbfvTemplate3, IntPtr fpTemplate, Int32 cbfpTemplate);

        [DllImport("libzkfv.dll")]
        private static extern Int32 ZKFVM_DBDel(IntPtr handle, Int32 fid);

        [DllImport("libzkfv.dll")]
        private static extern Int32 ZKFVM_DBClear(IntPtr handle);

        /// <summary>
        /// Writes the matched FID and its score back through the ref arguments; the return value is
        /// the status.
        /// </summary>
        [DllImport("libzkfv.dll")]
        private static extern Int32 ZKFVM_IdentifyFP(IntPtr handle, IntPtr fpTemplate, UInt32 cbTemplate, ref Int32 FID, ref Int32 score);

        [DllImport("libzkfv.dll")]
        private static extern Int32 ZKFVM_IdentifyFV(IntPtr handle, IntPtr fvTemplate, UInt32 cbTemplate, ref Int32 FID, ref Int32 score);

        /// <summary>
        /// The three hybrid identify exports share this signature, taking one fingerprint and one
        /// finger vein template with their lengths.
        /// </summary>
        [DllImport("libzkfv.dll")]
        private static extern Int32 ZKFVM_NormalHybridIdentify(IntPtr handle, IntPtr fpTemplate, UInt32 cbfpTemplate, IntPtr fvTemplate, UInt32 cbfvTemplate, ref Int32 FID, ref Int32 score);

        [DllImport("libzkfv.dll")]
        private static extern Int32 ZKFVM_FakeHybridIdentify(IntPtr handle, IntPtr fpTemplate, UInt32 cbfpTemplate, IntPtr fvTemplate, UInt32 cbfvTemplate, ref Int32 FID, ref Int32 score);

        [DllImport("libzkfv.dll")]
        private static extern Int32 ZKFVM_SecurityHybridIdentify(IntPtr handle, IntPtr fpTemplate, UInt32 cbfpTemplate, IntPtr fvTemplate, UInt32 cbfvTemplate, ref Int32 FID, ref Int32 score);

        /// <summary>
        /// Compares two templates directly, with no FID or score outputs.
        /// </summary>
        [DllImport("libzkfv.dll")]
        private static extern Int32 ZKFVM_MatchFinger(IntPtr handle, IntPtr fpTemplate1, UInt32 cbfpTemplate1, IntPtr fpTemplate2, UInt32 cbfpTemplate2);

        [DllImport("libzkfv.dll")]
        private static extern Int32 ZKFVM_MatchFingerVein(IntPtr handle, IntPtr fvTemplate1, UInt32 cbfvTemplate1, IntPtr fvTemplate2, UInt32 cbfvTemplate2);

        /// <summary>
        /// Takes three input templates without lengths and writes the merged template into
        /// regfpTemplate, with size as capacity in and length out.
        /// </summary>
        [DllImport("libzkfv.dll")]
        private static extern Int32 ZKFVM_MergeFP(IntPtr handle, IntPtr fpTemplate1, IntPtr fpTemplate2, IntPtr fpTemplate3, IntPtr regfpTemplate, ref Int32 size);

        /// <summary>
        /// Image buffers are passed with a fixed length, while each template length is passed by
        /// ref as capacity in and written length out.
        /// </summary>
        [DllImport("libzkfv.dll")]
        private static extern Int32 ZKFVM_AcquireFingerVein(IntPtr handle, IntPtr fpImg, Int32 cbfpImg, IntPtr fvImg, Int32 cbfvImg, IntPtr fpTemplate, ref Int32 cbfpTemplate, IntPtr fvTemplate, ref Int32 cbfvTemplate);

        /// <summary>
        /// nParamCode selects which threshold the single integer value applies to.
        /// </summary>
        [DllImport("libzkfv.dll")]
        private static extern Int32 ZKFVM_DBSetThreshold(IntPtr handle, Int32 nParamCode, Int32 paramValue);

        [DllImport("libzkfv.dll")]
        private static extern Int32 ZKFVM_DBGetThreshold(IntPtr handle, Int32 nParamCode, ref Int32 paramValue);

        /// <summary>
        /// Pins the arrays handed to the library until the call returns, so that a garbage
        /// collection can't move them while the library reads or writes them.
        /// </summary>
        private sealed class Pinned : IDisposable {
            /// <summary>
            /// One handle per array, in the order the arrays were given to the constructor.
            /// </summary>
            private readonly GCHandle[] handles;
            public Pinned(params byte[][] arrays) {
                // Each array is pinned at construction, so the addresses taken afterwards stay
                // valid until Dispose.
                handles = Array.ConvertAll(arrays, array => GCHandle.Alloc(array, GCHandleType.Pinned));
            }
            public void Dispose() {
                foreach (GCHandle handle in handles) handle.Free();
            }
        }

        public static Int32 Init() {
            return (ZKFVM_Init());
        }
        public static Int32 Terminate() {
            return (ZKFVM_Terminate());
        }
        public static Int32 GetDeviceCount() {
            return (ZKFVM_GetDeviceCount());
        }
        public static IntPtr OpenDevice(Int32 index) {
            return (ZKFVM_OpenDevice(index));
        }
        public static Int32 CloseDevice(IntPtr devHandle) {
            return (ZKFVM_CloseDevice(devHandle));
        }
        public static Int32 SetParameters(IntPtr devHandle, Int32 code, byte[] pramValue, Int32 size) {
            if (IntPtr.Zero == devHandle) return (zkfverrdef.ZKFV_ERR_INVALID_HANDLE);
            if (null == pramValue || pramValue.Length < size || 0 >= size) return (zkfverrdef.ZKFV_ERR_INVALID_PARAM);
            // The return expression runs inside the using block, so the native call finishes
            // before Dispose unpins the array. Example: a 4-byte array with size 8, or any size of
            // 0 or less, is turned away above without calling the library.
            using (new Pinned(pramValue))
            return (ZKFVM_SetParameters(devHandle, code, Marshal.UnsafeAddrOfPinnedArrayElement(pramValue, 0), size));
        }
        public static Int32 GetParameters(IntPtr devHandle, Int32 code, byte[] paramValue, ref Int32 size) {
            if (IntPtr.Zero == devHandle) return (zkfverrdef.ZKFV_ERR_INVALID_HANDLE);
            // The full array length is offered as capacity; after the call, size holds whatever
            // the library wrote back through the ref.
            size = paramValue.Length;
            using (new Pinned(paramValue))
            return (ZKFVM_GetParameters(devHandle, code, Marshal.UnsafeAddrOfPinnedArrayElement(paramValue, 0), ref size));
        }
        /// <summary>
        /// Only the first three entries of preRegTemp are used, so fewer than three throws
        /// IndexOutOfRangeException. regTempLen is preset to regTemp's capacity and holds the
        /// library's written length afterwards.
        /// </summary>
        public static Int32 DBMergeFP(IntPtr dbHandle, byte[][] preRegTemp, byte[] regTemp, ref Int32 regTempLen) {
            if (IntPtr.Zero == dbHandle) return (zkfverrdef.ZKFV_ERR_INVALID_HANDLE);
            regTempLen = regTemp.Length;
            using (new Pinned(preRegTemp[0], preRegTemp[1], preRegTemp[2], regTemp))
            return (ZKFVM_MergeFP(dbHandle, Marshal.UnsafeAddrOfPinnedArrayElement(preRegTemp[0], 0), 
                Marshal.UnsafeAddrOfPinnedArrayElement(preRegTemp[1], 0), Marshal.UnsafeAddrOfPinnedArrayElement(preRegTemp[2], 0), 
                Marshal.UnsafeAddrOfPinnedArrayElement(regTemp, 0), ref regTempLen));
        }
        public static Int32 AcquireFingerVein(IntPtr devHandle, byte[] fpImg, byte[] fvImg, byte[] fpTemplate, ref Int32 cbfpTemplate, byte[] fvTemplate, ref Int32 cbfvTemplate) {
            if (IntPtr.Zero == devHandle) return (zkfverrdef.ZKFV_ERR_INVALID_HANDLE);
            // Both template lengths start as full buffer capacities and are overwritten by the
            // library through the refs.
            cbfpTemplate = fpTemplate.Length;
            cbfvTemplate = fvTemplate.Length;
            // All four buffers stay pinned for the whole acquisition call, including the images
            // the library fills.
            using (new Pinned(fpImg, fvImg, fpTemplate, fvTemplate))
            return (ZKFVM_AcquireFingerVein(devHandle,
                Marshal.UnsafeAddrOfPinnedArrayElement(fpImg, 0), fpImg.Length,
                Marshal.UnsafeAddrOfPinnedArrayElement(fvImg, 0), fvImg.Length,
                Marshal.UnsafeAddrOfPinnedArrayElement(fpTemplate, 0), ref cbfpTemplate,
                Marshal.UnsafeAddrOfPinnedArrayElement(fvTemplate, 0), ref cbfvTemplate));
        }

        /// <summary>
        /// Returns the native cache handle that every DB method below expects.
        /// </summary>
        public static IntPtr DBInit() {
            return (ZKFVM_DBInit());
        }
        public static Int32 DBFree(IntPtr dbHandle) {
            if (IntPtr.Zero == dbHandle) return (zkfverrdef.ZKFV_ERR_INVALID_HANDLE);
            return (ZKFVM_DBFree(dbHandle));
        }
        /// <summary>
        /// Returns only the fingerprint count, and the finger vein count is read but dropped. With
        /// a zero handle the result is ZKFV_ERR_INVALID_HANDLE, an error code rather than a count.
        /// </summary>
        public static Int32 DBCount(IntPtr dbHandle) {
            if (IntPtr.Zero == dbHandle) return (zkfverrdef.ZKFV_ERR_INVALID_HANDLE);
            Int32 fpcount = 0, fvcount = 0;
            // The library's return status from this call is ignored.
            ZKFVM_DBCount(dbHandle, ref fpcount, ref fvcount);
            return (fpcount);
        }
        /// <summary>
        /// Needs at least three finger vein templates; any beyond the third are ignored, and fewer
        /// returns ZKFV_ERR_INVALID_PARAM.
        /// </summary>
        public static Int32 DBAddEx(IntPtr dbHandle, Int32 fid, byte[][] fvTemplates, byte[] fpTemplate) {
            if (IntPtr.Zero == dbHandle) return (zkfverrdef.ZKFV_ERR_INVALID_HANDLE);
            if (3 > fvTemplates.Length || 0 > fvTemplates[0].Length ||
                0 > fvTemplates[1].Length || 0 > fvTemplates[2].Length ||
                0 > fpTemplate.Length)
                return (zkfverrdef.ZKFV_ERR_INVALID_PARAM);
            // Pins all four buffers at once, so none can move while the library reads them.
            using (new Pinned(fvTemplates[0], fvTemplates[1], fvTemplates[2], fpTemplate))
            return (ZKFVM_DBAddEx(dbHandle, fid, Marshal.UnsafeAddrOfPinnedArrayElement(fvTemplates[0], 0), fvTemplates[0].Length,
                Marshal.UnsafeAddrOfPinnedArrayElement(fvTemplates[1], 0), fvTemplates[1].Length,
                Marshal.UnsafeAddrOfPinnedArrayElement(fvTemplates[2], 0), fvTemplates[2].Length,
                Marshal.UnsafeAddrOfPinnedArrayElement(fpTemplate, 0), fpTemplate.Length));
        }

        /// <summary>
        /// fid is passed through unchanged, with no check on its value.
        /// </summary>
        public static Int32 DBDel(IntPtr dbHandle, Int32 fid) {
            if (IntPtr.Zero == dbHandle) return (zkfverrdef.ZKFV_ERR_INVALID_HANDLE);
            return (ZKFVM_DBDel(dbHandle, fid));
        }
        public static Int32 DBClear(IntPtr dbHandle) {
            if (IntPtr.Zero == dbHandle) return (zkfverrdef.ZKFV_ERR_INVALID_HANDLE);
            return (ZKFVM_DBClear(dbHandle));
        }
        /// <summary>
        /// The template length is cast to uint for the export; fid and score receive the library's
        /// result through the refs.
        /// </summary>
        public static Int32 DBIdentifyFP(IntPtr dbHandle, byte[] temp, ref Int32 fid, ref Int32 score) {
            if (IntPtr.Zero == dbHandle) return (zkfverrdef.ZKFV_ERR_INVALID_HANDLE);
            using (new Pinned(temp))
            return (ZKFVM_IdentifyFP(dbHandle, Marshal.UnsafeAddrOfPinnedArrayElement(temp, 0), (uint)temp.Length, ref fid, ref score));
        }
        /// <summary>
        /// Returns the library's status directly, with no FID or score outputs.
        /// </summary>
        public static Int32 DBMatchFP(IntPtr dbHandle, byte[] temp1, byte[] temp2) {
            if (IntPtr.Zero == dbHandle) return (zkfverrdef.ZKFV_ERR_INVALID_HANDLE);
            using (new Pinned(temp1, temp2))
            return (ZKFVM_MatchFinger(dbHandle, Marshal.UnsafeAddrOfPinnedArrayElement(temp1, 0), (uint)temp1.Length, Marshal.UnsafeAddrOfPinnedArrayElement(temp2, 0), (uint)temp2.Length));
        }
        /// <summary>
        /// Same flow as DBIdentifyFP but against finger vein templates.
        /// </summary>
        public static Int32 DBIdentifyFV(IntPtr dbHandle, byte[] temp, ref Int32 fid, ref Int32 score) {
            if (IntPtr.Zero == dbHandle) return (zkfverrdef.ZKFV_ERR_INVALID_HANDLE);
            using (new Pinned(temp))
            return (ZKFVM_IdentifyFV(dbHandle, Marshal.UnsafeAddrOfPinnedArrayElement(temp, 0), (uint)temp.Length, ref fid, ref score));
        }
        public static Int32 DBMatchFV(IntPtr dbHandle, byte[] temp1, byte[] temp2) {
            if (IntPtr.Zero == dbHandle) return (zkfverrdef.ZKFV_ERR_INVALID_HANDLE);
            using (new Pinned(temp1, temp2))
            return (ZKFVM_MatchFingerVein(dbHandle, Marshal.UnsafeAddrOfPinnedArrayElement(temp1, 0), (uint)temp1.Length, Marshal.UnsafeAddrOfPinnedArrayElement(temp2, 0), (uint)temp2.Length));
        }

        /// <summary>
        /// The three hybrid methods differ only in which export they call; validation and pinning
        /// are identical.
        /// </summary>
        public static Int32 DBNormalHybridIdentify(IntPtr dbHandle, byte[] fptemp, byte[] fvtemp, ref Int32 fid, ref Int32 score) {
            if (IntPtr.Zero == dbHandle) return (zkfverrdef.ZKFV_ERR_INVALID_HANDLE);
            using (new Pinned(fptemp, fvtemp))
            return (ZKFVM_NormalHybridIdentify(dbHandle, Marshal.UnsafeAddrOfPinnedArrayElement(fptemp, 0), (uint)fptemp.Length, Marshal.UnsafeAddrOfPinnedArrayElement(fvtemp, 0), (uint)fvtemp.Length, ref fid, ref score));
        }
        public static Int32 DBFakeHybridIdentify(IntPtr dbHandle, byte[] fptemp, byte[] fvtemp, ref Int32 fid, ref Int32 score) {
            if (IntPtr.Zero == dbHandle) return (zkfverrdef.ZKFV_ERR_INVALID_HANDLE);
            using (new Pinned(fptemp, fvtemp))
            return (ZKFVM_FakeHybridIdentify(dbHandle, Marshal.UnsafeAddrOfPinnedArrayElement(fptemp, 0), (uint)fptemp.Length, Marshal.UnsafeAddrOfPinnedArrayElement(fvtemp, 0), (uint)fvtemp.Length, ref fid, ref score));
        }
        public static Int32 DBSecurityHybridIdentify(IntPtr dbHandle, byte[] fptemp, byte[] fvtemp, ref Int32 fid, ref Int32 score) {
            if (IntPtr.Zero == dbHandle) return (zkfverrdef.ZKFV_ERR_INVALID_HANDLE);
            using (new Pinned(fptemp, fvtemp))
            return (ZKFVM_SecurityHybridIdentify(dbHandle, Marshal.UnsafeAddrOfPinnedArrayElement(fptemp, 0), (uint)fptemp.Length, Marshal.UnsafeAddrOfPinnedArrayElement(fvtemp, 0), (uint)fvtemp.Length, ref fid, ref score));
        }
        /// <summary>
        /// code is forwarded unchanged to choose which threshold is set.
        /// </summary>
        public static Int32 DBSetThreshold(IntPtr dbHandle, Int32 code, Int32 value) {
            if (IntPtr.Zero == dbHandle) return (zkfverrdef.ZKFV_ERR_INVALID_HANDLE);
            return (ZKFVM_DBSetThreshold(dbHandle, code, value));
        }
        /// <summary>
        /// value receives the threshold through the ref; it keeps its prior content only if the
        /// library leaves it unwritten.
        /// </summary>
        public static Int32 DBGetThreshold(IntPtr dbHandle, Int32 code, ref Int32 value) {
            if (IntPtr.Zero == dbHandle) return (zkfverrdef.ZKFV_ERR_INVALID_HANDLE);
            return (ZKFVM_DBGetThreshold(dbHandle, code, ref value));
        }
        /// <summary>
        /// Reads only the first four bytes and ignores any beyond them. BitConverter follows the
        /// machine's byte order, so on a little-endian machine this reverses Int2ByteArray.
        /// Example: {0x01,0,0,0} gives 1.
        /// </summary>
        public static bool ByteArray2Int(byte[] buf, ref Int32 value) {
            if (4 > buf.Length) return (false);
            value = BitConverter.ToInt32(buf, 0);
            return (true);
        }

        /// <summary>
        /// 把一个32位int值转化为4个字节的数组.低位放在小下标，高位放在大下标
        /// </summary>
        /// <param name="value">整数值</param>
        /// <param name="buf">转化结果字符数组</param>
        /// <returns>true-正常，false-错误</returns>
        public static bool Int2ByteArray(Int32 value, byte[] buf) {
            if (null == buf) return (false);
            if (4 > buf.Length) return (false);

            // Example: 0x12345678 gives buf {0x78,0x56,0x34,0x12}; only the first four elements
            // are written.
            buf[0] = (byte)(value & 0xFF);
            buf[1] = (byte)((value & 0xFF00) >> 8);
            buf[2] = (byte)((value & 0xFF0000) >> 16);
            // Shifting a negative Int32 right fills with sign bits, so the mask is applied after
            // the shift. Example: -1 gives 0xFF in all four bytes.
            buf[3] = (byte)((value >> 24) & 0xFF);
            return (true);
        }


    }
}

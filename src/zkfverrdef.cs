using System;
namespace caldevo
{
    /// <summary>
    /// Status codes shared by the wrapper and the native library. Zero means success and negative
    /// values mean failure. ZKFV_ERR_ALREADY_INIT is the one positive code, so a check of result
    /// &lt; 0 does not treat a repeated init as an error. These are static fields, not constants,
    /// so they cannot serve as switch case labels and can be reassigned at run time.
    /// </summary>
    public class zkfverrdef
    {
        /* initfinger vein sdk have already run*/
        public static int ZKFV_ERR_ALREADY_INIT = 1;
        /* No error */
        public static int ZKFV_ERR_OK = 0;
        /* Dynamic library (DLL) initialization failed */
        public static int ZKFV_ERR_INITLIB = -1;
        /* Fingerprint cache initialization failed */
        public static int ZKFV_ERR_INIT = -2;
        /* No device connected */
        public static int ZKFV_ERR_NO_DEVICE = -3;
        /* The function is not supported */
        public static int ZKFV_ERR_NOT_SUPPORT = -4;
        /* Invalid parameter */
        public static int ZKFV_ERR_INVALID_PARAM = -5;
        /* Cannot open the device（GetDeviceInfo error too） */
        public static int ZKFV_ERR_OPEN = -6;
        /* Invalid handle */
        public static int ZKFV_ERR_INVALID_HANDLE = -7;
        /* Cannot capture fingerprint */
        public static int ZKFV_ERR_CAPTURE = -8;
        /* Extract fingerprint features error */
        public static int ZKFV_ERR_EXTRACT_FP = -9;
        /* Capture fingerprint canceled */
        public static int ZKFV_ERR_ABSORT = -10;
        /* Memory is not enough */
        public static int ZKFV_ERR_MEMORY_NOT_ENOUGH = -11;
        /* Driver is not ready */
        public static int ZKFV_ERR_BUSY = -12;
        /* Add fingerprint template error, maybe fingerprint duplicated or cache is full */
        public static int ZKFV_ERR_ADD_FINGER = -13;
        /* Delete fingerprint template error, maybe the fid does not exist  */
        public static int ZKFV_ERR_DEL_FINGER = -14;
        /* Add finger vein template error, maybe finger vein duplication or cache full */
        public static int ZKFV_ERR_ADD_VEIN = -15;
        /* Delete finger vein template error, maybe the FID does not exist */
        public static int ZKFV_ERR_DEL_VEIN = -16;
        /* Generic failure; operation failed */
        public static int ZKFV_ERR_FAIL = -17;
        /* Operation canceled */
        public static int ZKFV_ERR_CANCEL = -18;
        /* Extract finger vein template failed */
        public static int ZKFV_ERR_EXTRACT_FV = -19;
        /// <summary>
        /// Verify and merge failures continue the same descending sequence, from -20 to -22.
        /// </summary>
        public static int ZKFV_ERR_VERIFY_FP = -20; // Verify Fingerprint failed
        public static int ZKFV_ERR_VERIFY_FV = -21; // Verify finger vein template failed
        public static int ZKFV_ERR_MERGE = -22; //     Merge fingerprint failed
    }
}

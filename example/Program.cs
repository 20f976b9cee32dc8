/*
 * Enrols one finger from a file and then identifies the finger in each named file against it. Each
 * file's bytes become device parameter 10000, and the device is then asked for a fingerprint
 * template and a finger-vein template. The first file is captured three times, and the
 * fingerprints are merged into one template stored as fid 1. Every file, the first included, is
 * then checked by fingerprint, by vein and by three hybrid modes. Cache, device and library are
 * released in the reverse of the order they were opened.
 */
using System;
using System.IO;
using caldevo;

namespace example
{
    /// <summary>
    /// Enrols the finger in the first file as fid 1, then identifies the finger in each file. A finger
    /// is placed on the stand-in device by setting the file's bytes as device parameter 10000.
    /// </summary>
    class Program
    {
        const Int32 FingerParam = 10000;

        /// <summary>
        /// If SetParameters fails, the capture is skipped and both lengths stay 0, so fp and fv
        /// come back empty with that error code. The two 256-byte arrays are passed to the acquire
        /// call and never read afterward.
        /// </summary>
        static Int32 Capture(IntPtr dev, string file, out byte[] fp, out byte[] fv) {
            byte[] finger = File.ReadAllBytes(file);
            Int32 ret = zkfv.SetParameters(dev, FingerParam, finger, finger.Length);
            fp = new byte[2048];
            fv = new byte[2048];
            Int32 cbfp = 0, cbfv = 0;
            if (zkfverrdef.ZKFV_ERR_OK == ret)
                ret = zkfv.AcquireFingerVein(dev, new byte[256], new byte[256], fp, ref cbfp, fv, ref cbfv);
            // The 2048-byte buffers are cut to the lengths the acquire reported, so a reported
            // cbfp of 512 leaves a 512-byte fp.
            fp = fp[..cbfp];
            fv = fv[..cbfv];
            return (ret);
        }

        static int Main(string[] args) {
            if (0 == args.Length) {
                Console.Error.WriteLine("usage: example FILE...   (the first file's finger is enrolled as fid 1)");
                return (2);
            }
            // A failed Init exits with 1, before any device is opened; a missing argument exits
            // with 2.
            if (zkfv.Init() < 0) return (1);
            IntPtr dev = zkfv.OpenDevice(0);
            IntPtr db = zkfv.DBInit();

            byte[][] fps = new byte[3][], fvs = new byte[3][];
            Int32 ret = zkfverrdef.ZKFV_ERR_OK;
            // The loop stops at the first failing capture and leaves the later entries of fps
            // null, but ret is then not OK, so the merge below is skipped.
            for (int i = 0; i < 3 && zkfverrdef.ZKFV_ERR_OK == ret; i++)
                ret = Capture(dev, args[0], out fps[i], out fvs[i]);
            byte[] reg = new byte[2048];
            Int32 regLen = 0;
            // Each step runs only if the one before returned OK, so the code printed is the first
            // failure. The merged fingerprint and all three vein captures are stored under fid 1.
            if (zkfverrdef.ZKFV_ERR_OK == ret) ret = zkfv.DBMergeFP(db, fps, reg, ref regLen);
            if (zkfverrdef.ZKFV_ERR_OK == ret) ret = zkfv.DBAddEx(db, 1, fvs, reg[..regLen]);
            Console.WriteLine("enrol {0} as fid 1: {1}", args[0], ret);

            // args[0] is identified too, so the enrolled file should come back as fid 1.
            foreach (string file in args) {
                if (zkfverrdef.ZKFV_ERR_OK != (ret = Capture(dev, file, out byte[] fp, out byte[] fv))) {
                    Console.WriteLine("{0}: capture error {1}", file, ret);
                    continue;
                }
                // fid and score are not reset between the five calls, and Print shows them only
                // when a call returned OK.
                Int32 fid = 0, score = 0;
                Console.WriteLine(file);
                Print("IdentifyFP", zkfv.DBIdentifyFP(db, fp, ref fid, ref score), fid, score);
                Print("IdentifyFV", zkfv.DBIdentifyFV(db, fv, ref fid, ref score), fid, score);
                Print("NormalHybridIdentify", zkfv.DBNormalHybridIdentify(db, fp, fv, ref fid, ref score), fid, score);
                Print("FakeHybridIdentify", zkfv.DBFakeHybridIdentify(db, fp, fv, ref fid, ref score), fid, score);
                Print("SecurityHybridIdentify", zkfv.DBSecurityHybridIdentify(db, fp, fv, ref fid, ref score), fid, score);
            }

            zkfv.DBFree(db);
            zkfv.CloseDevice(dev);
            zkfv.Terminate();
            return (0);
        }

        static void Print(string name, Int32 ret, Int32 fid, Int32 score) {
            if (zkfverrdef.ZKFV_ERR_OK == ret) Console.WriteLine("  {0}: fid {1}, score {2}", name, fid, score);
            else Console.WriteLine("  {0}: error {1}", name, ret);
        }
    }
}

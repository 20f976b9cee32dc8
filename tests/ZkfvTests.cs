/*
 * Tests the zkfv wrapper through its public calls, each test on a fresh instance that initialises,
 * opens device 0 and creates a cache. A finger is chosen by writing a name's UTF-8 bytes to
 * parameter 10000 and then acquiring, so the same name yields the same fingerprint and vein
 * templates. The tests cover library and device lifetime, parameter storage, capture under
 * compacting collections, integer/byte conversion, cache edits, matching, plain and hybrid
 * identification, merging and thresholds. Several tests need scores of exactly 100 for repeated
 * captures of one name.
 */
using System;
using System.Text;
using System.Threading;
using Xunit;
using static caldevo.zkfverrdef;

// The stand-in's state is one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace caldevo.tests
{
    /// <summary>
    /// Calls the caldevo.zkfv wrapper as a caller would, on the stand-in for libzkfv.dll in stubs/.
    /// Each test runs between Init and Terminate, with device 0 open and one cache.
    /// </summary>
    public class ZkfvTests : IDisposable
    {
        /// <summary>
        /// ThresholdFP and ThresholdFV are the kinds passed to the threshold calls; kind 3 is
        /// rejected.
        /// </summary>
        const Int32 FingerParam = 10000, ThresholdFP = 1, ThresholdFV = 2;
        /// <summary>
        /// Matches the signature of the three hybrid identify calls, so one loop can run each of
        /// them.
        /// </summary>
        delegate Int32 Hybrid(IntPtr dbHandle, byte[] fptemp, byte[] fvtemp, ref Int32 fid, ref Int32 score);

        readonly IntPtr dev, db;

        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts from its own Init.
        /// Return codes are not checked here; the tests check them.
        /// </summary>
        public ZkfvTests() {
            zkfv.Init();
            dev = zkfv.OpenDevice(0);
            db = zkfv.DBInit();
        }
        public void Dispose() {
            // Only Terminate is called, with no CloseDevice or DBFree before it.
            zkfv.Terminate();
        }

        (byte[] fp, byte[] fv) Capture(string finger) {
            // Both asserts make a failed parameter write or acquire fail the calling test instead
            // of giving empty templates.
            byte[] bytes = Encoding.UTF8.GetBytes(finger);
            Assert.Equal(ZKFV_ERR_OK, zkfv.SetParameters(dev, FingerParam, bytes, bytes.Length));
            byte[] fp = new byte[2048], fv = new byte[2048];
            Int32 cbfp = 0, cbfv = 0;
            Assert.Equal(ZKFV_ERR_OK, zkfv.AcquireFingerVein(dev, new byte[64], new byte[64], fp, ref cbfp, fv, ref cbfv));
            return (fp[..cbfp], fv[..cbfv]);
        }
        void Enrol(Int32 fid, string finger) {
            var (fp, fv) = Capture(finger);
            // The same vein is passed three times because DBAddEx rejects two veins with
            // INVALID_PARAM.
            Assert.Equal(ZKFV_ERR_OK, zkfv.DBAddEx(db, fid, new[] { fv, fv, fv }, fp));
        }

        [Fact]
        public void InitTwiceGivesAlreadyInitUntilTerminate() {
            // After Terminate, there are no devices and both handle calls return zero.
            // Re-initialising succeeds once, and a second Init gives ALREADY_INIT, leaving the
            // library up for Dispose.
            Assert.Equal(ZKFV_ERR_OK, zkfv.Terminate());
            Assert.Equal(0, zkfv.GetDeviceCount());
            Assert.Equal(IntPtr.Zero, zkfv.OpenDevice(0));
            Assert.Equal(IntPtr.Zero, zkfv.DBInit());
            Assert.Equal(ZKFV_ERR_OK, zkfv.Init());
            Assert.Equal(ZKFV_ERR_ALREADY_INIT, zkfv.Init());
        }

        [Fact]
        public void OneDeviceOpensAtIndexZero() {
            Assert.Equal(1, zkfv.GetDeviceCount());
            Assert.NotEqual(IntPtr.Zero, dev);
            Assert.Equal(ZKFV_ERR_OK, zkfv.CloseDevice(dev));
            // A closed device handle is rejected like an unknown one.
            Assert.Equal(ZKFV_ERR_INVALID_HANDLE, zkfv.SetParameters(dev, 5, new byte[1], 1));

            // With one device, index 1 gives a zero handle, and each device call on it returns
            // INVALID_HANDLE.
            IntPtr none = zkfv.OpenDevice(1);
            Int32 size = 0, cbfp = 0, cbfv = 0;
            Assert.Equal(IntPtr.Zero, none);
            Assert.Equal(ZKFV_ERR_INVALID_HANDLE, zkfv.SetParameters(none, 5, new byte[1], 1));
            Assert.Equal(ZKFV_ERR_INVALID_HANDLE, zkfv.GetParameters(none, 5, new byte[1], ref size));
            Assert.Equal(ZKFV_ERR_INVALID_HANDLE, zkfv.AcquireFingerVein(none, new byte[1], new byte[1], new byte[1], ref cbfp, new byte[1], ref cbfv));
        }

        [Fact]
        public void ParametersComeBackAsSet() {
            byte[] value = { 1, 2, 3 }, back = new byte[8];
            Int32 size = 0;
            // A length of 2 stores only {1, 2}, and the read sets size to 2. A 1-byte buffer is
            // too small, and parameter 6 was never set. Lengths 0 and 4 (past the 3-byte array)
            // are both rejected.
            Assert.Equal(ZKFV_ERR_OK, zkfv.SetParameters(dev, 5, value, 2));
            Assert.Equal(ZKFV_ERR_OK, zkfv.GetParameters(dev, 5, back, ref size));
            Assert.Equal(new byte[] { 1, 2 }, back[..size]);
            Assert.Equal(ZKFV_ERR_MEMORY_NOT_ENOUGH, zkfv.GetParameters(dev, 5, new byte[1], ref size));
            Assert.Equal(ZKFV_ERR_NOT_SUPPORT, zkfv.GetParameters(dev, 6, back, ref size));
            Assert.Equal(ZKFV_ERR_INVALID_PARAM, zkfv.SetParameters(dev, 5, value, 0));
            Assert.Equal(ZKFV_ERR_INVALID_PARAM, zkfv.SetParameters(dev, 5, value, 4));
        }

        [Fact]
        public void CaptureDerivesTemplatesFromTheFinger() {
            Int32 cbfp = 0, cbfv = 0;
            // No finger has been set on this fresh device yet, so the acquire fails with
            // ZKFV_ERR_CAPTURE.
            Assert.Equal(ZKFV_ERR_CAPTURE, zkfv.AcquireFingerVein(dev, new byte[64], new byte[64], new byte[2048], ref cbfp, new byte[2048], ref cbfv));

            var first = Capture("left index");
            var again = Capture("left index");
            var other = Capture("right thumb");
            // Captures depend only on the finger name, which is what lets later tests expect score
            // 100 from a second capture.
            Assert.Equal(first.fp, again.fp);
            Assert.Equal(first.fv, again.fv);
            Assert.NotEqual(first.fp, other.fp);
            Assert.NotEqual(first.fv, other.fv);

            // A collection that compacts the heap during a capture must not lose it; a long finger
            // keeps the stand-in's capture busy long enough for one to run.
            string longFinger = new string('x', 1 << 20);
            // 1 << 20 'x' characters make a 1,048,576-byte parameter. The expected template is
            // taken before the collector starts, and then 20 captures must each equal it.
            byte[] expected = Capture(longFinger).fp;
            bool capturing = true;
            // The thread forces blocking, compacting generation-0 collections about once per
            // millisecond while capturing is true.
            var collector = new Thread(() => { while (capturing) { GC.Collect(0, GCCollectionMode.Forced, true, true); Thread.Sleep(1); } });
            collector.Start();
            try {
                for (int i = 0; i < 20; i++) Assert.Equal(expected, Capture(longFinger).fp);
            } finally { capturing = false; collector.Join(); }
        }

        [Fact]
        public void IntAndByteArrayConvertBothWays() {
            byte[] buf = new byte[4];
            Int32 value = 0;
            // Bytes are little-endian: 0x12345678 gives 78 56 34 12, and -1 gives four 0xFF.
            // Arrays shorter than 4 bytes return false.
            Assert.True(zkfv.Int2ByteArray(0x12345678, buf));
            Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12 }, buf);
            Assert.True(zkfv.ByteArray2Int(buf, ref value));
            Assert.Equal(0x12345678, value);
            Assert.True(zkfv.Int2ByteArray(-1, buf));
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, buf);
            Assert.False(zkfv.Int2ByteArray(1, new byte[3]));
            Assert.False(zkfv.ByteArray2Int(new byte[3], ref value));
        }

        [Fact]
        public void CacheAddsDeletesAndClears() {
            Enrol(1, "alice");
            Enrol(2, "bob");
            Assert.Equal(2, zkfv.DBCount(db));
            // A second DBInit gives an empty cache of its own.
            Assert.Equal(0, zkfv.DBCount(zkfv.DBInit()));

            var (fp, fv) = Capture("carol");
            // An fid that is already used is refused even for a different finger. Deleting an fid
            // twice fails the second time, and DBFree invalidates the handle.
            Assert.Equal(ZKFV_ERR_ADD_FINGER, zkfv.DBAddEx(db, 1, new[] { fv, fv, fv }, fp));
            Assert.Equal(ZKFV_ERR_INVALID_PARAM, zkfv.DBAddEx(db, 3, new[] { fv, fv }, fp));
            Assert.Equal(ZKFV_ERR_OK, zkfv.DBDel(db, 1));
            Assert.Equal(ZKFV_ERR_DEL_FINGER, zkfv.DBDel(db, 1));
            Assert.Equal(1, zkfv.DBCount(db));
            Assert.Equal(ZKFV_ERR_OK, zkfv.DBClear(db));
            Assert.Equal(0, zkfv.DBCount(db));
            Assert.Equal(ZKFV_ERR_OK, zkfv.DBFree(db));
            Assert.Equal(ZKFV_ERR_INVALID_HANDLE, zkfv.DBClear(db));
        }

        [Fact]
        public void MatchScoresTheSameFingerFullAndAnotherNearZero() {
            var alice = Capture("alice");
            var bob = Capture("bob");
            // The match calls return the score itself: 100 for two captures of one name and 0 to 9
            // for different names.
            Assert.Equal(100, zkfv.DBMatchFP(db, alice.fp, Capture("alice").fp));
            Assert.InRange(zkfv.DBMatchFP(db, alice.fp, bob.fp), 0, 9);
            Assert.Equal(100, zkfv.DBMatchFV(db, alice.fv, Capture("alice").fv));
            Assert.InRange(zkfv.DBMatchFV(db, alice.fv, bob.fv), 0, 9);
        }

        [Fact]
        public void IdentifyFindsTheEnrolledFidByFingerprintAndByVein() {
            Enrol(1, "alice");
            var bob = Capture("bob");
            var carol = Capture("carol");
            byte[] other = Capture("dave").fv;
            // Bob's vein is third in the array, so vein identification must check every stored
            // vein, not only the first.
            Assert.Equal(ZKFV_ERR_OK, zkfv.DBAddEx(db, 2, new[] { other, other, bob.fv }, bob.fp));
            Int32 fid = 0, score = 0;
            Assert.Equal(ZKFV_ERR_OK, zkfv.DBIdentifyFP(db, bob.fp, ref fid, ref score));
            Assert.Equal((2, 100), (fid, score));
            // Both values are reset so the second call is seen to write them.
            fid = score = 0;
            Assert.Equal(ZKFV_ERR_OK, zkfv.DBIdentifyFV(db, bob.fv, ref fid, ref score));
            Assert.Equal((2, 100), (fid, score));
            // A finger that was never enrolled gives VERIFY_FP by fingerprint and VERIFY_FV by
            // vein.
            Assert.Equal(ZKFV_ERR_VERIFY_FP, zkfv.DBIdentifyFP(db, carol.fp, ref fid, ref score));
            Assert.Equal(ZKFV_ERR_VERIFY_FV, zkfv.DBIdentifyFV(db, carol.fv, ref fid, ref score));
        }

        [Fact]
        public void HybridIdentifyWithOwnVeinAndWithAForeignOne() {
            Enrol(1, "alice");
            var alice = Capture("alice");
            byte[] foreignVein = Capture("carol").fv;
            // With alice's own vein, every mode gives fid 1 and score 100. With carol's vein, the
            // normal mode still succeeds, while the fake and security modes fail with VERIFY_FV.
            foreach (var (identify, withForeignVein) in new (Hybrid, Int32)[] {
                (zkfv.DBNormalHybridIdentify, ZKFV_ERR_OK),
                (zkfv.DBFakeHybridIdentify, ZKFV_ERR_VERIFY_FV),
                (zkfv.DBSecurityHybridIdentify, ZKFV_ERR_VERIFY_FV) }) {
                Int32 fid = 0, score = 0;
                Assert.Equal(ZKFV_ERR_OK, identify(db, alice.fp, alice.fv, ref fid, ref score));
                Assert.Equal((1, 100), (fid, score));
                Assert.Equal(withForeignVein, identify(db, alice.fp, foreignVein, ref fid, ref score));
            }
        }

        [Fact]
        public void MergeJoinsThreeCapturesOfOneFinger() {
            byte[] first = Capture("alice").fp, reg = new byte[2048];
            Int32 size = 0;
            // Three captures of one name merge into a template that matches the first at 100. A
            // set that includes bob's fingerprint fails with ZKFV_ERR_MERGE.
            Assert.Equal(ZKFV_ERR_OK, zkfv.DBMergeFP(db, new[] { first, Capture("alice").fp, Capture("alice").fp }, reg, ref size));
            Assert.Equal(100, zkfv.DBMatchFP(db, first, reg[..size]));
            Assert.Equal(ZKFV_ERR_MERGE, zkfv.DBMergeFP(db, new[] { first, first, Capture("bob").fp }, reg, ref size));
        }

        [Fact]
        public void ThresholdsAreKeptAndApplied() {
            Enrol(1, "alice");
            Int32 value = 0, fid = 0, score = 0;
            Assert.Equal(ZKFV_ERR_OK, zkfv.DBSetThreshold(db, ThresholdFV, 55));
            Assert.Equal(ZKFV_ERR_OK, zkfv.DBGetThreshold(db, ThresholdFV, ref value));
            Assert.Equal(55, value);
            Assert.Equal(ZKFV_ERR_INVALID_PARAM, zkfv.DBSetThreshold(db, 3, 50));
            Assert.Equal(ZKFV_ERR_INVALID_PARAM, zkfv.DBGetThreshold(db, 3, ref value));
            // A threshold of 101 is above the best score of 100, so even alice's own fingerprint
            // fails with VERIFY_FP.
            Assert.Equal(ZKFV_ERR_OK, zkfv.DBSetThreshold(db, ThresholdFP, 101));
            Assert.Equal(ZKFV_ERR_VERIFY_FP, zkfv.DBIdentifyFP(db, Capture("alice").fp, ref fid, ref score));
        }
    }
}

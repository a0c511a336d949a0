/*
 * Loads a native seed-and-key library and looks up its two optional key functions by export name,
 * wrapping them as managed delegates. A seed becomes a key either through the CCP function or
 * through GenerateKeyEx with a security level and variant. The nested NativeLib hides the
 * platform: LoadLibrary/GetProcAddress on Windows, and elsewhere dlopen/dlsym from libdl.so.2,
 * falling back to libc.so.6 once that cannot be bound. Both delegates depend on the one handle
 * that Dispose releases, and Type reports which functions were found.
 */
using System;
using System.Runtime.InteropServices;

namespace bravelia.Helpers
{
    /// <summary>
    /// A native seed &amp; key library, loaded from its path (LoadLibrary on Windows, dlopen
    /// elsewhere). It may export the CCP key function ASAP1A_CCP_ComputeKeyFromSeed and/or the
    /// diagnostic key function GenerateKeyEx.
    /// </summary>
    public sealed class NativeSKDLL : IDisposable
    {
        /// <summary>
        /// Key functions found in the library.
        /// </summary>
        [Flags]
        public enum DLLType
        {
            /// <summary>
            /// Flags combine: a library exporting both functions reports Seed | GenerateKey, which
            /// is 3.
            /// </summary>
            None = 0,
            /// <summary>ASAP1A_CCP_ComputeKeyFromSeed</summary>
            Seed = 1,
            /// <summary>GenerateKeyEx</summary>
            GenerateKey = 2
        }

        /// <summary>
        /// Result of GenerateKeyEx.
        /// </summary>
        public enum VKeyGenResultEx
        {
            /// <summary>
            /// Only KGRE_Ok yields a key; KGRE_UnspecifiedError is also returned when the library
            /// has no GenerateKeyEx.
            /// </summary>
            KGRE_Ok = 0,
            KGRE_BufferToSmall = 1,
            KGRE_SecurityLevelInvalid = 2,
            KGRE_VariantInvalid = 3,
            KGRE_UnspecifiedError = 4
        }

        /// <summary>
        /// Size of the output buffer handed to both key functions; longer reported keys are cut to
        /// it.
        /// </summary>
        private const int MaxKeySize = 256;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CCPComputeKeyFromSeed(byte[] seed, ushort sizeSeed, byte[] key, ushort maxSizeKey, out ushort sizeKey);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate VKeyGenResultEx GenerateKeyEx(byte[] seed, uint seedSize, uint securityLevel, byte[] variant, byte[] key, uint maxKeySize, out uint keySize);

        private IntPtr mHandle;
        private readonly CCPComputeKeyFromSeed mCCPComputeKey;
        private readonly GenerateKeyEx mGenerateKey;

        public DLLType Type { get; }

        /// <exception cref="DllNotFoundException">The library could not be loaded.</exception>
        public NativeSKDLL(string path)
        {
            // The handle must exist before any symbol lookup; on failure the platform's error text
            // goes into the exception.
            mHandle = NativeLib.open(path);
            if (mHandle == IntPtr.Zero)
                throw new DllNotFoundException($"{path}: {NativeLib.lastError()}");
            // A missing export is not an error: its delegate stays null and its flag stays clear.
            IntPtr fn = NativeLib.symbol(mHandle, "ASAP1A_CCP_ComputeKeyFromSeed");
            if (fn != IntPtr.Zero)
            {
                mCCPComputeKey = (CCPComputeKeyFromSeed)Marshal.GetDelegateForFunctionPointer(fn, typeof(CCPComputeKeyFromSeed));
                Type |= DLLType.Seed;
            }
            fn = NativeLib.symbol(mHandle, "GenerateKeyEx");
            if (fn != IntPtr.Zero)
            {
                mGenerateKey = (GenerateKeyEx)Marshal.GetDelegateForFunctionPointer(fn, typeof(GenerateKeyEx));
                Type |= DLLType.GenerateKey;
            }
        }

        /// <summary>
        /// CCP key from seed; key stays unchanged when the library has no CCP key function or
        /// reports a failure.
        /// </summary>
        public void ComputeKeyFromSeed(byte[] seed, ref byte[] key)
        {
            // With no CCP function the call does nothing, so callers check Type or pass in a
            // default key.
            if (mCCPComputeKey == null)
                return;
            byte[] buf = new byte[MaxKeySize];
            // A zero result from the library is taken as failure, so key keeps whatever it held
            // before.
            if (mCCPComputeKey(seed, (ushort)seed.Length, buf, (ushort)buf.Length, out ushort size) == 0)
                return;
            // Clamped to the buffer: a reported size of 300 copies only 256 bytes.
            key = new byte[Math.Min((int)size, buf.Length)];
            Buffer.BlockCopy(buf, 0, key, 0, key.Length);
        }

        /// <summary>
        /// Diagnostic (UDS) key from seed for the security level; variant may be null.
        /// </summary>
        public VKeyGenResultEx ComputeKeyFromSeed(byte level, byte[] variant, byte[] seed, out byte[] key)
        {
            // key is null on every path except a KGRE_Ok result.
            key = null;
            if (mGenerateKey == null)
                return VKeyGenResultEx.KGRE_UnspecifiedError;
            byte[] buf = new byte[MaxKeySize];
            byte[] variantStr = null;
            if (variant != null)
            {
                // the library takes the variant as zero terminated string
                variantStr = new byte[variant.Length + 1];
                // The extra last byte stays 0 from allocation, so a 4-byte variant becomes 5 bytes
                // ending in 0; a null variant is passed as a null pointer.
                Buffer.BlockCopy(variant, 0, variantStr, 0, variant.Length);
            }
            // The level byte is widened to uint; the library fills buf and reports the key length
            // in size.
            VKeyGenResultEx res = mGenerateKey(seed, (uint)seed.Length, level, variantStr, buf, (uint)buf.Length, out uint size);
            if (res == VKeyGenResultEx.KGRE_Ok)
            {
                key = new byte[Math.Min((int)size, buf.Length)];
                Buffer.BlockCopy(buf, 0, key, 0, key.Length);
            }
            return res;
        }

        /// <summary>
        /// Zeroing the handle makes a second Dispose do nothing.
        /// </summary>
        public void Dispose()
        {
            if (mHandle != IntPtr.Zero)
                NativeLib.close(mHandle);
            mHandle = IntPtr.Zero;
        }

        /// <summary>
        /// Loading native libraries: kernel32 on Windows, libdl (glibc: libc.so.6) elsewhere.
        /// </summary>
        private static class NativeLib
        {
            /// <summary>
            /// RTLD_NOW resolves all symbols at load time, so unresolved dependencies make open
            /// fail rather than a later call.
            /// </summary>
            private const int RTLD_NOW = 2;
            private static readonly bool mIsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            /// <summary>
            /// Set once the libdl.so.2 entry points cannot be bound and then kept for the process;
            /// symbol, close and lastError read it, so they rely on an earlier open having decided
            /// it.
            /// </summary>
            private static bool mUseLibc;

            /// <summary>
            /// SetLastError lets lastError read the Win32 error of a failed LoadLibrary.
            /// </summary>
            [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern IntPtr LoadLibrary(string path);
            [DllImport("kernel32", CharSet = CharSet.Ansi)]
            private static extern IntPtr GetProcAddress(IntPtr handle, string name);
            [DllImport("kernel32")]
            private static extern bool FreeLibrary(IntPtr handle);

            [DllImport("libdl.so.2", EntryPoint = "dlopen")]
            private static extern IntPtr dlopen_dl(string path, int flags);
            [DllImport("libdl.so.2", EntryPoint = "dlsym")]
            private static extern IntPtr dlsym_dl(IntPtr handle, string name);
            [DllImport("libdl.so.2", EntryPoint = "dlclose")]
            private static extern int dlclose_dl(IntPtr handle);
            [DllImport("libdl.so.2", EntryPoint = "dlerror")]
            private static extern IntPtr dlerror_dl();

            [DllImport("libc.so.6", EntryPoint = "dlopen")]
            private static extern IntPtr dlopen_c(string path, int flags);
            [DllImport("libc.so.6", EntryPoint = "dlsym")]
            private static extern IntPtr dlsym_c(IntPtr handle, string name);
            [DllImport("libc.so.6", EntryPoint = "dlclose")]
            private static extern int dlclose_c(IntPtr handle);
            [DllImport("libc.so.6", EntryPoint = "dlerror")]
            private static extern IntPtr dlerror_c();

            internal static IntPtr open(string path)
            {
                if (mIsWindows)
                    return LoadLibrary(path);
                if (!mUseLibc)
                {
                    // The P/Invoke is bound on its first call, so a missing libdl.so.2 or entry
                    // point shows up here as an exception, not as a null handle.
                    try { return dlopen_dl(path, RTLD_NOW); }
                    catch (DllNotFoundException) { mUseLibc = true; }
                    catch (EntryPointNotFoundException) { mUseLibc = true; }
                }
                return dlopen_c(path, RTLD_NOW);
            }

            internal static IntPtr symbol(IntPtr handle, string name)
            {
                if (mIsWindows)
                    return GetProcAddress(handle, name);
                return mUseLibc ? dlsym_c(handle, name) : dlsym_dl(handle, name);
            }

            internal static void close(IntPtr handle)
            {
                if (mIsWindows)
                    FreeLibrary(handle);
                else if (mUseLibc)
                    dlclose_c(handle);
                else
                    dlclose_dl(handle);
            }

            internal static string lastError()
            {
                if (mIsWindows)
                    return $"error {Marshal.GetLastWin32Error()}";
                // dlerror gives the message of the last failed dl call; a null pointer becomes a
                // null string.
                return Marshal.PtrToStringAnsi(mUseLibc ? dlerror_c() : dlerror_dl());
            }
        }
    }
}

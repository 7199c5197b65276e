/*
 * Serves the WebView2 SDK's managed assemblies from embedded resource bytes through an
 * AssemblyResolve hook, and writes the matching native loader to disk and registers its folder.
 * RegisterResolver has to run before any SDK type is touched. RuntimeVersion and
 * CreateEnvironmentAsync each call EnsureLoader before going through the Native wrappers. The
 * registration flag, the cached assemblies and the loader outcome are all guarded by one lock.
 * Each entry point turns an exception into a null or false return and a LastError message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace PrilaLio.Launcher.Lives
{
    // Hosts the WebView2 SDK (Microsoft.Web.WebView2.Core / .WinForms) inside
    // the launcher exe.
    //
    //   1. Assembly resolution is not enough. The SDK's managed layer calls
    //      CoreWebView2Environment.CreateAsync, which P/Invokes WebView2Loader.dll
    //      by the *exact* name "WebView2Loader.dll". That is a LoadLibrary, not an
    //      assembly resolve, so no AssemblyResolve hook can help -- the loader
    //      folder has to be registered explicitly through SetLoaderDllFolderPath.
    //
    //   2. Per-process architecture. WebView2Loader.dll is a native PE. The x86
    //      and x64 copies ride along as embedded manifest resources and are
    //      extracted, picked by the host process's architecture -- the loader
    //      has to match the runtime it hosts.
    //
    // Extracted copies are content-addressed (<sha256>) and sit in per-user
    // local application data.
    //
    // Every entry point swallows its own failure; LastError names it.
    internal static class WebView2Host
    {
        /// <summary>
        /// Resource names are built from this prefix, for example
        /// "PrilaLio.Launcher.WebView2.Microsoft.Web.WebView2.Core.dll" for an assembly and
        /// "PrilaLio.Launcher.WebView2.x64.WebView2Loader.dll" for a loader.
        /// </summary>
        private const string ResPrefix = "PrilaLio.Launcher.WebView2.";
        private const string CoreName = "Microsoft.Web.WebView2.Core";
        private const string WinFormsName = "Microsoft.Web.WebView2.WinForms";
        private const string LoaderFile = "WebView2Loader.dll";

        /// <summary>
        /// A single lock guards every static field below. Monitor locks are reentrant, so a resolve
        /// that fires while EnsureLoader holds Gate on the same thread does not deadlock when it
        /// enters LoadEmbedded.
        /// </summary>
        private static readonly object Gate = new object();
        private static bool _registered;
        private static Assembly _core;
        private static Assembly _winForms;
        /// <summary>
        /// _loaderTried records that an attempt was made, and _loaderOk records whether it
        /// succeeded. Together they make the loader setup run once per process.
        /// </summary>
        private static bool _loaderTried;
        private static bool _loaderOk;

        internal static string LastError { get; private set; }

        private static string BaseDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrilaLio"); }
        }

        // WebView2 profile root.  Cookies and site storage live here, so it must
        // stay in fixed per-user storage: otherwise every version-stamped update
        // would strand the account's site session.
        internal static string UserDataFolder
        {
            get { return Path.Combine(BaseDir, "WebView2"); }
        }

        // Arrange for the SDK assemblies to resolve from the exe's manifest
        // resources. Every entry point below needs it done first.
        internal static void RegisterResolver()
        {
            try
            {
                lock (Gate)
                {
                    // Subscribing twice would run the handler twice per resolve, so the flag keeps
                    // the subscription to a single one.
                    if (_registered) return;
                    AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
                    _registered = true;
                }
            }
            catch (Exception ex) { Fail(ex); }
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                // The request carries a full display name such as "Microsoft.Web.WebView2.Core,
                // Version=..., Culture=neutral". Only the simple name is compared, so a request
                // for any version is served from the embedded copy.
                string n = new AssemblyName(args.Name).Name;
                if (string.Equals(n, CoreName, StringComparison.OrdinalIgnoreCase))
                    return LoadEmbedded(ref _core, CoreName);
                if (string.Equals(n, WinFormsName, StringComparison.OrdinalIgnoreCase))
                    return LoadEmbedded(ref _winForms, WinFormsName);
            }
            catch (Exception ex) { Fail(ex); }
            // Returning null tells the runtime that this handler does not supply the assembly, so
            // other handlers or the normal failure take over.
            return null;
        }

        private static Assembly LoadEmbedded(ref Assembly cache, string name)
        {
            lock (Gate)
            {
                // Assembly.Load(byte[]) creates a new assembly on every call, so the cache makes
                // every resolve return the same instance. Two instances would carry incompatible
                // copies of the same types.
                if (cache != null) return cache;
                byte[] bytes = ReadResource(ResPrefix + name + ".dll");
                // A missing resource is not cached, so a later resolve looks for it again.
                if (bytes == null) return null;
                cache = Assembly.Load(bytes);
                return cache;
            }
        }

        // Extract the architecture-correct WebView2Loader.dll and register its
        // folder so CoreWebView2Environment.CreateAsync can P/Invoke it.  Every
        // WebView2 entry point below calls this first.
        internal static bool EnsureLoader()
        {
            lock (Gate)
            {
                // The first outcome is final. A failed setup is never retried in this process, and
                // later callers get the same false.
                if (_loaderTried) return _loaderOk;
                // The flag is set before the attempt, so an exception still marks the setup as
                // tried.
                _loaderTried = true;
                try
                {
                    string dir = ExtractLoader();
                    if (dir == null) return false;
                    Native.SetLoaderFolder(dir);
                    _loaderOk = true;
                }
                catch (Exception ex) { Fail(ex); }
                return _loaderOk;
            }
        }

        // Evergreen runtime version, or null when the loader is missing or no
        // runtime is installed.
        internal static string RuntimeVersion()
        {
            try
            {
                if (!EnsureLoader()) return null;
                string v = Native.AvailableVersion();
                // Empty or whitespace output becomes null, so callers check a single value.
                return string.IsNullOrWhiteSpace(v) ? null : v;
            }
            catch (Exception ex) { Fail(ex); return null; }
        }

        // The installed runtime with the fixed per-user data folder, so the
        // site's login session survives launcher updates.
        internal static async Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment> CreateEnvironmentAsync()
        {
            try
            {
                if (!EnsureLoader()) return null;
                // This creates the whole path, and does nothing when the folder already exists.
                Directory.CreateDirectory(UserDataFolder);
                return await Native.CreateEnvironment(UserDataFolder);
            }
            catch (Exception ex) { Fail(ex); return null; }
        }

        // -- native loader --

        // Returns the folder to register as the loader folder, or null when
        // there is no loader for this process architecture.
        private static string ExtractLoader()
        {
            string arch;
            switch (RuntimeInformation.ProcessArchitecture)
            {
                case Architecture.X86: arch = "x86"; break;
                case Architecture.X64: arch = "x64"; break;
                // Any architecture other than X86 or X64, such as Arm64, has no embedded loader,
                // so EnsureLoader reports false.
                default:               return null;
            }

            byte[] bytes = ReadResource(ResPrefix + arch + "." + LoaderFile);
            if (bytes == null) return null;

            string hash = Sha256Hex(bytes);
            // The folder name is the first 16 of the 64 hex characters of the hash. Loaders with
            // different contents therefore go to separate folders, and a copy already loaded by a
            // running process is not overwritten by a different one.
            string dir = Path.Combine(BaseDir, "webview2", hash.Substring(0, 16));
            string final = Path.Combine(dir, LoaderFile);
            // The comparison uses the full hash. A matching file is reused without being written.
            if (SameContent(final, hash)) return dir;

            Directory.CreateDirectory(dir);
            // A unique temp name keeps concurrent writers from colliding. Each one writes whole
            // bytes before the move, so the final name is only ever given a complete file.
            string tmp = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(tmp, bytes);
                // File.Move throws when the destination exists, so a stale or corrupt copy is
                // removed first.
                if (File.Exists(final)) File.Delete(final);
                File.Move(tmp, final);
            }
            catch (IOException)
            {
                // Lost a race with a sibling launcher -- fine if it left the
                // right bytes in place.
                if (!SameContent(final, hash)) throw;
            }
            finally { TryDelete(tmp); }
            return dir;
        }

        private static bool SameContent(string path, string hash)
        {
            // A missing file or a read error counts as a mismatch, so the caller writes the file
            // again.
            try { return File.Exists(path) && Sha256Hex(File.ReadAllBytes(path)) == hash; }
            catch (Exception) { return false; }
        }

        private static string Sha256Hex(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(bytes);
                var sb = new System.Text.StringBuilder(h.Length * 2);
                // "x2" gives two lowercase hex digits per byte, so the 32-byte digest becomes a
                // 64-character string. That always leaves enough characters for the 16-character
                // Substring.
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private static byte[] ReadResource(string name)
        {
            using (Stream s = typeof(WebView2Host).Assembly.GetManifestResourceStream(name))
            {
                // A missing resource gives null instead of an exception. Callers treat null as
                // "not available".
                if (s == null) return null;
                using (var ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception) { /* best effort */ }
        }

        private static void Fail(Exception ex)
        {
            // Each failure overwrites the previous message, and a later success never clears it,
            // so this holds only the most recent failure.
            LastError = ex.GetType().Name + ": " + ex.Message;
        }

        // SDK calls are isolated in their own methods so nothing touches a
        // WebView2 type until EnsureLoader() has registered the loader folder
        // -- and so a missing SDK fails at a predictable seam.
        private static class Native
        {
            /// <summary>
            /// NoInlining keeps the WebView2 type references inside this body. The SDK assembly is
            /// then resolved only when this method is JIT-compiled, not when its caller is.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static void SetLoaderFolder(string dir)
            {
                Microsoft.Web.WebView2.Core.CoreWebView2Environment.SetLoaderDllFolderPath(dir);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static string AvailableVersion()
            {
                return Microsoft.Web.WebView2.Core.CoreWebView2Environment
                    .GetAvailableBrowserVersionString(null, null);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment>
                CreateEnvironment(string userDataFolder)
            {
                // Passing null as the first argument selects the installed runtime instead of a
                // fixed browser folder. Passing null options keeps the defaults.
                return Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                    null, userDataFolder, null);
            }
        }
    }
}

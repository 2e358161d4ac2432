// Stand-in for Steamworks.NET (Airmen build without Unity): init, the local user, callbacks and call results.
using System;
using System.Collections.Generic;
using System.IO;

namespace Steamworks
{
    // Queued callbacks and call results; SteamAPI.RunCallbacks runs them.
    internal static class Dispatch
    {
        static readonly List<Action> client = new List<Action>();
        static ulong lastCall;

        public static SteamAPICall_t NewCall() => new SteamAPICall_t(++lastCall);

        public static void Post<T>(T data, SteamAPICall_t call = default)
        {
            Queue(() => { Callback<T>.Fire(data); if (call.m_SteamAPICall != 0) CallResult<T>.Fire(call, data); });
        }

        public static void Queue(Action a) { lock (client) client.Add(a); }

        public static void Run()
        {
            Action[] due;
            lock (client) { due = client.ToArray(); client.Clear(); }
            foreach (var a in due) a();
        }

        public static void Clear() { lock (client) client.Clear(); }

        // SteamAPI.Shutdown ends the session: the client callbacks registered in it go too.
        public static event Action SessionEnded;
        public static void EndSession() => SessionEnded?.Invoke();
    }

    // The local user and the data folder (env AIRMEN_DATA, else ./airmen-data, as the engine stand-in uses).
    internal static class Local
    {
        public static bool initialized;
        public static CSteamID Id => new CSteamID(76561190000000001UL); // one fixed, ordinary user: no developer or moderator id
        public static string Name { get { var n = Environment.GetEnvironmentVariable("AIRMEN_STEAM_NAME"); return string.IsNullOrEmpty(n) ? "Airman" : n; } }
        public static uint AppId => 647740u; // the game's own

        public static string Folder(string sub)
        {
            var root = Environment.GetEnvironmentVariable("AIRMEN_DATA");
            var dir = Path.Combine(Path.GetFullPath(string.IsNullOrEmpty(root) ? "airmen-data" : root), "steam", sub);
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public sealed class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);
        static readonly List<Callback<T>> registered = new List<Callback<T>>();
        readonly DispatchDelegate func;

        static Callback() { Dispatch.SessionEnded += () => { lock (registered) registered.Clear(); }; }

        public Callback(DispatchDelegate func)
        {
            this.func = func;
            lock (registered) registered.Add(this);
        }

        public static Callback<T> Create(DispatchDelegate func) => new Callback<T>(func);
        public void Unregister() { lock (registered) registered.Remove(this); }
        public void Dispose() => Unregister();

        internal static void Fire(T data)
        {
            Callback<T>[] all;
            lock (registered) all = registered.ToArray();
            foreach (var c in all) c.func?.Invoke(data);
        }
    }

    public sealed class CallResult<T>
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);
        static readonly List<CallResult<T>> waiting = new List<CallResult<T>>();
        APIDispatchDelegate func;
        SteamAPICall_t call;

        public CallResult(APIDispatchDelegate func = null) { this.func = func; }

        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null) this.func = func;
            call = hAPICall;
            lock (waiting) if (!waiting.Contains(this)) waiting.Add(this);
        }

        public void Cancel() { call = default; lock (waiting) waiting.Remove(this); }

        internal static void Fire(SteamAPICall_t handle, T data)
        {
            CallResult<T>[] due;
            lock (waiting) { due = waiting.FindAll(c => c.call.m_SteamAPICall == handle.m_SteamAPICall).ToArray(); foreach (var c in due) waiting.Remove(c); }
            foreach (var c in due) { c.call = default; c.func?.Invoke(data, false); }
        }
    }

    public static class SteamAPI
    {
        public static bool Init() { Local.initialized = true; return true; }
        public static bool RestartAppIfNecessary(AppId_t unOwnAppID) => false;
        public static void RunCallbacks() => Dispatch.Run();

        public static void Shutdown()
        {
            Local.initialized = false;
            Dispatch.Clear();
            Dispatch.EndSession();
            SteamMatchmaking.Reset();
            SteamNetworking.Reset();
            SteamUserStats.Reset();
            SteamUser.Reset();
        }
    }

    public static class SteamClient
    {
        internal static SteamAPIWarningMessageHook_t hook;
        public static void SetWarningMessageHook(SteamAPIWarningMessageHook_t pFunction) { hook = pFunction; }
    }

    public static class SteamUtils
    {
        public static AppId_t GetAppID() => new AppId_t(Local.AppId);
    }

    public static class DllCheck { public static bool Test() => true; }
    public static class Packsize { public static bool Test() => true; }
}

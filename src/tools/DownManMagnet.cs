/*
 * Resolves a magnet info hash into a .torrent file by driving a native download component and
 * talking to a parent process over stdin/stdout in JSON lines. Main reads one request line,
 * verifies the component's SHA-256 digest, loads it, and initialises it. It then creates and
 * starts a magnet task and polls it every 200 ms until the output file is complete, an error is
 * reported, or a stop request arrives. A background reader thread shares the Stopping flag with
 * that loop. Every outcome ends with a "stopped" message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

internal static class DownManMagnet
{
    /// <summary>
    /// Lowercase hex SHA-256 digest that DownloadSDK.dll must match before it is loaded.
    /// </summary>
    private const string SdkHash = "39401e115beb946eb5af15d5a3be7044d151eefc477bcd9af9372967342fd4b4";
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
    /// <summary>
    /// Set only by the stdin reader thread and read by the polling loop; volatile so the loop sees
    /// the change.
    /// </summary>
    private static volatile bool Stopping;

    /// <summary>
    /// Owns an unmanaged, null-terminated copy of a string for the lifetime of one native call.
    /// </summary>
    private sealed class NativeText : IDisposable
    {
        public readonly IntPtr Pointer;
        public NativeText(string text, bool wide = false)
        {
            // The appended "\0" becomes one zero byte in UTF-8 or two in UTF-16, giving the
            // terminator each encoding needs.
            byte[] bytes = (wide ? Encoding.Unicode : Encoding.UTF8).GetBytes(text + "\0");
            Pointer = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, Pointer, bytes.Length);
        }
        public void Dispose() { Marshal.FreeHGlobal(Pointer); }
    }

    [DllImport("kernel32.dll", EntryPoint = "LoadLibraryEx", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
    [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi)]
    private static extern IntPtr GetProcAddress(IntPtr library, string name);

    /// <summary>
    /// Any missing export fails immediately with InvalidDataException instead of producing a null
    /// delegate.
    /// </summary>
    private static T Export<T>(IntPtr library, string name) where T : class
    {
        IntPtr pointer = GetProcAddress(library, name);
        if (pointer == IntPtr.Zero) throw new InvalidDataException("解析组件缺少接口。");
        return Marshal.GetDelegateForFunctionPointer(pointer, typeof(T)) as T;
    }

    /// <summary>
    /// Zero is the only success code; any other return value becomes an exception carrying the
    /// numeric code.
    /// </summary>
    private static void Check(uint code)
    {
        if (code != 0) throw new InvalidOperationException("解析组件返回错误（" + code.ToString(CultureInfo.InvariantCulture) + "）。");
    }

    private static string Hex(byte[] bytes)
    {
        // For example, bytes {0xAB, 0x01} become "AB-01", then "AB01", then "ab01", matching the
        // lowercase form of SdkHash.
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Takes an OS-chosen TCP port and checks that the same number can also be bound for UDP. If it
    /// cannot, it tries again, up to 20 times. Both sockets are closed before returning, so the
    /// port is only known to have been free.
    /// </summary>
    private static int FreePort()
    {
        for (int i = 0; i < 20; i++)
        {
            TcpListener listener = new TcpListener(IPAddress.Any, 0); UdpClient udp = null;
            try { listener.Start(); int port = ((IPEndPoint)listener.LocalEndpoint).Port; udp = new UdpClient(new IPEndPoint(IPAddress.Any, port)); return port; }
            catch (SocketException) { continue; }
            finally { if (udp != null) udp.Close(); listener.Stop(); }
        }
        throw new IOException("无法创建解析连接。");
    }

    private static void Emit(object message) { Console.WriteLine(Json.Serialize(message)); Console.Out.Flush(); }

    /// <summary>
    /// Reads character by character so a line is capped at 1,048,576 characters. A trailing '\r' is
    /// dropped. At end of input, it returns the partial line, or null if nothing was read.
    /// </summary>
    private static string ReadLine()
    {
        StringBuilder line = new StringBuilder(); int value;
        while ((value = Console.In.Read()) >= 0)
        {
            if (value == '\n') return line.ToString().TrimEnd('\r');
            if (line.Length >= 1024 * 1024) throw new InvalidDataException("解析参数过长。");
            line.Append((char)value);
        }
        return line.Length == 0 ? null : line.ToString();
    }

    public static int Main()
    {
        // These values record how far setup got, so the finally block undoes only what was done.
        IntPtr library = IntPtr.Zero, info = IntPtr.Zero; uint task = 0; bool inited = false, found = false;
        int status = 0;
        try
        {
            if (IntPtr.Size != 8) throw new InvalidOperationException("解析组件需要 64 位进程。");
            // A missing "runtimeDir" or "infoHash" key throws, which is reported as "unavailable".
            Dictionary<string, object> request = Json.Deserialize<Dictionary<string, object>>(ReadLine());
            string runtimeDir = Path.GetFullPath((string)request["runtimeDir"]);
            string infoHash = (string)request["infoHash"];
            // Accepts exactly 40 lowercase hex digits; uppercase hashes are rejected.
            if (!Regex.IsMatch(infoHash, "^[a-f0-9]{40}$")) throw new InvalidDataException("磁力链信息哈希无效。");
            string output = Path.Combine(runtimeDir, "resolved.torrent");
            string sdk = Path.Combine(runtimeDir, "DownloadSDK.dll");
            // The digest is checked before LoadLibraryEx, so a mismatching DLL is never loaded.
            using (SHA256 sha = SHA256.Create()) using (FileStream input = File.OpenRead(sdk))
                if (Hex(sha.ComputeHash(input)) != SdkHash) throw new InvalidDataException("解析组件版本校验失败。");
            Directory.SetCurrentDirectory(runtimeDir);
            library = LoadLibraryEx(sdk, IntPtr.Zero, 0x1100);
            if (library == IntPtr.Zero) throw new IOException("无法加载磁力解析组件。");
            // Zeroed 40-byte block: the size goes at offset 0, the value 7 at offset 4, and the
            // port as a 16-bit value at offset 8.
            IntPtr config = Marshal.AllocHGlobal(40);
            try
            {
                Marshal.Copy(new byte[40], 0, config, 40); Marshal.WriteInt32(config, 40); Marshal.WriteInt32(config, 4, 7);
                Marshal.WriteInt16(config, 8, (short)FreePort());
                using (NativeText tag = new NativeText("<sdk-app-key>"))
                    Check(Export<InitCall>(library, "XL_Init")(tag.Pointer, config));
                // Set only after XL_Init succeeded; from here on, the finally block calls
                // XL_UnInit.
                inited = true;
            }
            finally { Marshal.FreeHGlobal(config); }
            // Both strings are freed once the two calls return, whether or not Check throws.
            NativeText empty = new NativeText(""), extra = new NativeText("isvip=0,viptype=,viplevel=0,userchannel=DownMan");
            try
            {
                Check(Export<UserCall>(library, "XL_SetUserInfo")(empty.Pointer, empty.Pointer));
                Check(Export<GlobalCall>(library, "XL_SetGlobalExtInfo")(extra.Pointer, 0));
            }
            finally { empty.Dispose(); extra.Dispose(); }
            Check(Export<CommandCall>(library, "XL_SetTokenMode")(2));
            // Unlike the earlier UTF-8 strings, the magnet URI and output path are passed as
            // UTF-16.
            using (NativeText magnet = new NativeText("magnet:?xt=urn:btih:" + infoHash, true), target = new NativeText(output, true))
                Check(Export<CreateCall>(library, "XL_CreateMagnetTask")(magnet.Pointer, target.Pointer, out task));
            Check(Export<PairCall>(library, "XL_SetTaskStrategy_V2")(task, 0x07));
            Check(Export<CommandCall>(library, "XL_StartTask")(task));
            Emit(new { type = "ready", transport = "native-metadata" });
            // Sets Stopping on a "stop" message, at end of input, or on any parse error; other
            // messages are ignored.
            new Thread(delegate()
            {
                try
                {
                    string input;
                    while ((input = ReadLine()) != null)
                    {
                        Dictionary<string, object> value = Json.Deserialize<Dictionary<string, object>>(input); object type;
                        if (value.TryGetValue("type", out type) && (string)type == "stop") break;
                    }
                }
                catch { }
                finally { Stopping = true; }
            }) { IsBackground = true }.Start();
            // One 924-byte buffer is reused, re-zeroed, and given its size at offset 0 before
            // every query.
            info = Marshal.AllocHGlobal(924);
            while (!Stopping)
            {
                Marshal.Copy(new byte[924], 0, info, 924); Marshal.WriteInt32(info, 924);
                Check(Export<QueryCall>(library, "XL_QueryTaskInfo")(task, info));
                int phase = Marshal.ReadInt32(info, 4), queriedError = Marshal.ReadInt32(info, 8);
                // Success needs phase 7 and a non-empty file; a file over 16 MiB is rejected
                // instead.
                if (File.Exists(output) && new FileInfo(output).Length > 0 && phase == 7) { if (new FileInfo(output).Length > 16 * 1024 * 1024) throw new InvalidDataException("种子文件过大。"); found = true; break; }
                // The error field is checked after the file test, so a finished file wins over a
                // reported error in the same poll.
                if (queriedError != 0) throw new IOException("磁力解析来源返回错误（" + queriedError.ToString(CultureInfo.InvariantCulture) + "）。");
                Thread.Sleep(200);
            }
            // Clearing task and inited stops the finally block from repeating these calls; if
            // either call throws, the finally block retries them.
            Check(Export<CommandCall>(library, "XL_StopTask")(task)); task = 0;
            Check(Export<EmptyCall>(library, "XL_UnInit")()); inited = false;
            if (found) Emit(new { type = "metadata-candidate", path = output });
        }
        catch (Exception error) { Emit(new { type = "unavailable", message = error.Message }); status = 1; }
        finally
        {
            if (info != IntPtr.Zero) Marshal.FreeHGlobal(info);
            // Best-effort cleanup after a failure; exceptions here are swallowed so the "stopped"
            // message is still sent.
            if (inited) { try { if (task != 0) Export<CommandCall>(library, "XL_StopTask")(task); } catch { } try { Export<EmptyCall>(library, "XL_UnInit")(); } catch { } }
        }
        // Sent after "unavailable" too; found stays false when a stop request ended the loop.
        Emit(new { type = "stopped", found });
        return status;
    }

    /// <summary>
    /// Every export uses cdecl and returns a uint status code that the caller passes to Check.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint InitCall(IntPtr tag, IntPtr config);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint UserCall(IntPtr user, IntPtr extra);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint GlobalCall(IntPtr text, byte flag);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint CreateCall(IntPtr magnet, IntPtr output, out uint task);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint PairCall(uint task, uint value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint CommandCall(uint id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint QueryCall(uint task, IntPtr info);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint EmptyCall();
}

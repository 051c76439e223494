/*
 * Keeps the app's settings in a per-user file encrypted with Windows data protection, and finds
 * installed and running games. SecureSettings.Load decrypts and deserializes the file and falls
 * back to defaults on any error, while Save serializes, encrypts and swaps it in through a
 * temporary file. WindowsGames.Processes lists the executable paths of processes in the caller's
 * session, and Foreground gives the process id behind the active window. Catalog merges games from
 * Steam, Epic, the GameConfigStore registry key and GOG into Game records that are unique by key.
 */
using System.Diagnostics;
using nint = System.IntPtr;
using System.Text.Json;

namespace Onyx.Activity;

internal sealed class SecureSettings
{
  [System.Runtime.InteropServices.DllImport("crypt32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
  private static extern bool CryptProtectData(ref Blob input, string description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);

  [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true)]
  private static extern bool CryptUnprotectData(ref Blob input, nint description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);

  [System.Runtime.InteropServices.DllImport("kernel32.dll")]
  private static extern nint LocalFree(nint ptr);

  private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ONYX", "activity.dat");

  private struct Blob
  {
    public int Length;
    public nint Data;
  }

  public bool Enabled { get; set; } = true;
  public string? Token { get; set; }
  public List<Game> CustomGames { get; set; } = [];

  /// <summary>
  /// Copies the bytes into unmanaged memory and encrypts or decrypts them through crypt32. The
  /// result buffer is allocated by the API, so it is released with LocalFree, while the input
  /// buffer is released with FreeHGlobal in the outer finally. Both are freed even when the call
  /// fails and throws.
  /// </summary>
  internal static byte[] Protect(byte[] data, bool encrypt)
  {
    var input = new Blob { Length = data.Length, Data = System.Runtime.InteropServices.Marshal.AllocHGlobal(data.Length) };
    System.Runtime.InteropServices.Marshal.Copy(data, 0, input.Data, data.Length);
    try
    {
      var ok = encrypt
        ? CryptProtectData(ref input, "ONYX Activity", nint.Zero, nint.Zero, nint.Zero, 1, out var output)
        : CryptUnprotectData(ref input, nint.Zero, nint.Zero, nint.Zero, nint.Zero, 1, out output);
      if (!ok) throw new InvalidOperationException("Windows data protection failed");
      try
      {
        var bytes = new byte[output.Length];
        System.Runtime.InteropServices.Marshal.Copy(output.Data, bytes, 0, bytes.Length);
        return bytes;
      }
      finally { LocalFree(output.Data); }
    }
    finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(input.Data); }
  }

  public static SecureSettings Load()
  {
    // A missing file, failed decryption or bad JSON all give default settings: Enabled true, no
    // Token and an empty CustomGames list.
    try { return JsonSerializer.Deserialize<SecureSettings>(Protect(File.ReadAllBytes(FilePath), false)) ?? new(); }
    catch { return new(); }
  }

  public void Save()
  {
    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
    // Only the public properties Enabled, Token and CustomGames are serialized, since the static
    // path and the interop members are not instance properties.
    var secret = Protect(JsonSerializer.SerializeToUtf8Bytes(this), true);
    // Writing to a .tmp file and then moving it over the target with overwrite means an
    // interrupted write damages only the temporary file.
    File.WriteAllBytes(FilePath + ".tmp", secret);
    File.Move(FilePath + ".tmp", FilePath, true);
  }
}

internal static class WindowsGames
{
  [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
  private static extern nint OpenProcess(uint access, bool inherit, int pid);
  [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
  private static extern bool QueryFullProcessImageName(nint handle, int flags, System.Text.StringBuilder name, ref int size);
  [System.Runtime.InteropServices.DllImport("kernel32.dll")]
  private static extern bool CloseHandle(nint handle);
  [System.Runtime.InteropServices.DllImport("user32.dll")]
  private static extern nint GetForegroundWindow();
  [System.Runtime.InteropServices.DllImport("user32.dll")]
  private static extern uint GetWindowThreadProcessId(nint window, out int pid);

  public static int Foreground
  {
    get { GetWindowThreadProcessId(GetForegroundWindow(), out var pid); return pid; }
  }

  public static List<RunningApp> Processes()
  {
    var result = new List<RunningApp>();
    var session = Process.GetCurrentProcess().SessionId;
    foreach (var process in Process.GetProcesses())
    {
      // Disposes every Process object, including the ones skipped by continue or by an exception.
      using var _ = process;
      try
      {
        // Only processes in the caller's own session are listed.
        if (process.SessionId != session) continue;
        var handle = OpenProcess(0x1000, false, process.Id);
        if (handle == nint.Zero) continue;
        try
        {
          var builder = new System.Text.StringBuilder(32768);
          var size = builder.Capacity;
          // size goes in as the buffer capacity and comes back as the path length, and processes
          // whose path cannot be read are skipped.
          if (!QueryFullProcessImageName(handle, 0, builder, ref size)) continue;
          var path = builder.ToString();
          // Paths that Detection.IsHelper accepts are left out of the result.
          if (Detection.IsHelper(path)) continue;
          DateTimeOffset? started = null;
          // Reading StartTime can throw for some processes, and then Started stays null instead of
          // dropping the process.
          try { started = new DateTimeOffset(process.StartTime.ToUniversalTime()); }
          catch { }
          result.Add(new(process.Id, path, started));
        }
        finally { CloseHandle(handle); }
      }
      catch { }
    }
    return result;
  }

  /// <summary>
  /// The executable's file description as a game name, else its file name: a version resource
  /// without a description gives an empty or blank one, not null.
  /// </summary>
  public static string Name(string path)
  {
    // GetVersionInfo needs an existing file, which the GameConfigStore branch of Catalog checks
    // before calling this.
    var description = FileVersionInfo.GetVersionInfo(path).FileDescription;
    return string.IsNullOrWhiteSpace(description) ? Path.GetFileNameWithoutExtension(path) : description;
  }

  public static List<Game> Catalog()
  {
    var games = new List<Game>();
    // The case-insensitive set merges library roots that differ only in letter case, so they are
    // scanned once.
    var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    if (Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) is string steam)
    {
      roots.Add(Path.Combine(steam, "steamapps"));
      try
      {
        // Library paths in libraryfolders.vdf have escaped backslashes, so a line such as "path"
        // "D:\\Games" becomes the root D:\Games\steamapps.
        foreach (System.Text.RegularExpressions.Match match in
          System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf")), @"""path""\s*""([^""]+)"""))
          roots.Add(Path.Combine(match.Groups[1].Value.Replace(@"\\", @"\"), "steamapps"));
      }
      catch { }
    }
    // A root that cannot be listed, or a manifest that fails to parse, is skipped without stopping
    // the scan, and manifests that parse to null add nothing.
    foreach (var root in roots)
      try
      {
        foreach (var file in Directory.EnumerateFiles(root, "appmanifest_*.acf"))
          try
          {
            var game = Detection.SteamManifest(File.ReadAllText(file), root);
            if (game is not null) games.Add(game);
          }
          catch { }
      }
      catch { }
    // Epic manifests are read from the machine-wide program data folder, not from the user's
    // profile.
    var epicFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests");
    try
    {
      foreach (var file in Directory.EnumerateFiles(epicFolder, "*.item"))
        try
        {
          var game = Detection.EpicManifest(File.ReadAllText(file));
          if (game is not null) games.Add(game);
        }
        catch { }
    }
    catch { }
    var gameConfig = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"System\GameConfigStore\Children");
    try
    {
      if (gameConfig is not null)
        foreach (var id in gameConfig.GetSubKeyNames())
          try
          {
            using var child = gameConfig.OpenSubKey(id);
            // Only entries whose recorded executable still exists and is not a helper are added,
            // named through Name.
            if (child?.GetValue("MatchedExeFullPath") is string found && File.Exists(found) && !Detection.IsHelper(found))
              games.Add(Detection.Custom(found, Name(found), false));
          }
          catch { }
      // Both hives and both registry views are searched, because GOG entries can sit in either the
      // 32-bit or the 64-bit view.
      foreach (var hive in new[] { Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryHive.CurrentUser })
        foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry32, Microsoft.Win32.RegistryView.Registry64 })
          try
          {
            using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view);
            using var gog = root.OpenSubKey(@"SOFTWARE\GOG.com\Games");
            if (gog is null) continue;
            foreach (var id in gog.GetSubKeyNames())
              try
              {
                using var child = gog.OpenSubKey(id);
                var location = child?.GetValue("path") as string;
                var name = child?.GetValue("gameName") as string;
                var exe = child?.GetValue("exe") as string;
                // An entry needs both a path and a gameName to count, and its exe is kept only
                // when that file exists.
                if (location is not null && name is not null)
                  games.Add(new("gog:" + id, name, Path.GetFullPath(location), exe is not null && File.Exists(exe) ? exe : null));
              }
              catch { }
          }
          catch { }
      // DistinctBy keeps the first game for each key, so Steam entries win over Epic, then
      // GameConfigStore, then GOG, in the order they were added.
      return games.DistinctBy(static g => g.Key).ToList();
    }
    finally { gameConfig?.Dispose(); }
  }
}

/// <summary>
/// Key identifies a game across sources and is what Catalog deduplicates on.
/// </summary>
public record Game(string Key, string Name, string Location, string? Executable = null, bool Preferred = false);
/// <summary>
/// Started is null when the process start time could not be read.
/// </summary>
public record RunningApp(int Pid, string Path, DateTimeOffset? Started = null);
public record DetectedGame(Game Game, int Pid, DateTimeOffset? Started, string? Executable = null);

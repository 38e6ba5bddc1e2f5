using System;

namespace TalriLor {
public sealed class Metadata {
  public string Version { get; set; }
  public string RegistryId { get; set; }
  public string Executable { get; set; }
  public long InstalledBytes { get; set; }
  public bool TestMode { get; set; }
}
  public sealed class Options {
    public string Backend, Directory, Preview, QaReport;
    public int ParentPid;
    public bool Updated, ForceRun, NoDesktop, AllUsers, CurrentUser, ReduceMotion;

    /// <summary>
    /// Walks args once, left to right: a repeated option keeps its last value, unknown arguments
    /// are skipped, and double-dash options match case-sensitively while slash forms ignore case.
    /// </summary>
    public static Options Parse(string[] args) {
      Options o = new Options();
      for (int i = 0; i < args.Length; i++) {
        string a = args[i];
        // ++i consumes the value so it isn't read as an option; a trailing value option with no
        // argument matches no branch and is ignored.
        if (a == "--backend" && i + 1 < args.Length) o.Backend = args[++i];
        else if (a == "--directory" && i + 1 < args.Length) o.Directory = args[++i];
        else if (a == "--parent-pid" && i + 1 < args.Length) o.ParentPid = int.Parse(args[++i]);
        else if (a == "--qa-preview" && i + 1 < args.Length) o.Preview = args[++i];
        else if (a == "--qa-install" && i + 1 < args.Length) o.QaReport = args[++i];
        else if (a == "--updated") o.Updated = true;
        else if (a == "--force-run") o.ForceRun = true;
        else if (a == "--no-desktop-shortcut") o.NoDesktop = true;
        else if (a.Equals("/allusers", StringComparison.OrdinalIgnoreCase)) o.AllUsers = true;
        else if (a.Equals("/currentuser", StringComparison.OrdinalIgnoreCase)) o.CurrentUser = true;
        else if (a == "--reduce-motion") o.ReduceMotion = true;
        else if (a.StartsWith("/D=", StringComparison.OrdinalIgnoreCase))
        { o.Directory = string.Join(" ", args, i, args.Length - i).Substring(3); break; }
      }
      if (o.AllUsers && o.CurrentUser) throw new ArgumentException("安装范围参数冲突。");
      return o;
    }
  }
}

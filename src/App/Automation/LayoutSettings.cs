namespace App.Automation
{
  using App.Strings;

  public sealed class LayoutSettings
  {
    public string Name;
    public string Grouping;
    public string RemoteAddresses;
    public string ApplicationName;
    public string Description;
    public int Protocol = 17;
    public int Action;
    public int Direction = 2;
    public int Profiles = 7;
    public bool Enabled = true;
    public bool EdgeTraversal;
    public string LocalAddresses = StringPool.GetString1();
    public string LocalPorts = StringPool.GetString1();
    public string RemotePorts = StringPool.GetString1();
    public string InterfaceTypes = StringPool.GetString2();
    public string CaptionText = StringPool.GetString3();
    public bool ShowBorder;

    /// <summary>
    /// All fields are value types or immutable strings, so this shallow copy is independent of the
    /// source.
    /// </summary>
    public LayoutSettings Clone()
    {
      return (LayoutSettings)MemberwiseClone();
    }
  }
}

namespace App.Automation
{
  using App.Strings;

  public sealed class LayoutSettings
  {
    public string TitleText;
    public string TitleLabel;
    public string SubtitleText;
    public string SubtitleLabel;
    public string FooterText;
    public int Spacing = 17;
    public int ColumnCount;
    public int Rows = 2;
    public int Gap = 7;
    public bool IsEnabled = true;
    public bool ShowBadge;
    public string HeaderText = StringPool.GetString1();
    public string HeaderLabel = StringPool.GetString1();
    public string FooterLabel = StringPool.GetString1();
    public string FooterAltText = StringPool.GetString2();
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

namespace App.Effects
{
  public static class LocalizationParser
  {
    // The texts table: a header line, then a key and its text on each line (quoted where the text holds a comma).
    public static string[][] Parse(string text)
    {
      // 1 drops the header line, and true trims every cell.
      return GameUtil.GetParseCSV(text, 1, true);
    }
  }
}

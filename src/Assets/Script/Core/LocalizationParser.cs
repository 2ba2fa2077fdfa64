using System.Collections.Generic;

namespace App.Effects
{
  public static class LocalizationParser
  {
    public static string[][] Parse(string text)
    {
      List<string[]> rows = new List<string[]>();
      string[] lines = text.TrimStart('\uFEFF').Split('\n');
      for (int i = 1; i < lines.Length; i++)
      {
        string line = lines[i].Trim();
        if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("//"))
        {
          continue;
        }
        int comma = line.IndexOf(',');
        if (comma == -1)
        {
          rows.Add(new string[] { line });
          continue;
        }
        string value = line.Substring(comma + 1).Trim();
        if (value.Length > 1 && value[0] == '"' && value[value.Length - 1] == '"')
        {
          value = value.Substring(1, value.Length - 2).Replace("\"\"", "\"");
        }
        rows.Add(new string[] { line.Substring(0, comma).Trim(), value.Replace("\\n", "\n") });
      }
      return rows.ToArray();
    }
  }
}

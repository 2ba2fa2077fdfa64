/*
 * Splits CSV text into rows of cells in one pass. Commas end a cell and newlines end a row. A
 * double quote switches quoted mode, where commas and newlines are kept and a doubled quote gives
 * one quote. Carriage returns outside quotes are dropped.
 */
using System.Collections.Generic;
using System.Text;

namespace App.Effects
{
  public static partial class GameUtil
  {
    public static string[][] GetParseCSV(string text, int skipLines, bool trim)
    {
      List<string[]> rows = new List<string[]>();
      List<string> cells = new List<string>();
      StringBuilder cell = new StringBuilder();
      bool quoted = false;
      int line = 0;
      text = text.TrimStart('\uFEFF');
      for (int i = 0; i <= text.Length; i++)
      {
        // Past the end a newline is fed in, so a last row with no trailing newline is still
        // closed.
        char c = i < text.Length ? text[i] : '\n';
        if (quoted)
        {
          if (c == '"' && i + 1 < text.Length && text[i + 1] == '"')
          {
            cell.Append('"');
            i++;
          }
          else if (c == '"')
          {
            quoted = false;
          }
          else
          {
            cell.Append(c);
          }
        }
        else if (c == '"')
        {
          quoted = true;
        }
        else if (c == ',' || c == '\n')
        {
          string value = cell.ToString();
          cells.Add(trim ? value.Trim() : value);
          cell.Length = 0;
          if (c == '\n')
          {
            // Every line counts toward skipLines, blank or not. After that, a line made of one
            // blank cell is left out.
            if (line++ >= skipLines && !(cells.Count == 1 && cells[0].Trim().Length == 0))
            {
              rows.Add(cells.ToArray());
            }
            cells.Clear();
          }
        }
        else if (c != '\r')
        {
          cell.Append(c);
        }
      }
      return rows.ToArray();
    }
  }
}

/*
 * Turns a CSV file into an HTML table, either as a full page with embedded styles or as bare table
 * rows. Render streams records from ReadRecords, counting every record and keeping only those
 * inside the requested 1-based window. It then hands them to RenderRows, which pads each row to
 * the widest record in the whole file. RenderAll calls Render for the first page and, when rows
 * were cut off, adds a note before the closing tags.
 */
using System.Net;
using System.Text;

namespace Dorroza.NorraTo.Xlsx;

public static class CsvHtml
{
    public const string SheetName = "CSV";

    /// <summary>
    /// AddField drops fields past this count in a record, and the value equals the largest column
    /// XlsxAddr accepts.
    /// </summary>
    private const int MaxColumns = 16384;

    /// <summary>
    /// Page head and styles used by full-page output and by the empty-file page; fragment output
    /// leaves them out.
    /// </summary>
    private const string Shell =
        "<!doctype html><html><head><meta charset=\"utf-8\"><style>\r\n" +
        "body{font:13px/1.4 -apple-system,\"PingFang SC\",sans-serif;margin:16px;color:#1c1917}\r\n" +
        "h3{margin:18px 0 6px;font-size:14px}\r\n" +
        "table{border-collapse:collapse;margin-bottom:8px}\r\n" +
        "td,th{border:1px solid #d6d3d1;padding:3px 7px;vertical-align:middle;white-space:nowrap;min-width:28px;height:21px;max-width:320px;overflow:hidden;text-overflow:ellipsis}\r\n" +
        "th{background:#f5f5f4;color:#78716c;font-weight:600;text-align:center}\r\n" +
        "tr.cite-target td{background:#fef9c3;box-shadow:inset 2px 0 0 #eab308}\r\n" +
        "td.cite-target{background:#fef9c3;box-shadow:inset 0 0 0 2px #eab308}\r\n" +
        "</style></head><body>";

    public static (string Html, int TotalRows, int RowStart, int RowEnd) Render(
        string path,
        int rowStart = 0,
        int rowLimit = 0,
        bool fragment = false)
    {
        // Zero or negative arguments fall back to defaults: rowStart 0 becomes row 1, and rowLimit
        // 0 takes XlsxHtml.DefaultRowLimit.
        int limit = rowLimit > 0 ? rowLimit : XlsxHtml.DefaultRowLimit;
        int start = rowStart > 0 ? rowStart : 1;
        // Computed in long so a huge start plus limit clamps to int.MaxValue instead of wrapping;
        // start 1 with limit 50 gives end 50.
        int end = (int)Math.Min(int.MaxValue, (long)start + limit - 1);

        List<List<string>> rows = [];
        int total = 0;
        int columns = 0;
        using (StreamReader reader = new(path, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
        {
            // The whole file is read even past the window, so total counts every record and
            // columns reflects the widest one.
            foreach (List<string> row in ReadRecords(reader))
            {
                total++;
                columns = Math.Max(columns, row.Count);
                if (total >= start && total <= end)
                {
                    rows.Add(row);
                }
            }

            // A file with no records yields an empty string as a fragment, or a page with an
            // empty-table note, and all counts zero.
            if (total == 0)
            {
                string empty = fragment
                    ? ""
                    : Shell + "<p style=\"color:#a8a29e\">（空表）</p></body></html>";
                return (empty, 0, 0, 0);
            }

            // Clamps to the real row count: with start 1, end 50 and total 30, rows 1 to 30 are
            // reported.
            int shownEnd = Math.Min(end, total);
            return (RenderRows(rows, columns, fragment), total, start, shownEnd);
        }
    }

    /// <summary>渲染默认的第一页行；有更多行时附注总行数。</summary>
    public static string RenderAll(string path)
    {
        (string html, int total, _, int shownEnd) = Render(path, 0, 0, fragment: false);
        // Everything fit on the first page, so the page is returned without a note.
        if (total <= shownEnd)
        {
            return html;
        }

        const string footMarker = "</body></html>";
        string note = $"<p style=\"color:#a8a29e\">仅显示前 {shownEnd} 行（共 {total} 行）</p>";
        // Cell text is HTML-encoded, so the closing tags can only match the page's own ending and
        // the note lands just before it.
        return html.Replace(footMarker, note + footMarker, StringComparison.Ordinal);
    }

    private static string RenderRows(List<List<string>> rows, int totalColumns, bool fragment)
    {
        StringBuilder sb = new();
        if (!fragment)
        {
            sb.Append(Shell).Append("<table id=\"grid\">");
        }

        foreach (List<string> row in rows)
        {
            sb.Append("<tr>");
            // Loops to the file-wide column count, so short rows get empty cells and every row has
            // the same width.
            for (int c = 0; c < totalColumns; c++)
            {
                string val = c < row.Count ? row[c] : "";
                sb.Append("<td>").Append(WebUtility.HtmlEncode(val)).Append("</td>");
            }

            sb.Append("</tr>");
        }

        if (!fragment)
        {
            sb.Append("</table></body></html>");
        }

        return sb.ToString();
    }

    /// <summary>RFC 4180：引号内换行保留；文件末尾换行不算一行。</summary>
    private static IEnumerable<List<string>> ReadRecords(TextReader reader)
    {
        List<string> row = [];
        StringBuilder field = new();
        bool inQuotes = false;
        bool any = false;
        // A leading U+FEFF is skipped only as the very first character; anywhere else it is kept
        // as data.
        bool isFirstCharacter = true;
        while (true)
        {
            int raw = reader.Read();
            if (raw < 0)
            {
                break;
            }

            char ch = (char)raw;
            if (isFirstCharacter && ch == '\uFEFF')
            {
                isFirstCharacter = false;
                continue;
            }

            isFirstCharacter = false;
            any = true;
            if (inQuotes)
            {
                // Inside quotes, a doubled quote yields one literal quote and a single quote
                // closes the quoted part; any later characters join the same field.
                if (ch == '"')
                {
                    if (reader.Peek() == '"')
                    {
                        reader.Read();
                        field.Append('"');
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    field.Append(ch);
                }
            }
            else if (ch == '"' && field.Length == 0)
            {
                // A quote opens quoting only at the start of a field; a quote in the middle of
                // unquoted text is kept literally.
                inQuotes = true;
            }
            else if (ch == ',')
            {
                AddField(row, field);
            }
            else if (ch is '\n' or '\r')
            {
                // CR, LF and CRLF each end one record, and a blank line yields a record with one
                // empty field.
                if (ch == '\r' && reader.Peek() == '\n')
                {
                    reader.Read();
                }

                AddField(row, field);
                yield return row;
                row = [];
                // Reset so a newline at the end of the file does not produce an extra empty
                // record: "a,b\n" yields just [a, b].
                any = false;
            }
            else
            {
                field.Append(ch);
            }
        }

        // Emits a last record that has no trailing newline, such as the b in "a\nb".
        if (any || field.Length > 0 || row.Count > 0)
        {
            AddField(row, field);
            yield return row;
        }
    }

    private static void AddField(List<string> row, StringBuilder field)
    {
        // Over the cap the text is discarded, but the builder is still cleared so the next field
        // starts empty.
        if (row.Count < MaxColumns)
        {
            row.Add(field.ToString());
        }

        field.Clear();
    }
}

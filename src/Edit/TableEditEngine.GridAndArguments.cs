/*
 * Turns JSON edit arguments into Open XML table formatting, such as table look flags, cell margins
 * and borders, and maps logical grid columns onto physical cells whose widths depend on gridSpan
 * and gridBefore. Each column walker starts at GridBefore + 1 and advances by each cell's span, so
 * they all number columns the same way. NormalizeVerticalMerges uses that same walk to repair
 * vertical merge chains. The argument readers check the JSON shape and mostly report bad input
 * through Invalid as an invalid-params RPC error.
 */
using System.Text.Json;
using Dorroza.NorraTo.Rpc;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Dorroza.NorraTo.Edit;

public static partial class TableEditEngine
{
	/// <summary>
	/// TableLook is created only if absent, so flags not named in the input keep their current
	/// values. The banding keys are inverted because the element stores "no band" flags: bandedRows
	/// true writes NoHorizontalBand false. An unknown key throws after earlier keys have already
	/// been applied.
	/// </summary>
	private static void ApplyTableLook(TableProperties properties, JsonElement input)
	{
		TableLook look = properties.TableLook ??= new TableLook();
		foreach (JsonProperty property in input.EnumerateObject())
		{
			// This is computed before the key is checked, so a non-boolean value throws from
			// GetBoolean even for an unknown key.
			OnOffValue value = OnOffValue.FromBoolean(property.Value.GetBoolean());
			switch (property.Name)
			{
				case "firstRow": look.FirstRow = value; break;
				case "lastRow": look.LastRow = value; break;
				case "firstColumn": look.FirstColumn = value; break;
				case "lastColumn": look.LastColumn = value; break;
				case "bandedRows": look.NoHorizontalBand = OnOffValue.FromBoolean(!property.Value.GetBoolean()); break;
				case "bandedColumns": look.NoVerticalBand = OnOffValue.FromBoolean(!property.Value.GetBoolean()); break;
				default: throw Invalid($"unsupported table look property '{property.Name}'");
			}
		}
	}

	/// <summary>
	/// A fresh TableCellMargin replaces the old one, so any side not named in the input is dropped
	/// rather than kept. Every side is stored as a Dxa width.
	/// </summary>
	private static void ApplyMargins(TableCellProperties properties, JsonElement input)
	{
		TableCellMargin margins = new();
		foreach (JsonProperty property in input.EnumerateObject())
		{
			string value = Twips(Text(property.Value));
			switch (property.Name)
			{
				case "top": margins.TopMargin = new TopMargin { Width = value, Type = TableWidthUnitValues.Dxa }; break;
				case "bottom": margins.BottomMargin = new BottomMargin { Width = value, Type = TableWidthUnitValues.Dxa }; break;
				case "left": margins.LeftMargin = new LeftMargin { Width = value, Type = TableWidthUnitValues.Dxa }; break;
				case "right": margins.RightMargin = new RightMargin { Width = value, Type = TableWidthUnitValues.Dxa }; break;
				default: throw Invalid($"unsupported cell margin '{property.Name}'");
			}
		}
		// This is assigned only after the loop, so an unknown key leaves the existing margins
		// untouched.
		properties.TableCellMargin = margins;
	}

	/// <summary>
	/// Borders are appended in this order, whatever order the input uses.
	/// </summary>
	private static readonly string[] BorderSides = ["top", "left", "bottom", "right", "insideH", "insideV"];

	/// <summary>
	/// A string input applies one description to all six sides, while an object gives one
	/// description per side. Every key is validated before any element is built. Duplicate object
	/// keys make ToDictionary throw ArgumentException.
	/// </summary>
	private static T Borders<T>(JsonElement input) where T : OpenXmlCompositeElement, new()
	{
		T borders = new T();
		Dictionary<string, string> values = input.ValueKind == JsonValueKind.String
			? BorderSides.ToDictionary(side => side, _ => Text(input), StringComparer.Ordinal)
			: input.EnumerateObject().ToDictionary(property => property.Name, property => Text(property.Value), StringComparer.Ordinal);
		foreach (string side in values.Keys)
		{
			if (!BorderSides.Contains(side, StringComparer.Ordinal))
			{
				throw Invalid($"unsupported border side '{side}'");
			}
		}
		foreach (string side in BorderSides)
		{
			if (!values.TryGetValue(side, out string? description))
			{
				continue;
			}
			// For containers other than TableBorders, the inside sides produce null and are
			// skipped.
			OpenXmlElement? border = Border(side, description, borders is TableBorders);
			if (border is not null)
			{
				borders.Append(border);
			}
		}
		return borders;
	}

	private static OpenXmlElement? Border(string side, string description, bool table)
	{
		// The description is a list of space-separated tokens. The first token is the style, any
		// six-hex-digit token is the colour, and a token ending in "pt" is the width. For example,
		// "single 1.5pt #FF0000" gives Single, size round(1.5*8) = 12 eighths of a point, and
		// colour FF0000.
		string[] parts = description.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		// An empty description, "none" or "nil" yields BorderValues.Nil, so parts[0] is only
		// parsed as a style when it exists.
		bool none = parts.Length == 0 || parts[0] is "none" or "nil";
		string color = parts.FirstOrDefault(part =>
			part.TrimStart('#').Length == 6 &&
			part.TrimStart('#').All(Uri.IsHexDigit))?.TrimStart('#') ?? "auto";
		string? measurement = parts.FirstOrDefault(part =>
			part.EndsWith("pt", StringComparison.OrdinalIgnoreCase));
		// A missing or unparsable width, such as a bare "pt", falls back to 4, which is half a
		// point.
		uint size = measurement is not null &&
			double.TryParse(measurement[..^2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double points)
			? (uint)Math.Round(points * 8)
			: 4;
		// This is generic over BorderType so that one routine configures all six border element
		// kinds.
		OpenXmlElement? Configure<T>(T border) where T : BorderType
		{
			border.Val = none ? BorderValues.Nil : BorderStyle(parts[0]);
			border.Size = size;
			border.Color = color;
			return border;
		}

		return side switch
		{
			"top" => Configure(new TopBorder()),
			"bottom" => Configure(new BottomBorder()),
			"left" => Configure(new LeftBorder()),
			"right" => Configure(new RightBorder()),
			"insideH" when table => Configure(new InsideHorizontalBorder()),
			"insideV" when table => Configure(new InsideVerticalBorder()),
			"insideH" or "insideV" => null,
			_ => throw Invalid($"unsupported border side '{side}'")
		};
	}

	private static BorderValues BorderStyle(string value)
	{
		return value switch
		{
			"single" => BorderValues.Single,
			"double" => BorderValues.Double,
			"dashed" => BorderValues.Dashed,
			"dotted" => BorderValues.Dotted,
			"thick" => BorderValues.Thick,
			"dashSmallGap" => BorderValues.DashSmallGap,
			"dotDash" => BorderValues.DotDash,
			"dotDotDash" => BorderValues.DotDotDash,
			"triple" => BorderValues.Triple,
			_ => throw Invalid($"unsupported border style '{value}'")
		};
	}

	/// <summary>
	/// Returns the 1-based position among sibling rows by counting the rows before it. A row with
	/// no parent throws.
	/// </summary>
	private static int RowIndex(TableRow row)
	{
		return row.Parent?.Elements<TableRow>().TakeWhile(item => item != row).Count() + 1
			?? throw Invalid("table row is detached");
	}

	private static int Span(TableCell cell)
	{
		// A cell without a gridSpan occupies one column.
		return cell.TableCellProperties?.GridSpan?.Val?.Value ?? 1;
	}

	private static void SetSpan(TableCell cell, int span)
	{
		TableCellProperties properties = cell.TableCellProperties ??= new TableCellProperties();
		// A span of 1 or less removes GridSpan instead of writing 1.
		properties.GridSpan = span <= 1 ? null : new GridSpan { Val = span };
	}

	private static int GridBefore(TableRow row) => row.TableRowProperties?.GetFirstChild<GridBefore>()?.Val?.Value ?? 0;

	// range.from/to are inclusive logical columns across the whole grid.
	private static TableCell? PhysicalCellStartingAt(TableRow row, int logicalColumn)
	{
		// Matches only a cell whose first column equals logicalColumn. With gridBefore 1 and spans
		// 2 and 1, the cells start at columns 2 and 4, so column 3 returns null.
		int column = GridBefore(row) + 1;
		foreach (TableCell cell in row.Elements<TableCell>())
		{
			if (column == logicalColumn)
			{
				return cell;
			}
			column += Span(cell);
		}
		return null;
	}

	private static TableCell? PhysicalCellCovering(TableRow row, int logicalColumn)
	{
		// Matches any column inside a cell's span. In the same example, column 3 returns the first
		// cell.
		int column = GridBefore(row) + 1;
		foreach (TableCell cell in row.Elements<TableCell>())
		{
			if (logicalColumn >= column && logicalColumn < column + Span(cell))
			{
				return cell;
			}
			column += Span(cell);
		}
		return null;
	}

	/// <summary>
	/// Yields every cell that overlaps [from, to], even partly. With cells covering 2–3 and 4, a
	/// range of 3–4 yields both.
	/// </summary>
	private static IEnumerable<TableCell> PhysicalCellsInRange(TableRow row, int from, int to)
	{
		int column = GridBefore(row) + 1;
		foreach (TableCell cell in row.Elements<TableCell>())
		{
			int end = column + Span(cell) - 1;
			if (end >= from && column <= to)
			{
				yield return cell;
			}
			column = end + 1;
		}
	}

	/// <summary>
	/// A continuation cell, where Val is null or Continue, becomes a restart if it is in the first
	/// row or if the cell covering its start column in the row above has no vMerge. This way a
	/// chain never begins with a continuation.
	/// </summary>
	private static void NormalizeVerticalMerges(Table table)
	{
		List<TableRow> rows = table.Elements<TableRow>().ToList();
		for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
		{
			int column = GridBefore(rows[rowIndex]) + 1;
			foreach (TableCell cell in rows[rowIndex].Elements<TableCell>())
			{
				VerticalMerge? merge = cell.TableCellProperties?.VerticalMerge;
				if (merge is not null &&
					merge.Val?.Value != MergedCellValues.Restart &&
					(rowIndex == 0 || PhysicalCellCovering(rows[rowIndex - 1], column)?.TableCellProperties?.VerticalMerge is null))
				{
					merge.Val = MergedCellValues.Restart;
				}
				column += Span(cell);
			}
		}
	}

	private static (int FromRow, int FromColumn, int ToRow, int ToColumn) LogicalRange(JsonElement operation)
	{
		JsonElement range = Property(operation, "range");
		JsonElement from = Property(range, "from");
		JsonElement to = Property(range, "to");
		// Reads the values without any check on order or bounds.
		return (Integer(from, "row"), Integer(from, "column"), Integer(to, "row"), Integer(to, "column"));
	}

	/// <summary>
	/// The array form is deduplicated and keeps its first-seen order. The object form is the
	/// inclusive range start..end: for example, start 2 and end 4 gives 2, 3, 4. An end of start −
	/// 1 gives an empty selection.
	/// </summary>
	private static IReadOnlyCollection<int> IndexSelection(JsonElement operation, string name)
	{
		JsonElement selection = Property(operation, name);
		if (selection.ValueKind == JsonValueKind.Array)
		{
			// A non-integer item throws from GetInt32 rather than through Invalid.
			return selection.EnumerateArray().Select(item => item.GetInt32()).Distinct().ToArray();
		}
		int start = Integer(selection, "start");
		int end = Integer(selection, "end");
		return Enumerable.Range(start, end - start + 1).ToArray();
	}

	private static JsonElement Property(JsonElement value, string name)
	{
		if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(name, out JsonElement property))
		{
			throw Invalid($"missing '{name}'");
		}
		return property;
	}

	private static IEnumerable<JsonElement> Array(JsonElement value, string name)
	{
		JsonElement property = Property(value, name);
		if (property.ValueKind != JsonValueKind.Array)
		{
			throw Invalid($"'{name}' must be an array");
		}
		return property.EnumerateArray();
	}

	private static string String(JsonElement value, string name)
	{
		return OptionalString(value, name) ?? throw Invalid($"'{name}' must be a string");
	}

	/// <summary>
	/// Returns null whenever the value is not an object, the key is absent, or the value is not a
	/// string, and it never throws.
	/// </summary>
	private static string? OptionalString(JsonElement value, string name)
	{
		return value.ValueKind == JsonValueKind.Object &&
			value.TryGetProperty(name, out JsonElement property) &&
			property.ValueKind == JsonValueKind.String
			? property.GetString()
			: null;
	}

	private static int Integer(JsonElement value, string name)
	{
		JsonElement property = Property(value, name);
		// Rejects fractions and values outside the Int32 range, such as 2.5.
		if (!property.TryGetInt32(out int integer))
		{
			throw Invalid($"'{name}' must be an integer");
		}
		return integer;
	}

	private static int? OptionalInteger(JsonElement value, string name)
	{
		// An absent or non-integer value gives null. TryGetProperty still requires value to be an
		// object.
		return value.TryGetProperty(name, out JsonElement property) && property.TryGetInt32(out int integer)
			? integer
			: null;
	}

	/// <summary>
	/// Returns the exception instead of throwing it, so callers write throw Invalid(...) inside
	/// expressions.
	/// </summary>
	private static RpcException Invalid(string message) => new(RpcErrorCodes.InvalidParams, message, null);

	public sealed partial record ProtectionPolicy(
		bool AllowHeaderWrite = false,
		bool AllowSummaryWrite = false,
		bool AllowNoteWrite = false,
		IReadOnlySet<TableRow>? DeclaredHeaderRows = null,
		IReadOnlySet<TableRow>? DeclaredSummaryRows = null,
		IReadOnlySet<TableRow>? DeclaredNoteRows = null);
	/// <summary>
	/// A positional record with value equality over Row, Role and Source.
	/// </summary>
	public sealed record ProtectedRow(int Row, string Role, string Source);
}

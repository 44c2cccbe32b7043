/*
 * Converts a DXF file to a DWG of version AC1032 with ACadSharp and then reads the DWG back to
 * check that nothing was lost. Convert validates the paths and decodes the DXF, failing on any
 * reader error notification. It compares the decoded model entity count with an independent text
 * scan from CountDxfModelEntities, then fills gaps that the writer needs through
 * EnsureWriterDefaults and writes the file. The readback is then compared on total count, per-type
 * histograms from CheckEntityKinds, dimension counts, and each block's entities and base point.
 * Any mismatch throws InvalidDataException; SelfTest runs the repair logic and a full round trip
 * in a temporary directory.
 */
using ACadSharp;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace JalbeDex.DwgBridge;

internal static class DwgExport
{
	internal static void Convert(string input, string output)
	{
		// Extension checks ignore case, so "A.DXF" to "b.Dwg" passes.
		if (!string.Equals(Path.GetExtension(input), ".dxf", StringComparison.OrdinalIgnoreCase) ||
			!string.Equals(Path.GetExtension(output), ".dwg", StringComparison.OrdinalIgnoreCase))
			throw new ArgumentException("Expected DXF input and DWG output");
		if (!File.Exists(input)) throw new FileNotFoundException("DXF input missing", input);
		// Resolving full paths catches a relative and an absolute spelling of the same file; the
		// string comparison is ordinal, so paths differing only in case count as different.
		if (Path.GetFullPath(input) == Path.GetFullPath(output)) throw new ArgumentException("Input and output must differ");

		var decodeErrors = new List<string>();
		using var dxf = new DxfReader(input);
		// Notification types are matched by name, so only Error ones are gathered; warnings pass,
		// and at most eight messages appear in the exception.
		dxf.OnNotification += (_, e) =>
		{
			if (string.Equals(e.NotificationType.ToString(), "Error", StringComparison.OrdinalIgnoreCase))
				decodeErrors.Add(e.Message ?? "DXF reader error");
		};
		var document = dxf.Read();
		if (decodeErrors.Count != 0)
			throw new InvalidDataException("DXF decode errors: " + string.Join("; ", decodeErrors.Take(8)));
		// Only a shortfall fails here: more decoded entities than the raw scan found is accepted.
		var expected = CountDxfModelEntities(input);
		if (document.Entities.Count() < expected)
			throw new InvalidDataException(
				$"DXF input entity loss before DWG export: {expected} serialized model entities, but {document.Entities.Count()} decoded");
		document.Header.Version = ACadVersion.AC1032;
		EnsureWriterDefaults(document);

		using (var writer = new DwgWriter(output, document)) writer.Write();
		// The readback baseline is the in-memory document after defaults were added, not the DXF
		// scan count.
		var expectedCount = document.Entities.Count();
		// Below 64 bytes the output is rejected before any attempt to parse it.
		if (new FileInfo(output).Length < 64) throw new InvalidDataException("DWG binary is unexpectedly short");

		using var reader = new DwgReader(output);
		var readbackErrors = new List<string>();
		reader.OnNotification += (_, e) =>
		{
			if (string.Equals(e.NotificationType.ToString(), "Error", StringComparison.OrdinalIgnoreCase))
				readbackErrors.Add(e.Message ?? "DWG reader error");
		};
		var readback = reader.Read();
		if (readbackErrors.Count != 0)
			throw new InvalidDataException("DWG readback errors: " + string.Join("; ", readbackErrors.Take(8)));
		// Unlike the DXF check, the readback count must match exactly.
		if (readback.Entities.Count() != expectedCount)
			throw new InvalidDataException(
				$"DWG entity count mismatch: {expectedCount} vs {readback.Entities.Count()}");
		CheckEntityKinds(document.Entities, readback.Entities, "model space");
		// CheckEntityKinds compares concrete types; this separately compares EntityNormalizer's
		// canonical dimension classification.
		var expectedDimensions = document.Entities.Count(e => EntityNormalizer.CanonicalKind(e) == StagedType.Dimension);
		var actualDimensions = readback.Entities.Count(e => EntityNormalizer.CanonicalKind(e) == StagedType.Dimension);
		if (expectedDimensions != actualDimensions)
			throw new InvalidDataException($"DWG DIMENSION semantics lost: {expectedDimensions} vs {actualDimensions}");
		// Every source block record must have a readback block of the same name, compared
		// case-insensitively with the first match used, holding the same entity count and kinds.
		foreach (var block in document.BlockRecords)
		{
			var resultBlock = readback.BlockRecords.FirstOrDefault(b =>
				b.Name.Equals(block.Name, StringComparison.OrdinalIgnoreCase));
			if (resultBlock is null || resultBlock.Entities.Count() != block.Entities.Count())
				throw new InvalidDataException(
					$"DWG BLOCK readback mismatch: {block.Name} ({block.Entities.Count()} entities)");
			CheckEntityKinds(block.Entities, resultBlock.Entities, "BLOCK " + block.Name);
			var expectedBlockDimensions = block.Entities
				.Count(e => EntityNormalizer.CanonicalKind(e) == StagedType.Dimension);
			var actualBlockDimensions = resultBlock.Entities
				.Count(e => EntityNormalizer.CanonicalKind(e) == StagedType.Dimension);
			if (expectedBlockDimensions != actualBlockDimensions)
				throw new InvalidDataException(
					$"DWG BLOCK DIMENSION semantics lost: {block.Name} ({expectedBlockDimensions} vs {actualBlockDimensions})");
			// The base points may differ by at most 1e-9 in Euclidean distance.
			if ((resultBlock.BlockEntity.BasePoint - block.BlockEntity.BasePoint).GetLength() > 1e-9)
				throw new InvalidDataException($"DWG BLOCK base point changed: {block.Name}");
		}
	}

	/// <summary>
	/// Reads the DXF as code/value line pairs while tracking the current section, and counts
	/// group-0 records inside ENTITIES whose type is listed, minus those flagged as paper space.
	/// Example: LINE, CIRCLE with 67=1, and VIEWPORT gives 1, because the CIRCLE is added then
	/// removed and VIEWPORT is not listed.
	/// </summary>
	private static long CountDxfModelEntities(string input)
	{
		using var reader = new StreamReader(input);
		string? code;
		var section = string.Empty;
		var expectingSectionName = false;
		var countedEntity = false;
		long count = 0;
		var modelEntityNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"LINE", "POINT", "LWPOLYLINE", "POLYLINE", "SPLINE", "ARC", "CIRCLE", "ELLIPSE",
			"MTEXT", "TEXT", "INSERT", "DIMENSION", "HATCH", "SOLID", "TRACE", "3DFACE", "RAY",
			"XLINE", "OLE2FRAME", "WIPEOUT", "MLINE", "IMAGE", "LEADER", "MULTILEADER", "REGION",
			"BODY", "3DSOLID"
		};
		while ((code = reader.ReadLine()) is not null)
		{
			// An odd number of lines leaves a code without its value, which throws.
			var value = reader.ReadLine() ?? throw new InvalidDataException("Truncated DXF group-value pair");
			code = code.Trim();
			// Each group 0 starts a new record, so a later 67 can only retract the entity that the
			// latest 0 began.
			if (code == "0") countedEntity = false;
			// A SECTION record arms the flag so that the next group 2 is taken as the section
			// name.
			if (code == "0" && value.Equals("SECTION", StringComparison.OrdinalIgnoreCase))
				expectingSectionName = true;
			else if (code == "2" && expectingSectionName)
			{
				section = value.Trim();
				expectingSectionName = false;
			}
			else if (code == "0" && value.Equals("ENDSEC", StringComparison.OrdinalIgnoreCase))
				section = string.Empty;
			else if (code == "0" && section.Equals("ENTITIES", StringComparison.OrdinalIgnoreCase) &&
				modelEntityNames.Contains(value.Trim()))
			{
				count++;
				countedEntity = true;
			}
			// Group 67 = 1 puts the entity just counted in paper space, so it is taken back out.
			else if (code == "67" && countedEntity && value.Trim() == "1")
			{
				count--;
				countedEntity = false;
			}
		}
		return count;
	}

	/// <summary>
	/// Counts entities by full CLR type name on both sides and walks the union of keys, so a type
	/// missing on either side also fails. Example: 3 Line and 1 Arc against 3 Line reports Arc: 1
	/// vs 0.
	/// </summary>
	private static void CheckEntityKinds(IEnumerable<Entity> expected, IEnumerable<Entity> actual, string scope)
	{
		static Dictionary<string, int> Histogram(IEnumerable<Entity> entities)
		{
			var result = new Dictionary<string, int>(StringComparer.Ordinal);
			foreach (var entity in entities)
			{
				var key = entity.GetType().FullName ?? entity.GetType().Name;
				result[key] = result.GetValueOrDefault(key) + 1;
			}
			return result;
		}
		var old = Histogram(expected);
		var roundtrip = Histogram(actual);
		foreach (var key in old.Keys.Union(roundtrip.Keys, StringComparer.Ordinal))
			if (old.GetValueOrDefault(key) != roundtrip.GetValueOrDefault(key))
				throw new InvalidDataException(
					$"DWG {scope} type loss: {key}: {old.GetValueOrDefault(key)} vs {roundtrip.GetValueOrDefault(key)}");
	}

	private static void EnsureWriterDefaults(CadDocument doc)
	{
		// Collections are refreshed first so that the lookups below see the document's tables.
		doc.UpdateCollections(true, true);
		// Line types, the model and paper space blocks and the Standard dimension style are added
		// only when absent, with names compared case-insensitively.
		foreach (var name in new[] { "ByBlock", "ByLayer", "Continuous" })
		{
			if (!doc.LineTypes.Any(line => line.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
				doc.LineTypes.Add(new LineType(name));
		}
		if (!doc.BlockRecords.Any(block => block.Name.Equals("*Model_Space", StringComparison.OrdinalIgnoreCase)))
			doc.BlockRecords.Add(BlockRecord.ModelSpace);
		if (!doc.BlockRecords.Any(block => block.Name.Equals("*Paper_Space", StringComparison.OrdinalIgnoreCase)))
			doc.BlockRecords.Add(BlockRecord.PaperSpace);
		if (!doc.DimensionStyles.Any(style => style.Name.Equals("Standard", StringComparison.OrdinalIgnoreCase)))
			doc.DimensionStyles.Add(new DimensionStyle("Standard"));
		// A header naming a dimension style that does not exist is repointed to Standard.
		if (!doc.DimensionStyles.Any(style => style.Name.Equals(doc.Header.CurrentDimensionStyleName,
			StringComparison.OrdinalIgnoreCase)))
		{
			doc.Header.CurrentDimensionStyleName = "Standard";
		}
		// One retry with a different UpdateCollections argument is made; if MLineStyles is still
		// null, the method throws.
		if (doc.MLineStyles is null)
			doc.UpdateCollections(true, false);
		if (doc.MLineStyles is null)
			throw new InvalidDataException("DXF is missing its multiline style dictionary");
		doc.MLineStyles.CreateDefaults();
		if (!doc.MLineStyles.ContainsKey("Standard"))
			throw new InvalidDataException("DWG writer requires ACAD_MLINESTYLE/Standard");
		// Current must target an existing object even when the source header
		// contains a stale or nonexistent identifier.
		try { _ = doc.Header.CurrentMLineStyle; }
		catch (KeyNotFoundException) { doc.Header.CurrentMLineStyleName = "Standard"; }
	}

	/// <summary>
	/// Clears the multiline styles twice, the second time after setting the header name, to check
	/// that Standard is rebuilt. It then round-trips one line, checks its coordinates, normalizes
	/// and stages the result, and verifies the staged file's 8-byte header.
	/// </summary>
	internal static void SelfTest()
	{
		var dangling = new CadDocument();
		dangling.MLineStyles.Clear();
		EnsureWriterDefaults(dangling);
		if (!dangling.MLineStyles.ContainsKey("Standard") ||
			dangling.Header.CurrentMLineStyle.Name != "Standard")
			throw new InvalidDataException("Missing Standard MLINE style was not reconstructed");

		dangling.Header.CurrentMLineStyleName = "Standard";
		dangling.MLineStyles.Clear();
		EnsureWriterDefaults(dangling);
		if (dangling.Header.CurrentMLineStyleName != "Standard" ||
			!dangling.MLineStyles.ContainsKey("Standard"))
			throw new InvalidDataException("Dangling header MLINE style was not recovered");

		// A GUID makes the directory unique, and the finally block deletes it recursively even
		// when a check throws.
		var temp = Path.Combine(Path.GetTempPath(), "jalbedex-dwg-export-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(temp);
		try
		{
			// Spaces and non-ASCII characters in the file names exercise path handling end to end.
			var input = Path.Combine(temp, "한글 test drawing.dxf");
			var output = Path.Combine(temp, "한글 test drawing.dwg");
			var document = new CadDocument();
			document.Header.Version = ACadVersion.AC1032;
			document.Entities.Add(new Line { StartPoint = new XYZ(123.125, -456.75, 0), EndPoint = new XYZ(987.5, -456.75, 0) });
			using (var writer = new DxfWriter(input, document, false)) writer.Write();
			Convert(input, output);
			using var reader = new DwgReader(output);
			var roundtrip = reader.Read();
			// Single throws unless exactly one Line survives the round trip.
			var line = roundtrip.Entities.OfType<Line>().Single();
			// The Y check adds 456.75 because the expected value is -456.75.
			if (Math.Abs(line.StartPoint.X - 123.125) > 1e-6 ||
				Math.Abs(line.StartPoint.Y + 456.75) > 1e-6 ||
				Math.Abs(line.EndPoint.X - 987.5) > 1e-6)
				throw new InvalidDataException("DWG roundtrip coordinates differ");
			var normalized = EntityNormalizer.Normalize(roundtrip, 1537UL, 1, false, 512);
			if (normalized.EntityCount == 0) throw new InvalidDataException("Import normalization lost DWG geometry");
			var staged = Path.Combine(temp, "import.tsdwg");
			StagingWriter.WriteAtomic(staged, 1537UL, output, normalized);
			using (var stream = File.OpenRead(staged))
			{
				var header = new byte[8];
				// A short read of fewer than 8 bytes counts as an invalid header.
				if (stream.Read(header) != 8 || !header.SequenceEqual("TSDWG01\0"u8.ToArray()))
					throw new InvalidDataException("Import staging header invalid");
			}
			Console.WriteLine("JalbeDex.DwgBridge DWG export/import staging self-test PASS");
		}
		finally { Directory.Delete(temp, true); }
	}
}

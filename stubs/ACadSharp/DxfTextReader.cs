// Part of the stand-in for the ACadSharp library: reads ASCII DXF group codes into a document.
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.XData;
using CSMath;
using Pairs = System.Collections.Generic.List<(int Code, string Value)>;

namespace ACadSharp.IO;

internal sealed class DxfTextReader
{
	private readonly Pairs pairs = new();
	private readonly Action<string, NotificationType> notify;
	private readonly CadDocument document = new(false);
	private readonly Dictionary<ulong, CadObject> byHandle = new();
	private readonly Dictionary<ulong, List<(string Name, ulong Target)>> dictionaries = new();
	private readonly Dictionary<ulong, SpatialFilter> filters = new();
	private readonly List<(Insert Insert, ulong Dictionary)> extensionDictionaries = new();
	private readonly List<(Group Group, ulong Handle, List<ulong> Members)> groups = new();
	private readonly List<(DimensionStyle Style, ulong TextStyle)> dimensionTextStyles = new();
	private readonly List<(ulong Block, List<(ulong Entity, ulong Key)> Keys)> sortTables = new();
	private int position;

	internal DxfTextReader(string[] lines, int start, Action<string, NotificationType> notify)
	{
		this.notify = notify;
		if ((lines.Length - start) % 2 != 0 && lines[^1].Length > 0) notify("DXF ends inside a group code/value pair", NotificationType.Error);
		ulong last = 0;
		for (int i = start; i + 1 < lines.Length; i += 2)
		{
			if (!int.TryParse(lines[i].Trim(), out int code)) { notify($"Malformed group code '{lines[i]}' at line {i + 1}", NotificationType.Error); continue; }
			pairs.Add((code, lines[i + 1]));
			if (code is 5 or 105 && ulong.TryParse(lines[i + 1].Trim(), System.Globalization.NumberStyles.HexNumber, null, out var handle)) last = Math.Max(last, handle);
		}
		document.ReserveHandles(last);
	}

	internal CadDocument Read()
	{
		while (position < pairs.Count)
		{
			var (code, value) = pairs[position++];
			if (code == 0 && value == "EOF") break;
			if (code != 0 || value != "SECTION") continue;
			string name = position < pairs.Count && pairs[position].Code == 2 ? pairs[position++].Value : string.Empty;
			switch (name)
			{
				case "HEADER": ReadHeader(); break;
				case "TABLES": ReadTables(); break;
				case "BLOCKS": ReadBlocks(); break;
				case "ENTITIES": ReadEntities(null, "ENDSEC"); break;
				case "OBJECTS": ReadObjects(); break;
				case "ACDSDATA": ReadDataStorage(); break;
				default: while (Next() is { } skipped && skipped.Name != "ENDSEC") { } break;
			}
		}
		Resolve();
		document.AddMissingDefaults();
		return document;
	}

	/// <summary>The next object: its type name and the group codes up to the next code 0; null at the end.</summary>
	private (string Name, Pairs Data)? Next()
	{
		while (position < pairs.Count && pairs[position].Code != 0) position++;
		if (position >= pairs.Count) return null;
		string name = pairs[position++].Value.Trim();
		var data = new Pairs();
		while (position < pairs.Count && pairs[position].Code != 0) data.Add(pairs[position++]);
		return (name, data);
	}

	private bool Try(string context, Action action)
	{
		try { action(); return true; }
		catch (Exception error) when (error is FormatException or OverflowException or ArgumentException or InvalidCastException)
		{
			notify($"{context}: {error.Message}", NotificationType.Error);
			return false;
		}
	}

	private static string Value(Pairs data, int code, string fallback = "") => data.FirstOrDefault(p => p.Code == code).Value ?? fallback;
	private static long Integer(Pairs data, int code) => data.Any(p => p.Code == code) ? DxfSchema.Integer(Value(data, code)) : 0;
	private static XYZ Coordinate(XYZ p, int axis, double value) => axis switch { 0 => new XYZ(value, p.Y, p.Z), 1 => new XYZ(p.X, value, p.Z), _ => new XYZ(p.X, p.Y, value) };

	private void ReadHeader()
	{
		string variable = null;
		while (position < pairs.Count && pairs[position] is var (code, value) && !(code == 0 && value == "ENDSEC"))
		{
			position++;
			if (code == 9) { variable = value.Trim(); continue; }
			var header = document.Header;
			Try("HEADER " + variable, () =>
			{
				// Only these five header variables are read and the rest are dropped, whereas
				// ACadSharp reads every header variable its CadHeader models.
				switch (variable)
				{
					case "$ACADVER": header.Version = Enum.Parse<ACadVersion>(value.Trim()); break;
					case "$LTSCALE": header.LinetypeScale = DxfSchema.Number(value); break;
					case "$CELTSCALE": header.CurrentEntityLinetypeScale = DxfSchema.Number(value); break;
					case "$DIMSTYLE": header.CurrentDimensionStyleName = value; break;
					case "$CMLSTYLE": header.CurrentMLineStyleName = value; break;
				}
			});
		}
		position++;
	}

	/// <summary>Sets an object's handle (a DIMSTYLE's is group 105), schema fields and XData from its group codes.</summary>
	private void Common(CadObject item, string name, Pairs data)
	{
		foreach (var (code, value) in data)
		{
			if (code == (item is DimensionStyle ? 105 : 5) && item.Handle == 0) Try(name + " handle", () => item.Handle = DxfSchema.Handle(value));
			else if (DxfSchema.Find(item.GetType(), code) is { } field) Try($"{name} group code {code}", () => DxfSchema.Assign(item, field, code, value));
		}
		ExtendedData current = null;
		foreach (var (code, value) in data.Where(p => p.Code >= 1000))
		{
			if (code == 1001) { current = new ExtendedData(); item.ExtendedData[value] = current; continue; }
			if (current == null) continue;
			// Each XData code becomes its own record, so a point's 1010, 1020 and 1030 values
			// arrive as three separate numbers. ACadSharp instead builds one coordinate record per
			// point.
			Try($"{name} XData {code}", () => current.Records.Add(new ExtendedDataRecord(code,
				code < 1010 ? value : code < 1060 ? DxfSchema.Number(value) : (object)(int)DxfSchema.Integer(value))));
		}
	}

	private void Add<T>(ACadSharp.Tables.Collections.Table<T> table, T entry, ulong fileHandle) where T : TableEntry
	{
		if (Try($"{entry.ObjectName} {entry.Name}", () => table.Add(entry))) byHandle[fileHandle] = entry;
	}

	private void ReadTables()
	{
		while (Next() is { } item && item.Name != "ENDSEC")
		{
			var (kind, data) = item;
			if (kind is "TABLE" or "ENDTAB") continue;
			string name = Value(data, 2);
			TableEntry entry = kind switch
			{
				"LTYPE" => new LineType(name),
				"LAYER" => new Layer(name),
				"STYLE" => new TextStyle(name),
				"DIMSTYLE" => new DimensionStyle(name),
				"BLOCK_RECORD" => new BlockRecord(name),
				_ => null,
			};
			if (entry == null) continue;
			Common(entry, kind, data);
			ulong handle = entry.Handle;
			switch (entry)
			{
				case LineType lineType: Add(document.LineTypes, lineType, handle); break;
				case Layer layer:
					Try("LAYER " + name, () =>
					{
						long flags = Integer(data, 70), color = data.Any(p => p.Code == 62) ? Integer(data, 62) : 7;
						layer.IsFrozen = (flags & 1) != 0; layer.IsLocked = (flags & 4) != 0; layer.IsOff = color < 0;
						layer.Color = data.Any(p => p.Code == 420) ? Color.FromTrueColor((int)Integer(data, 420)) : new Color((short)Math.Abs(color));
						layer.LineType = new LineType(Value(data, 6, "Continuous"));
						layer.IsPlottable = !data.Any(p => p.Code == 290) || Integer(data, 290) != 0;
						if (data.Any(p => p.Code == 370)) layer.LineWeight = (short)Integer(data, 370);
					});
					Add(document.Layers, layer, handle);
					break;
				case TextStyle style: Add(document.TextStyles, style, handle); break;
				case DimensionStyle style:
					if (data.Any(p => p.Code == 340)) Try("DIMSTYLE " + name, () => dimensionTextStyles.Add((style, DxfSchema.Handle(Value(data, 340)))));
					Add(document.DimensionStyles, style, handle);
					break;
				case BlockRecord record: Add(document.BlockRecords, record, handle); break;
			}
		}
	}

	private BlockRecord Record(string name)
	{
		if (document.BlockRecords.TryGetValue(name, out var record)) return record;
		record = new BlockRecord(name);
		document.BlockRecords.Add(record);
		return record;
	}

	private void ReadBlocks()
	{
		while (Next() is { } item && item.Name != "ENDSEC")
		{
			if (item.Name != "BLOCK") continue;
			var data = item.Data;
			var record = Record(Value(data, 2));
			Try("BLOCK " + record.Name, () =>
			{
				record.Flags = (short)Integer(data, 70);
				record.BlockEntity.XrefPath = Value(data, 1);
				var basePoint = new XYZ();
				foreach (var (code, value) in data.Where(p => p.Code is 10 or 20 or 30)) basePoint = Coordinate(basePoint, code / 10 - 1, DxfSchema.Number(value));
				record.BlockEntity.BasePoint = basePoint;
			});
			ReadEntities(record, "ENDBLK");
		}
	}

	/// <summary>Reads entities into a block (model space when null, paper space for code 67) up to the end marker.</summary>
	private void ReadEntities(BlockRecord target, string end)
	{
		Polyline polyline = null;
		Insert insert = null;
		while (position < pairs.Count && !(pairs[position].Code == 0 && (pairs[position].Value == end || pairs[position].Value == "ENDSEC")))
		{
			var (name, data) = Next()!.Value;
			switch (name)
			{
				case "SEQEND": continue;
				case "VERTEX":
					var vertex = new Vertex();
					// Only location and bulge are read here; vertex widths (40, 41) and flags (70)
					// are ignored, unlike ACadSharp, whose vertices keep them.
					Try("VERTEX", () =>
					{
						foreach (var (code, value) in data)
							if (code is 10 or 20 or 30) vertex.Location = Coordinate(vertex.Location, code / 10 - 1, DxfSchema.Number(value));
							else if (code == 42) vertex.Bulge = DxfSchema.Number(value);
					});
					polyline?.Vertices.Add(vertex);
					continue;
			}
			var entity = ReadEntity(name, data);
			if (entity == null) continue;
			if (entity is AttributeEntity attribute && insert != null)
			{
				insert.Attributes.Add(attribute);
				attribute.Owner = insert;
				document.Register(attribute);
				continue;
			}
			(target ?? Record(Value(data, 67) == "1" ? BlockRecord.PaperSpaceName : BlockRecord.ModelSpaceName)).Entities.Add(entity);
			polyline = entity as Polyline;
			insert = entity as Insert;
		}
		position++;
	}

	private Entity ReadEntity(string name, Pairs data)
	{
		Entity entity = null;
		Try(name, () => entity = name switch
		{
			"LINE" => new Line(), "POINT" => new Point(), "CIRCLE" => new Circle(), "ARC" => new Arc(), "ELLIPSE" => new Ellipse(),
			"LWPOLYLINE" => new LwPolyline(), "POLYLINE" => (Integer(data, 70) & 8) != 0 ? new Polyline3D() : new Polyline2D(),
			"SPLINE" => new Spline(), "TEXT" => new TextEntity(), "ATTDEF" => new AttributeDefinition(), "ATTRIB" => new AttributeEntity(),
			"MTEXT" => new MText(), "INSERT" => new Insert(), "MLINE" => new MLine(), "HATCH" => new Hatch(), "SOLID" => new Solid(),
			"3DFACE" => new Face3D(), "RAY" => new Ray(), "WIPEOUT" => new Wipeout(), "REGION" => new Region(), "OLE2FRAME" => new Ole2Frame(),
			"VIEWPORT" => new Viewport(), "XLINE" => new XLine(), "TRACE" => new Trace(), "IMAGE" => new RasterImage(), "LEADER" => new Leader(),
			"MULTILEADER" => new MultiLeader(), "BODY" => new Body(), "3DSOLID" => new Solid3D(),
			"DIMENSION" => DxfSchema.DimensionTypes.FirstOrDefault(t => t.Value == (Integer(data, 70) & 7)).Key is { } type ? (Entity)Activator.CreateInstance(type) : null,
			_ => null,
		});
		if (entity == null)
		{
			notify($"{name} is not a supported entity; skipped", NotificationType.Warning);
			return null;
		}
		Common(entity, name, data);
		foreach (var (code, value) in data)
			Try($"{name} group code {code}", () =>
			{
				// Entity lineweight (370) and transparency (440) are not read, so both keep their
				// defaults, whereas ACadSharp reads them onto every entity.
				switch (code)
				{
					case 8: entity.Layer = new Layer(value); break;
					case 6: entity.LineType = new LineType(value); break;
					case 62: if (!entity.Color.IsTrueColor) entity.Color = new Color((short)DxfSchema.Integer(value)); break;
					case 420: entity.Color = Color.FromTrueColor((int)DxfSchema.Integer(value)); break;
					case 48: entity.LinetypeScale = DxfSchema.Number(value); break;
					case 60: entity.IsInvisible = DxfSchema.Integer(value) != 0; break;
					case 360 when entity is Insert clipped: extensionDictionaries.Add((clipped, DxfSchema.Handle(value))); break;
				}
			});
		Try(name, () => Custom(entity, data));
		byHandle[entity.Handle] = entity;
		return entity;
	}

	/// <summary>The repeated and nested group codes that the schema does not cover.</summary>
	private static void Custom(Entity entity, Pairs data)
	{
		switch (entity)
		{
			case LwPolyline lw:
				foreach (var (code, value) in data)
				{
					if (code == 70) lw.IsClosed = (DxfSchema.Integer(value) & 1) != 0;
					else if (code == 10) lw.Vertices.Add(new LwPolyline.Vertex { Location = new XY(DxfSchema.Number(value), 0) });
					if (lw.Vertices.Count == 0) continue;
					var v = lw.Vertices[^1];
					switch (code)
					{
						case 20: v.Location = new XY(v.Location.X, DxfSchema.Number(value)); break;
						case 40: v.StartWidth = DxfSchema.Number(value); break;
						case 41: v.EndWidth = DxfSchema.Number(value); break;
						case 42: v.Bulge = DxfSchema.Number(value); break;
					}
				}
				break;
			case Polyline polyline: polyline.Elevation = data.Any(p => p.Code == 30) ? DxfSchema.Number(Value(data, 30)) : 0; break;
			case Spline spline:
				foreach (var (code, value) in data)
					switch (code)
					{
						case 40: spline.Knots.Add(DxfSchema.Number(value)); break;
						case 41: spline.Weights.Add(DxfSchema.Number(value)); break;
						case 10: spline.ControlPoints.Add(new XYZ(DxfSchema.Number(value), 0, 0)); break;
						case 11: spline.FitPoints.Add(new XYZ(DxfSchema.Number(value), 0, 0)); break;
						case 20 or 30 when spline.ControlPoints.Count > 0: spline.ControlPoints[^1] = Coordinate(spline.ControlPoints[^1], code / 10 - 1, DxfSchema.Number(value)); break;
						case 21 or 31 when spline.FitPoints.Count > 0: spline.FitPoints[^1] = Coordinate(spline.FitPoints[^1], code / 10 - 1, DxfSchema.Number(value)); break;
					}
				break;
			case MText text when data.Any(p => p.Code == 3): text.Value = string.Concat(data.Where(p => p.Code == 3).Select(p => p.Value)) + text.Value; break;
			case MLine mline:
				MLine.Vertex.Segment segment = null;
				foreach (var (code, value) in data)
				{
					if (code == 71) mline.IsClosed = (DxfSchema.Integer(value) & 2) != 0;
					else if (code == 11) mline.Vertices.Add(new MLine.Vertex { Position = new XYZ(DxfSchema.Number(value), 0, 0) });
					if (mline.Vertices.Count == 0) continue;
					var v = mline.Vertices[^1];
					switch (code)
					{
						case 21 or 31: v.Position = Coordinate(v.Position, code / 10 - 1, DxfSchema.Number(value)); break;
						case 13 or 23 or 33: v.Miter = Coordinate(v.Miter, code / 10 - 1, DxfSchema.Number(value)); break;
						case 74: v.Segments.Add(segment = new MLine.Vertex.Segment()); break;
						case 41: segment?.Parameters.Add(DxfSchema.Number(value)); break;
					}
				}
				break;
			case Wipeout wipeout:
				foreach (var (code, value) in data)
					if (code == 14) wipeout.ClipBoundaryVertices.Add(new XY(DxfSchema.Number(value), 0));
					else if (code == 24 && wipeout.ClipBoundaryVertices.Count > 0) wipeout.ClipBoundaryVertices[^1] = new XY(wipeout.ClipBoundaryVertices[^1].X, DxfSchema.Number(value));
				break;
			case Hatch hatch: ReadHatch(hatch, data); break;
			case KeptEntity kept:
				kept.Codes.AddRange(data.Where(p => p.Code < 1000 && p.Code is not (5 or 330 or 360 or 102 or 8 or 6 or 62 or 420 or 48 or 60 or 67) &&
					!(p.Code == 100 && p.Value.Trim() == "AcDbEntity") && DxfSchema.Find(kept.GetType(), p.Code) == null));
				break;
		}
	}

	private static void ReadHatch(Hatch hatch, Pairs data)
	{
		const double Radians = Math.PI / 180;
		int stage = 0; // 0 header, 1 boundary paths, 2 pattern
		Hatch.BoundaryPath.Polyline polyline = null;
		Hatch.BoundaryPath.Edge edge = null;
		HatchPattern.Line line = null;
		bool fitCountSeen = false;
		var normal = XYZ.AxisZ;
		foreach (var (code, text) in data)
		{
			double number = double.TryParse(text, System.Globalization.NumberStyles.Float, DxfSchema.Invariant, out var n) ? n : double.NaN;
			if (stage == 0)
			{
				switch (code)
				{
					case 30: hatch.Elevation = number; break;
					case 210 or 220 or 230: normal = Coordinate(normal, (code - 210) / 10, number); break;
					case 2: hatch.Pattern = new HatchPattern(text); break;
					case 70: hatch.IsSolid = number != 0; break;
					case 91: stage = 1; break;
				}
				continue;
			}
			if (stage == 1 && code == 75) stage = 2;
			if (stage == 1)
			{
				switch (code)
				{
					case 92:
						var path = new Hatch.BoundaryPath();
						hatch.Paths.Add(path);
						polyline = ((long)number & 2) != 0 ? new Hatch.BoundaryPath.Polyline() : null;
						if (polyline != null) path.Edges.Add(polyline);
						edge = null;
						continue;
					case 72 when polyline == null:
						edge = (long)number switch { 1 => new Hatch.BoundaryPath.Line(), 2 => new Hatch.BoundaryPath.Arc(), 3 => new Hatch.BoundaryPath.Ellipse(), 4 => new Hatch.BoundaryPath.Spline(), _ => throw new FormatException("unknown HATCH edge type " + text) };
						hatch.Paths[^1].Edges.Add(edge);
						fitCountSeen = false;
						continue;
				}
				if (polyline != null)
				{
					if (code == 73) polyline.IsClosed = number != 0;
					else if (code == 10) polyline.Vertices.Add(new XYZ(number, 0, 0));
					else if (code is 20 or 42 && polyline.Vertices.Count > 0) polyline.Vertices[^1] = Coordinate(polyline.Vertices[^1], code == 20 ? 1 : 2, number);
					continue;
				}
				switch (edge)
				{
					case Hatch.BoundaryPath.Line l:
						if (code == 10) l.Start = new XY(number, l.Start.Y); else if (code == 20) l.Start = new XY(l.Start.X, number);
						else if (code == 11) l.End = new XY(number, l.End.Y); else if (code == 21) l.End = new XY(l.End.X, number);
						break;
					case Hatch.BoundaryPath.Arc a:
						if (code == 10) a.Center = new XY(number, a.Center.Y); else if (code == 20) a.Center = new XY(a.Center.X, number);
						else if (code == 40) a.Radius = number; else if (code == 50) a.StartAngle = number * Radians;
						else if (code == 51) a.EndAngle = number * Radians; else if (code == 73) a.IsCounterClockwise = number != 0;
						break;
					case Hatch.BoundaryPath.Ellipse e:
						if (code == 10) e.Center = new XY(number, e.Center.Y); else if (code == 20) e.Center = new XY(e.Center.X, number);
						else if (code == 11) e.MajorAxisEndPoint = new XY(number, e.MajorAxisEndPoint.Y); else if (code == 21) e.MajorAxisEndPoint = new XY(e.MajorAxisEndPoint.X, number);
						else if (code == 40) e.MinorToMajorRatio = number; else if (code == 50) e.StartAngle = number * Radians;
						else if (code == 51) e.EndAngle = number * Radians;
						break;
					case Hatch.BoundaryPath.Spline s:
						if (code == 94) s.Degree = (int)number; else if (code == 40) s.Knots.Add(number); else if (code == 42) s.Weights.Add(number);
						else if (code == 10) s.ControlPoints.Add(new XY(number, 0)); else if (code == 20 && s.ControlPoints.Count > 0) s.ControlPoints[^1] = new XY(s.ControlPoints[^1].X, number);
						else if (code == 97 && !fitCountSeen) fitCountSeen = true;
						else if (code == 11) s.FitPoints.Add(new XY(number, 0)); else if (code == 21 && s.FitPoints.Count > 0) s.FitPoints[^1] = new XY(s.FitPoints[^1].X, number);
						break;
				}
				continue;
			}
			// After the boundary, only the pattern angle, scale and line definitions are read.
			// Seed points and gradient data are dropped, while ACadSharp's Hatch keeps both.
			switch (code)
			{
				case 52: hatch.PatternAngle = number * Radians; break;
				case 41: hatch.PatternScale = number; break;
				case 53: hatch.Pattern.Lines.Add(line = new HatchPattern.Line { Angle = number * Radians }); break;
				case 43 when line != null: line.BasePoint = new XY(number, line.BasePoint.Y); break;
				case 44 when line != null: line.BasePoint = new XY(line.BasePoint.X, number); break;
				case 45 when line != null: line.Offset = new XY(number, line.Offset.Y); break;
				case 46 when line != null: line.Offset = new XY(line.Offset.X, number); break;
				case 49 when line != null: line.DashLengths.Add(number); break;
			}
		}
		hatch.Normal = normal;
	}

	private void ReadObjects()
	{
		while (Next() is { } item && item.Name != "ENDSEC")
		{
			var (kind, data) = item;
			Try(kind, () =>
			{
				ulong handle = data.Any(p => p.Code == 5) ? DxfSchema.Handle(Value(data, 5)) : 0;
				// Only these five object types are kept; layouts, XRecords and every other object
				// are dropped, unlike ACadSharp, which reads them into the document.
				switch (kind)
				{
					case "DICTIONARY":
						var entries = new List<(string, ulong)>();
						string key = null;
						foreach (var (code, value) in data)
							if (code == 3) key = value;
							else if (code is 350 or 360 && key != null) { entries.Add((key, DxfSchema.Handle(value))); key = null; }
						dictionaries[handle] = entries;
						break;
					case "GROUP":
						var group = new Group { Handle = handle };
						groups.Add((group, handle, data.Where(p => p.Code == 340).Select(p => DxfSchema.Handle(p.Value)).ToList()));
						break;
					case "MLINESTYLE":
						string name = Value(data, 2);
						if (!document.MLineStyles.TryGetValue(name, out var style)) { style = new MLineStyle(name) { Handle = handle }; document.MLineStyles.Add(style); }
						style.Elements.Clear();
						// Each MLINESTYLE element gets only its offset; element colours (62) and
						// linetypes (6) are ignored, unlike ACadSharp, which reads both.
						foreach (var (code, value) in data.Where(p => p.Code == 49)) style.Elements.Add(new MLineStyle.Element { Offset = DxfSchema.Number(value) });
						break;
					case "SORTENTSTABLE":
						int first = data.FindIndex(p => p.Code == 331);
						var owners = data.Take(first < 0 ? data.Count : first).Where(p => p.Code == 330).ToList();
						var keys = new List<(ulong, ulong)>();
						for (int i = Math.Max(first, 0); i + 1 < data.Count; i++)
							if (data[i].Code == 331 && data[i + 1].Code == 5) keys.Add((DxfSchema.Handle(data[i].Value), DxfSchema.Handle(data[i + 1].Value)));
						if (owners.Count > 0) sortTables.Add((DxfSchema.Handle(owners[^1].Value), keys));
						break;
					case "SPATIAL_FILTER":
						// Only the boundary points and the two transforms are read. The filter's
						// normal, origin and front and back clipping settings keep their defaults,
						// unlike ACadSharp, which reads them.
						var filter = new SpatialFilter { Handle = handle };
						foreach (var (code, value) in data)
							if (code == 10) filter.BoundaryPoints.Add(new XY(DxfSchema.Number(value), 0));
							else if (code == 20 && filter.BoundaryPoints.Count > 0) filter.BoundaryPoints[^1] = new XY(filter.BoundaryPoints[^1].X, DxfSchema.Number(value));
						var values = data.Where(p => p.Code == 40).Select(p => DxfSchema.Number(p.Value)).ToArray();
						if (values.Length == 24)
							foreach (var (matrix, offset) in new[] { (filter.InverseInsertTransform, 0), (filter.InsertTransform, 12) })
								for (int i = 0; i < 12; i++) typeof(CSMath.Matrix4).GetProperty($"M{i / 4}{i % 4}")!.SetValue(matrix, values[offset + i]);
						filters[handle] = filter;
						break;
				}
			});
		}
	}

	private void ReadDataStorage()
	{
		while (Next() is { } item && item.Name != "ENDSEC")
			if (item.Name == "ACDSRECORD")
				Try("ACDSRECORD", () => document.DataStorage.Add(DxfSchema.Handle(Value(item.Data, 320)),
					Convert.FromHexString(string.Concat(item.Data.Where(p => p.Code == 310).Select(p => p.Value.Trim())))));
	}

	/// <summary>Joins the references that name objects by handle once everything is read.</summary>
	private void Resolve()
	{
		var names = dictionaries.Values.SelectMany(e => e).GroupBy(e => e.Target).ToDictionary(g => g.Key, g => g.First().Name);
		foreach (var (group, handle, members) in groups)
		{
			group.Name = names.GetValueOrDefault(handle, string.Empty);
			group.Entities.AddRange(members.Select(h => byHandle.GetValueOrDefault(h)).OfType<Entity>());
			document.Groups.Add(group);
		}
		foreach (var (style, textStyle) in dimensionTextStyles)
			if (byHandle.GetValueOrDefault(textStyle) is TextStyle text) style.Style = text;
		foreach (var (block, keys) in sortTables)
		{
			if (byHandle.GetValueOrDefault(block) is not BlockRecord record) continue;
			var table = record.CreateSortEntitiesTable();
			foreach (var (entity, key) in keys)
				if (byHandle.GetValueOrDefault(entity) is Entity sorted) table.Add(sorted, key);
		}
		foreach (var (insert, dictionary) in extensionDictionaries)
		{
			ulong Lookup(ulong owner, string name) => dictionaries.GetValueOrDefault(owner)?.FirstOrDefault(e => e.Name == name).Target ?? 0;
			if (!filters.TryGetValue(Lookup(Lookup(dictionary, "ACAD_FILTER"), "SPATIAL"), out var filter)) continue;
			insert.SpatialFilter = filter;
			filter.Owner = insert;
			document.Register(filter);
		}
	}
}

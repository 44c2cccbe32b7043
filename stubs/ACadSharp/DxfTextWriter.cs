// Part of the stand-in for the ACadSharp library: writes a document as ASCII DXF group codes.
using System.Text;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.IO;

internal sealed class DxfTextWriter
{
	private readonly StringBuilder text = new();
	private readonly CadDocument document;
	private readonly List<(Insert Insert, ulong Dictionary)> clipped = new();
	private ulong next;

	private DxfTextWriter(CadDocument document) { this.document = document; next = document.NextFreeHandle; }

	/// <summary>
	/// This stub returns the whole DXF text as a string, while ACadSharp's DxfWriter writes to a
	/// stream or file.
	/// </summary>
	internal static string Write(CadDocument document)
	{
		var writer = new DxfTextWriter(document);
		writer.WriteDocument();
		return writer.text.ToString();
	}

	private void P(int code, object value)
	{
		string body = value switch
		{
			double d => d.ToString("R", DxfSchema.Invariant),
			bool b => b ? "1" : "0",
			Enum e => Convert.ToInt64(e, DxfSchema.Invariant).ToString(DxfSchema.Invariant),
			IFormattable f => f.ToString(null, DxfSchema.Invariant),
			_ => (value?.ToString() ?? string.Empty).Replace("\r\n", "\\P").Replace("\n", "\\P").Replace("\r", string.Empty),
		};
		text.Append(code.ToString(DxfSchema.Invariant).PadLeft(3)).Append('\n').Append(body).Append('\n');
	}

	private void H(int code, ulong handle) => P(code, handle.ToString("X"));
	private void Point(int code, XYZ p) { P(code, p.X); P(code + 10, p.Y); P(code + 20, p.Z); }
	private void Point(int code, XY p) { P(code, p.X); P(code + 10, p.Y); }
	private static double Degrees(double radians) => radians * 180 / Math.PI;

	private void Fields(object item)
	{
		foreach (var field in DxfSchema.For(item.GetType()))
			foreach (var (code, value) in DxfSchema.Encode(field, field.Property.GetValue(item))) P(code, value);
	}

	private void XData(CadObject item)
	{
		foreach (var (app, data) in item.ExtendedData)
		{
			P(1001, app);
			foreach (var record in data.Records) P(record.Code, record.Value);
		}
	}

	private void Section(string name, Action body) { P(0, "SECTION"); P(2, name); body(); P(0, "ENDSEC"); }

	/// <summary>
	/// This stub writes no CLASSES section, and its header holds only the five variables below,
	/// while ACadSharp's DxfWriter also writes CLASSES and a much fuller HEADER.
	/// </summary>
	private void WriteDocument()
	{
		var header = document.Header;
		Section("HEADER", () =>
		{
			P(9, "$ACADVER"); P(1, header.Version.ToString());
			P(9, "$LTSCALE"); P(40, header.LinetypeScale);
			P(9, "$CELTSCALE"); P(40, header.CurrentEntityLinetypeScale);
			P(9, "$DIMSTYLE"); P(2, header.CurrentDimensionStyleName);
			P(9, "$CMLSTYLE"); P(2, header.CurrentMLineStyleName);
		});
		Section("TABLES", WriteTables);
		Section("BLOCKS", () =>
		{
			foreach (var record in document.BlockRecords)
			{
				P(0, "BLOCK"); H(5, record.BlockEntity.Handle); H(330, record.Handle); P(100, "AcDbEntity"); P(8, "0"); P(100, "AcDbBlockBegin");
				P(2, record.Name); P(70, record.Flags); Point(10, record.BlockEntity.BasePoint); P(3, record.Name); P(1, record.BlockEntity.XrefPath);
				if (record != document.ModelSpace) foreach (var entity in record.Entities) WriteEntity(entity);
				P(0, "ENDBLK"); H(5, next++); H(330, record.Handle); P(100, "AcDbEntity"); P(8, "0"); P(100, "AcDbBlockEnd");
			}
		});
		Section("ENTITIES", () => { foreach (var entity in document.Entities) WriteEntity(entity); });
		Section("OBJECTS", WriteObjects);
		if (document.DataStorage.Records.Count > 0)
			Section("ACDSDATA", () =>
			{
				foreach (var (handle, data) in document.DataStorage.Records)
				{
					P(0, "ACDSRECORD"); H(320, handle);
					foreach (var (code, value) in DxfSchema.Encode(new DxfField(310, null, false), data)) P(code, value);
				}
			});
		P(0, "EOF");
	}

	private void Table<T>(string name, IEnumerable<T> entries, Func<T, int> flags, Action<T> body) where T : TableEntry
	{
		P(0, "TABLE"); P(2, name); H(5, next++); P(70, entries.Count());
		foreach (var entry in entries)
		{
			P(0, name); H(entry is DimensionStyle ? 105 : 5, entry.Handle); P(100, "AcDbSymbolTableRecord"); P(2, entry.Name); P(70, flags(entry));
			body(entry);
			XData(entry);
		}
		P(0, "ENDTAB");
	}

	/// <summary>
	/// This stub writes only six tables; ACadSharp's writer also writes tables such as VPORT, VIEW
	/// and UCS for the document.
	/// </summary>
	private void WriteTables()
	{
		// Every linetype is written with an empty description and no dash elements, whatever it
		// holds, unlike ACadSharp, which writes each linetype's description and segments.
		Table("LTYPE", document.LineTypes, _ => 0, _ => { P(3, string.Empty); P(72, 65); P(73, 0); P(40, 0.0); });
		Table("LAYER", document.Layers, l => (l.IsFrozen ? 1 : 0) | (l.IsLocked ? 4 : 0), l =>
		{
			// A true colour has no index of its own: 62 carries white beside it, negative only when the layer is off.
			short index = l.Color.IsTrueColor ? (short)7 : l.Color.Index;
			P(62, l.IsOff ? -Math.Abs((int)index) : index);
			if (l.Color.IsTrueColor) P(420, l.Color.TrueColor);
			P(6, l.LineType?.Name ?? "Continuous"); P(290, l.IsPlottable); P(370, l.LineWeight);
		});
		Table("STYLE", document.TextStyles, _ => 0, Fields);
		var apps = new SortedSet<string>(StringComparer.OrdinalIgnoreCase) { "ACAD" };
		foreach (var item in document.Objects) apps.UnionWith(item.ExtendedData.Keys);
		P(0, "TABLE"); P(2, "APPID"); H(5, next++); P(70, apps.Count);
		foreach (var app in apps) { P(0, "APPID"); H(5, next++); P(100, "AcDbSymbolTableRecord"); P(2, app); P(70, 0); }
		P(0, "ENDTAB");
		Table("DIMSTYLE", document.DimensionStyles, _ => 0, d => { Fields(d); if (d.Style != null) H(340, d.Style.Handle); });
		Table("BLOCK_RECORD", document.BlockRecords, _ => 0, _ => { });
	}

	private void WriteEntity(Entity entity)
	{
		P(0, entity.ObjectName); H(5, entity.Handle);
		if (entity.Owner != null) H(330, entity.Owner.Handle);
		if (entity is Insert { SpatialFilter: not null } clip)
		{
			var dictionary = next++;
			clipped.Add((clip, dictionary));
			P(102, "{ACAD_XDICTIONARY"); H(360, dictionary); P(102, "}");
		}
		P(100, "AcDbEntity"); P(8, entity.Layer?.Name ?? "0");
		if (entity.LineType != null && !entity.LineType.Name.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)) P(6, entity.LineType.Name);
		if (entity.Color.IsTrueColor) P(420, entity.Color.TrueColor); else P(62, entity.Color.Index);
		if (entity.LinetypeScale != 1) P(48, entity.LinetypeScale);
		if (entity.IsInvisible) P(60, 1);
		Fields(entity);
		switch (entity)
		{
			case Dimension dimension: P(70, DxfSchema.DimensionTypes[dimension.GetType()]); break;
			case LwPolyline lw:
				P(90, lw.Vertices.Count); P(70, lw.IsClosed ? 1 : 0);
				foreach (var v in lw.Vertices) { Point(10, v.Location); P(40, v.StartWidth); P(41, v.EndWidth); P(42, v.Bulge); }
				break;
			case Polyline polyline: P(66, 1); Point(10, new XYZ(0, 0, polyline.Elevation)); break;
			case Spline spline:
				P(72, spline.Knots.Count); P(73, spline.ControlPoints.Count); P(74, spline.FitPoints.Count);
				foreach (var k in spline.Knots) P(40, k);
				foreach (var w in spline.Weights) P(41, w);
				foreach (var c in spline.ControlPoints) Point(10, c);
				foreach (var f in spline.FitPoints) Point(11, f);
				break;
			case Insert insert when insert.Attributes.Count > 0: P(66, 1); break;
			case MLine mline:
				P(71, mline.IsClosed ? 3 : 1); P(72, mline.Vertices.Count);
				P(73, mline.Vertices.Select(v => v.Segments.Count).DefaultIfEmpty(0).Max());
				if (mline.Vertices.Count > 0) Point(10, mline.Vertices[0].Position);
				foreach (var v in mline.Vertices)
				{
					Point(11, v.Position); Point(13, v.Miter);
					foreach (var segment in v.Segments)
					{
						P(74, segment.Parameters.Count); foreach (var p in segment.Parameters) P(41, p);
						P(75, 0);
					}
				}
				break;
			case Hatch hatch: WriteHatch(hatch); break;
			case KeptEntity kept: foreach (var (code, value) in kept.Codes) P(code, value); break;
			case Wipeout wipeout:
				P(71, wipeout.ClipBoundaryVertices.Count == 2 ? 1 : 2); P(91, wipeout.ClipBoundaryVertices.Count);
				foreach (var v in wipeout.ClipBoundaryVertices) Point(14, v);
				break;
		}
		XData(entity);
		switch (entity)
		{
			case Polyline polyline:
				foreach (var v in polyline.Vertices)
				{
					P(0, "VERTEX"); H(5, next++); H(330, entity.Handle); P(100, "AcDbEntity"); P(8, entity.Layer?.Name ?? "0");
					Point(10, v.Location); P(42, v.Bulge);
				}
				Seqend(entity);
				break;
			case Insert insert when insert.Attributes.Count > 0:
				foreach (var attribute in insert.Attributes) WriteEntity(attribute);
				Seqend(entity);
				break;
		}
	}

	private void Seqend(Entity owner) { P(0, "SEQEND"); H(5, next++); H(330, owner.Handle); P(100, "AcDbEntity"); P(8, owner.Layer?.Name ?? "0"); }

	private void WriteHatch(Hatch hatch)
	{
		Point(10, new XYZ(0, 0, hatch.Elevation)); Point(210, hatch.Normal);
		P(2, hatch.Pattern?.Name ?? "SOLID"); P(70, hatch.IsSolid); P(71, 0); P(91, hatch.Paths.Count);
		foreach (var path in hatch.Paths)
		{
			if (path.Edges.Count == 1 && path.Edges[0] is Hatch.BoundaryPath.Polyline polyline)
			{
				bool bulges = polyline.Vertices.Any(v => v.Z != 0);
				P(92, 2); P(72, bulges); P(73, polyline.IsClosed); P(93, polyline.Vertices.Count);
				foreach (var v in polyline.Vertices) { P(10, v.X); P(20, v.Y); if (bulges) P(42, v.Z); }
			}
			else
			{
				P(92, 1); P(93, path.Edges.Count);
				foreach (var edge in path.Edges)
					switch (edge)
					{
						case Hatch.BoundaryPath.Line line: P(72, 1); Point(10, line.Start); Point(11, line.End); break;
						case Hatch.BoundaryPath.Arc arc:
							P(72, 2); Point(10, arc.Center); P(40, arc.Radius); P(50, Degrees(arc.StartAngle)); P(51, Degrees(arc.EndAngle)); P(73, arc.IsCounterClockwise);
							break;
						case Hatch.BoundaryPath.Ellipse ellipse:
							P(72, 3); Point(10, ellipse.Center); Point(11, ellipse.MajorAxisEndPoint); P(40, ellipse.MinorToMajorRatio);
							P(50, Degrees(ellipse.StartAngle)); P(51, Degrees(ellipse.EndAngle));
							break;
						case Hatch.BoundaryPath.Spline spline:
							P(72, 4); P(94, spline.Degree); P(73, spline.Weights.Count > 0); P(74, 0); P(95, spline.Knots.Count); P(96, spline.ControlPoints.Count);
							foreach (var k in spline.Knots) P(40, k);
							for (int i = 0; i < spline.ControlPoints.Count; i++) { Point(10, spline.ControlPoints[i]); if (i < spline.Weights.Count) P(42, spline.Weights[i]); }
							P(97, spline.FitPoints.Count);
							foreach (var f in spline.FitPoints) Point(11, f);
							break;
					}
			}
			P(97, 0);
		}
		P(75, 0); P(76, 1);
		if (!hatch.IsSolid)
		{
			var lines = hatch.Pattern?.Lines ?? new();
			P(52, Degrees(hatch.PatternAngle)); P(41, hatch.PatternScale); P(77, 0); P(78, lines.Count);
			foreach (var line in lines)
			{
				P(53, Degrees(line.Angle)); P(43, line.BasePoint.X); P(44, line.BasePoint.Y); P(45, line.Offset.X); P(46, line.Offset.Y);
				P(79, line.DashLengths.Count); foreach (var d in line.DashLengths) P(49, d);
			}
		}
		P(98, 0);
	}

	private void Dictionary(ulong handle, ulong owner, IEnumerable<(string Name, ulong Target)> entries)
	{
		P(0, "DICTIONARY"); H(5, handle); H(330, owner); P(100, "AcDbDictionary"); P(281, 1);
		foreach (var (name, target) in entries) { P(3, name); H(350, target); }
	}

	private void WriteObjects()
	{
		ulong root = next++, groups = next++, styles = next++;
		Dictionary(root, 0, new[] { ("ACAD_GROUP", groups), ("ACAD_MLINESTYLE", styles) });
		int anonymous = 0;
		Dictionary(groups, root, document.Groups.Select(g => (string.IsNullOrEmpty(g.Name) ? "*A" + ++anonymous : g.Name, g.Handle)));
		foreach (var group in document.Groups)
		{
			P(0, "GROUP"); H(5, group.Handle); H(330, groups); P(100, "AcDbGroup"); P(300, string.Empty); P(70, string.IsNullOrEmpty(group.Name)); P(71, 1);
			foreach (var member in group.Entities) H(340, member.Handle);
		}
		Dictionary(styles, root, document.MLineStyles.Select(s => (s.Name, s.Handle)));
		foreach (var style in document.MLineStyles)
		{
			P(0, "MLINESTYLE"); H(5, style.Handle); H(330, styles); P(100, "AcDbMlineStyle"); P(2, style.Name); P(70, 0); P(3, string.Empty);
			P(62, 256); P(51, 90.0); P(52, 90.0); P(71, style.Elements.Count);
			foreach (var element in style.Elements) { P(49, element.Offset); P(62, 256); P(6, "BYLAYER"); }
		}
		foreach (var record in document.BlockRecords.Where(b => b.SortEntitiesTable != null))
		{
			P(0, "SORTENTSTABLE"); H(5, record.SortEntitiesTable.Handle); H(330, record.Handle); P(100, "AcDbSortentsTable"); H(330, record.Handle);
			foreach (var sorter in record.SortEntitiesTable.Entries) { H(331, sorter.Entity.Handle); H(5, sorter.SortHandle); }
		}
		foreach (var (insert, dictionary) in clipped)
		{
			var filter = insert.SpatialFilter;
			ulong filters = next++;
			Dictionary(dictionary, insert.Handle, new[] { ("ACAD_FILTER", filters) });
			Dictionary(filters, dictionary, new[] { ("SPATIAL", filter.Handle) });
			P(0, "SPATIAL_FILTER"); H(5, filter.Handle); H(330, filters); P(100, "AcDbFilter"); P(100, "AcDbSpatialFilter");
			P(70, filter.BoundaryPoints.Count); foreach (var p in filter.BoundaryPoints) Point(10, p);
			Point(210, XYZ.AxisZ); Point(11, XYZ.Zero); P(71, 1); P(72, 0); P(73, 0);
			foreach (var matrix in new[] { filter.InverseInsertTransform, filter.InsertTransform })
				foreach (var value in new[] { matrix.M00, matrix.M01, matrix.M02, matrix.M03, matrix.M10, matrix.M11, matrix.M12, matrix.M13, matrix.M20, matrix.M21, matrix.M22, matrix.M23 })
					P(40, value);
		}
	}
}

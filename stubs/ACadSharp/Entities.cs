// Part of the stand-in for the ACadSharp library: the entities.
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities;

/// <summary>
/// This stub's Entity has no transparency, line weight or material, all of which ACadSharp's Entity
/// carries alongside layer, colour and linetype.
/// </summary>
public abstract class Entity : CadObject
{
	public Layer Layer { get; set; } = new("0");
	public Color Color { get; set; } = Color.ByLayer;
	public LineType LineType { get; set; } = new("ByLayer");
	public double LinetypeScale { get; set; } = 1;
	public bool IsInvisible { get; set; }

	/// <summary>Joins the layer, linetype and styles that the entity names to the document's tables.</summary>
	internal virtual void JoinDocument(CadDocument document)
	{
		Layer = document.Join(document.Layers, Layer ?? new Layer("0"));
		LineType = document.Join(document.LineTypes, LineType ?? new LineType("ByLayer"));
	}
}

public class Line : Entity
{
	public override string ObjectName => "LINE";
	public XYZ StartPoint { get; set; }
	public XYZ EndPoint { get; set; }
	public XYZ Normal { get; set; } = XYZ.AxisZ;
	public double Thickness { get; set; }
}

public class Point : Entity
{
	public override string ObjectName => "POINT";
	public XYZ Location { get; set; }
	public XYZ Normal { get; set; } = XYZ.AxisZ;
	public double Thickness { get; set; }
}

public class Circle : Entity
{
	public override string ObjectName => "CIRCLE";
	public XYZ Center { get; set; }
	public double Radius { get; set; } = 1;
	public XYZ Normal { get; set; } = XYZ.AxisZ;
	public double Thickness { get; set; }
}

public class Arc : Circle
{
	public override string ObjectName => "ARC";
	/// <summary>Radians.</summary>
	public double StartAngle { get; set; }
	public double EndAngle { get; set; } = Math.PI;
}

public class Ellipse : Entity
{
	public override string ObjectName => "ELLIPSE";
	public XYZ Center { get; set; }
	public XYZ MajorAxisEndPoint { get; set; } = new(1, 0, 0);
	public double RadiusRatio { get; set; } = 1;
	public double StartParameter { get; set; }
	public double EndParameter { get; set; } = Math.PI * 2;
	public XYZ Normal { get; set; } = XYZ.AxisZ;
}

public class LwPolyline : Entity
{
	public class Vertex
	{
		public XY Location { get; set; }
		public double Bulge { get; set; }
		public double StartWidth { get; set; }
		public double EndWidth { get; set; }
	}
	public override string ObjectName => "LWPOLYLINE";
	public List<Vertex> Vertices { get; } = new();
	public double ConstantWidth { get; set; }
	public double Elevation { get; set; }
	public bool IsClosed { get; set; }
	public XYZ Normal { get; set; } = XYZ.AxisZ;
	public double Thickness { get; set; }
}

/// <summary>A vertex of a POLYLINE; flag 1 of the polyline marks it closed, 8 a 3D polyline.</summary>
public class Vertex
{
	/// <summary>
	/// This Vertex is a plain object with no handle, layer or owner, unlike ACadSharp, where
	/// polyline vertices are entities of their own; the writer in this stub hands out their handles
	/// only while writing.
	/// </summary>
	public XYZ Location { get; set; }
	public double Bulge { get; set; }
}

public abstract class Polyline : Entity
{
	public override string ObjectName => "POLYLINE";
	public List<Vertex> Vertices { get; } = new();
	public short Flags { get; set; }
	public bool IsClosed => (Flags & 1) != 0;
	public double Elevation { get; set; }
	public XYZ Normal { get; set; } = XYZ.AxisZ;
}

public class Polyline2D : Polyline { }

public class Polyline3D : Polyline { public Polyline3D() { Flags = 8; } }

[Flags] public enum SplineFlags1 : short { MethodFitPoints = 1, UseKnotParameter = 4 }
public enum KnotParametrization : short { Chord = 0 }

public class Spline : Entity
{
	public override string ObjectName => "SPLINE";
	public int Degree { get; set; } = 3;
	public short Flags { get; set; }
	public SplineFlags1 Flags1 { get; set; }
	public KnotParametrization KnotParametrization { get; set; }
	public List<XYZ> ControlPoints { get; private set; } = new();
	public List<double> Weights { get; private set; } = new();
	public List<double> Knots { get; private set; } = new();
	public List<XYZ> FitPoints { get; private set; } = new();
	public XYZ StartTangent { get; set; }
	public XYZ EndTangent { get; set; }
	public XYZ Normal { get; set; } = XYZ.AxisZ;

	public override CadObject Clone()
	{
		var copy = (Spline)base.Clone();
		copy.ControlPoints = new(ControlPoints); copy.Weights = new(Weights); copy.Knots = new(Knots); copy.FitPoints = new(FitPoints);
		return copy;
	}

	/// <summary>
	/// Interpolates the fit points, parametrized by chord length, with a clamped cubic through every
	/// fit point, its end tangents given by StartTangent and EndTangent (or taken from the end chords
	/// when they are zero). The first and last control points are the end fit points. False when
	/// there are fewer than two distinct fit points, the degree is not 3, the system is singular, or
	/// more than <paramref name="maxControlPoints"/> control points would be needed.
	/// </summary>
	public bool UpdateFromFitPoints(int maxControlPoints)
	{
		var q = FitPoints;
		int n = q.Count - 1;
		if (n < 1 || Degree != 3 || n + 3 > maxControlPoints) return false;
		var chords = new double[n + 1];
		for (int i = 1; i <= n; i++)
			chords[i] = chords[i - 1] + (q[i] - q[i - 1]).GetLength();
		double total = chords[n];
		if (!(total > 0)) return false;
		var u = chords.Select(c => c / total).ToArray();
		var knots = new List<double> { 0, 0, 0, 0 };
		for (int i = 1; i < n; i++) knots.Add(u[i]);
		knots.AddRange(new double[] { 1, 1, 1, 1 });
		XYZ Direction(XYZ tangent, XYZ chord) { var t = tangent.GetLength() > 1e-15 ? tangent : chord; double l = t.GetLength(); return l > 1e-15 ? t * (total / l) : t; }
		var d0 = Direction(StartTangent, q[1] - q[0]);
		var dn = Direction(EndTangent, q[n] - q[n - 1]);
		int count = n + 3;
		var p = new XYZ[count];
		p[0] = q[0]; p[count - 1] = q[n];
		p[1] = q[0] + d0 * (knots[4] / 3);
		p[count - 2] = q[n] - dn * ((1 - knots[count - 1]) / 3);
		int unknowns = count - 4;
		if (unknowns > 0)
		{
			// Rows interpolate the interior fit points; columns are the control points 2..count-3.
			var a = new double[unknowns, unknowns];
			var rhs = new XYZ[unknowns];
			for (int k = 0; k < unknowns; k++)
			{
				var basis = Basis(knots, count, u[k + 1]);
				var r = q[k + 1];
				for (int j = 0; j < count; j++)
				{
					if (j >= 2 && j < count - 2) a[k, j - 2] = basis[j];
					else r -= p[j] * basis[j];
				}
				rhs[k] = r;
			}
			if (!Solve(a, rhs)) return false;
			for (int k = 0; k < unknowns; k++) p[k + 2] = rhs[k];
		}
		ControlPoints.Clear(); ControlPoints.AddRange(p);
		Knots.Clear(); Knots.AddRange(knots);
		Weights.Clear(); Weights.AddRange(Enumerable.Repeat(1.0, count));
		return true;
	}

	private static double[] Basis(List<double> knots, int count, double t)
	{
		var n = new double[knots.Count - 1];
		for (int i = 0; i < n.Length; i++) n[i] = knots[i] <= t && t < knots[i + 1] ? 1 : 0;
		if (t >= knots[^1]) n[count - 1] = 1;
		for (int k = 1; k <= 3; k++)
			for (int i = 0; i + k < n.Length; i++)
			{
				double left = knots[i + k] - knots[i], right = knots[i + k + 1] - knots[i + 1];
				n[i] = (left > 0 ? (t - knots[i]) / left * n[i] : 0) + (right > 0 ? (knots[i + k + 1] - t) / right * n[i + 1] : 0);
			}
		return n;
	}

	private static bool Solve(double[,] a, XYZ[] b)
	{
		int size = b.Length;
		for (int col = 0; col < size; col++)
		{
			int pivot = col;
			for (int r = col + 1; r < size; r++) if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
			if (Math.Abs(a[pivot, col]) < 1e-14) return false;
			for (int c = 0; c < size; c++) (a[col, c], a[pivot, c]) = (a[pivot, c], a[col, c]);
			(b[col], b[pivot]) = (b[pivot], b[col]);
			for (int r = 0; r < size; r++)
			{
				if (r == col) continue;
				double f = a[r, col] / a[col, col];
				if (f == 0) continue;
				for (int c = col; c < size; c++) a[r, c] -= f * a[col, c];
				b[r] -= b[col] * f;
			}
		}
		for (int r = 0; r < size; r++) b[r] = b[r] * (1 / a[r, r]);
		return true;
	}
}

public class TextEntity : Entity
{
	public override string ObjectName => "TEXT";
	public string Value { get; set; } = string.Empty;
	public XYZ InsertPoint { get; set; }
	public XYZ AlignmentPoint { get; set; }
	public double Height { get; set; } = 1;
	/// <summary>Radians.</summary>
	public double Rotation { get; set; }
	public double WidthFactor { get; set; } = 1;
	public double ObliqueAngle { get; set; }
	public TextStyle Style { get; set; } = new("Standard");
	public XYZ Normal { get; set; } = XYZ.AxisZ;
	public double Thickness { get; set; }
	internal override void JoinDocument(CadDocument document) { base.JoinDocument(document); Style = document.Join(document.TextStyles, Style); }
}

public class AttributeDefinition : TextEntity
{
	public override string ObjectName => "ATTDEF";
	public string Tag { get; set; } = string.Empty;
}

public class AttributeEntity : TextEntity
{
	public override string ObjectName => "ATTRIB";
	public string Tag { get; set; } = string.Empty;
}

public class MText : Entity
{
	public override string ObjectName => "MTEXT";
	/// <summary>The text with its line breaks written as \P.</summary>
	public string Value { get; set; } = string.Empty;
	public XYZ InsertPoint { get; set; }
	public double Height { get; set; } = 1;
	public double RectangleWidth { get; set; }
	public double Rotation { get; set; }
	public TextStyle Style { get; set; } = new("Standard");
	public XYZ Normal { get; set; } = XYZ.AxisZ;
	internal override void JoinDocument(CadDocument document) { base.JoinDocument(document); Style = document.Join(document.TextStyles, Style); }
}

public class Insert : Entity
{
	public override string ObjectName => "INSERT";
	public BlockRecord Block { get; set; }
	public XYZ InsertPoint { get; set; }
	public double XScale { get; set; } = 1;
	public double YScale { get; set; } = 1;
	public double ZScale { get; set; } = 1;
	public double Rotation { get; set; }
	public XYZ Normal { get; set; } = XYZ.AxisZ;
	public ushort ColumnCount { get; set; } = 1;
	public ushort RowCount { get; set; } = 1;
	public double ColumnSpacing { get; set; }
	public double RowSpacing { get; set; }
	public List<AttributeEntity> Attributes { get; } = new();
	/// <summary>The XCLIP boundary (the ACAD_FILTER/SPATIAL filter of the insert), or null.</summary>
	public SpatialFilter SpatialFilter { get; set; }
	internal override void JoinDocument(CadDocument document)
	{
		base.JoinDocument(document);
		if (Block != null) Block = document.Join(document.BlockRecords, Block);
		foreach (var attribute in Attributes) { attribute.Owner = this; document.Register(attribute); }
		if (SpatialFilter != null) { SpatialFilter.Owner = this; document.Register(SpatialFilter); }
	}
}

public class MLine : Entity
{
	public class Vertex
	{
		public class Segment { public List<double> Parameters { get; } = new(); }
		public XYZ Position { get; set; }
		public XYZ Miter { get; set; }
		public List<Segment> Segments { get; } = new();
	}
	public override string ObjectName => "MLINE";
	public MLineStyle Style { get; set; }
	public double ScaleFactor { get; set; } = 1;
	public bool IsClosed { get; set; }
	public List<Vertex> Vertices { get; } = new();
	public XYZ Normal { get; set; } = XYZ.AxisZ;
	internal override void JoinDocument(CadDocument document)
	{
		base.JoinDocument(document);
		var styles = document.MLineStyles;
		if (styles == null) return;
		if (Style == null) Style = styles.TryGetValue("Standard", out var standard) ? standard : null;
		else if (styles.TryGetValue(Style.Name, out var known)) Style = known;
		else styles.Add(Style);
	}
}

public class HatchPattern
{
	public class Line
	{
		/// <summary>Radians.</summary>
		public double Angle { get; set; }
		public XY BasePoint { get; set; }
		public XY Offset { get; set; }
		public List<double> DashLengths { get; } = new();
	}
	public HatchPattern(string name) { Name = name; }
	public string Name { get; set; }
	public List<Line> Lines { get; } = new();
	public static HatchPattern Solid => new("SOLID");
}

public class Hatch : Entity
{
	public class BoundaryPath
	{
		public abstract class Edge { }
		public class Line : Edge { public XY Start { get; set; } public XY End { get; set; } }
		public class Arc : Edge { public XY Center { get; set; } public double Radius { get; set; } public double StartAngle { get; set; } public double EndAngle { get; set; } public bool IsCounterClockwise { get; set; } = true; }
		public class Ellipse : Edge { public XY Center { get; set; } public XY MajorAxisEndPoint { get; set; } public double MinorToMajorRatio { get; set; } = 1; public double StartAngle { get; set; } public double EndAngle { get; set; } = Math.PI * 2; }
		public class Spline : Edge { public int Degree { get; set; } = 3; public List<XY> ControlPoints { get; } = new(); public List<double> Weights { get; } = new(); public List<double> Knots { get; } = new(); public List<XY> FitPoints { get; } = new(); }
		/// <summary>A polyline boundary; each vertex's Z carries the bulge of the segment that starts there.</summary>
		public class Polyline : Edge { public bool IsClosed { get; set; } public List<XYZ> Vertices { get; } = new(); }
		public BoundaryPath() { }
		public BoundaryPath(IEnumerable<Edge> edges) { Edges.AddRange(edges); }
		public List<Edge> Edges { get; } = new();
	}
	public override string ObjectName => "HATCH";
	public List<BoundaryPath> Paths { get; } = new();
	public bool IsSolid { get; set; }
	public HatchPattern Pattern { get; set; } = HatchPattern.Solid;
	public double PatternScale { get; set; } = 1;
	/// <summary>Radians.</summary>
	public double PatternAngle { get; set; }
	public double Elevation { get; set; }
	public XYZ Normal { get; set; } = XYZ.AxisZ;
}

public class Solid : Entity
{
	public override string ObjectName => "SOLID";
	public XYZ FirstCorner { get; set; }
	public XYZ SecondCorner { get; set; }
	public XYZ ThirdCorner { get; set; }
	public XYZ FourthCorner { get; set; }
	public XYZ Normal { get; set; } = XYZ.AxisZ;
	public double Thickness { get; set; }
}

public class Face3D : Entity
{
	public override string ObjectName => "3DFACE";
	public XYZ FirstCorner { get; set; }
	public XYZ SecondCorner { get; set; }
	public XYZ ThirdCorner { get; set; }
	public XYZ FourthCorner { get; set; }
	public short Flags { get; set; }
}

public class Ray : Entity
{
	public override string ObjectName => "RAY";
	public XYZ StartPoint { get; set; }
	public XYZ Direction { get; set; } = new(1, 0, 0);
}

public class Wipeout : Entity
{
	public override string ObjectName => "WIPEOUT";
	public XYZ InsertPoint { get; set; }
	/// <summary>One pixel along the image's U and V directions.</summary>
	public XYZ UVector { get; set; } = new(1, 0, 0);
	public XYZ VVector { get; set; } = new(0, 1, 0);
	/// <summary>The image size in pixels.</summary>
	public XY Size { get; set; } = new(1, 1);
	public bool ClippingState { get; set; }
	public byte ClipMode { get; set; }
	/// <summary>Pixel coordinates; two points are opposite corners of a rectangle.</summary>
	public List<XY> ClipBoundaryVertices { get; } = new();
}

public class Region : Entity
{
	public override string ObjectName => "REGION";
	public byte[] AcisData { get; set; }
}

public enum OleObjectType : short { Embedded = 2 }

public class Ole2Frame : Entity
{
	public override string ObjectName => "OLE2FRAME";
	public short Version { get; set; } = 2;
	public string SourceApplication { get; set; } = string.Empty;
	public XYZ UpperLeftCorner { get; set; }
	public XYZ LowerRightCorner { get; set; }
	public OleObjectType OleObjectType { get; set; } = OleObjectType.Embedded;
	public bool IsPaperSpace { get; set; }
	public byte[] BinaryData { get; set; }
}

public class Viewport : Entity
{
	public override string ObjectName => "VIEWPORT";
	public XYZ Center { get; set; }
	public double Width { get; set; }
	public double Height { get; set; }
	public short Id { get; set; }
	public XY ViewCenter { get; set; }
	public XYZ ViewDirection { get; set; } = XYZ.AxisZ;
	public XYZ ViewTarget { get; set; }
	public double ViewHeight { get; set; }
	/// <summary>Radians.</summary>
	public double TwistAngle { get; set; }
}

public abstract class Dimension : Entity
{
	public override string ObjectName => "DIMENSION";
	public XYZ DefinitionPoint { get; set; }
	public XYZ TextMiddlePoint { get; set; }
	public XYZ Normal { get; set; } = XYZ.AxisZ;
	/// <summary>The text override; null for the measured value, a space to suppress it.</summary>
	public string Text { get; set; }
	public DimensionStyle Style { get; set; } = new("Standard");
	/// <summary>Radians.</summary>
	public double TextRotation { get; set; }
	/// <summary>The measured value computed from the definition points.</summary>
	public abstract double Measurement { get; }
	internal override void JoinDocument(CadDocument document) { base.JoinDocument(document); Style = document.Join(document.DimensionStyles, Style); }
}

public class DimensionAligned : Dimension
{
	public XYZ FirstPoint { get; set; }
	public XYZ SecondPoint { get; set; }
	public override double Measurement => (SecondPoint - FirstPoint).GetLength();
}

public class DimensionLinear : DimensionAligned
{
	/// <summary>Radians.</summary>
	public double Rotation { get; set; }
	/// <summary>The extension points' distance along the rotation direction.</summary>
	public override double Measurement => Math.Abs((SecondPoint.X - FirstPoint.X) * Math.Cos(Rotation) + (SecondPoint.Y - FirstPoint.Y) * Math.Sin(Rotation));
}

public class DimensionRadius : Dimension
{
	/// <summary>The centre; DefinitionPoint is the point on the curve.</summary>
	public XYZ AngleVertex { get; set; }
	public override double Measurement => (DefinitionPoint - AngleVertex).GetLength();
}

public class DimensionDiameter : Dimension
{
	/// <summary>The point opposite DefinitionPoint on the curve.</summary>
	public XYZ AngleVertex { get; set; }
	public override double Measurement => (DefinitionPoint - AngleVertex).GetLength();
}

public class DimensionAngular2Line : Dimension
{
	/// <summary>The first line runs FirstPoint to SecondPoint, the second AngleVertex to DefinitionPoint.</summary>
	public XYZ FirstPoint { get; set; }
	public XYZ SecondPoint { get; set; }
	public XYZ AngleVertex { get; set; }
	public XYZ DimensionArc { get; set; }
	/// <summary>The angle between the two lines, in radians.</summary>
	public override double Measurement
	{
		get
		{
			var a = SecondPoint - FirstPoint; var b = DefinitionPoint - AngleVertex;
			double angle = Math.Abs(Math.Atan2(b.Y, b.X) - Math.Atan2(a.Y, a.X)) % (2 * Math.PI);
			return angle > Math.PI ? 2 * Math.PI - angle : angle;
		}
	}
}

/// <summary>A kind with no model here: its own group codes are kept as they came and written back.</summary>
public abstract class KeptEntity : Entity
{
	internal List<(int Code, string Value)> Codes { get; } = new();
}

/// <summary>
/// This stub holds XLINE, LEADER and MULTILEADER only as raw group codes, while ACadSharp models
/// them with typed members, such as the XLine's first point and direction and a leader's list of
/// vertices.
/// </summary>
public class XLine : KeptEntity { public override string ObjectName => "XLINE"; }
public class Trace : KeptEntity { public override string ObjectName => "TRACE"; }
public class RasterImage : KeptEntity { public override string ObjectName => "IMAGE"; }
public class Leader : KeptEntity { public override string ObjectName => "LEADER"; }
public class MultiLeader : KeptEntity { public override string ObjectName => "MULTILEADER"; }
public class Body : KeptEntity { public override string ObjectName => "BODY"; }
public class Solid3D : KeptEntity { public override string ObjectName => "3DSOLID"; }

/// <summary>A DIMENSION type with no model here: its style is read, its other group codes are kept.</summary>
public abstract class KeptDimension : KeptEntity
{
	/// <summary>
	/// The ordinate and three-point angular dimensions derive from this class, so in this stub they
	/// hold only a style and raw group codes, unlike ACadSharp, whose ordinate and three-point
	/// angular dimensions model their definition points.
	/// </summary>
	public override string ObjectName => "DIMENSION";
	public DimensionStyle Style { get; set; } = new("Standard");
	internal override void JoinDocument(CadDocument document) { base.JoinDocument(document); Style = document.Join(document.DimensionStyles, Style); }
}

/// <summary>DIMENSION type 5.</summary>
public class DimensionAngular3Point : KeptDimension { }
/// <summary>DIMENSION type 6.</summary>
public class DimensionOrdinate : KeptDimension { }

// Part of the stand-in for the ACadSharp library: which DXF group code carries which property.
using System.Globalization;
using System.Reflection;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.IO;

/// <summary>A property carried by a group code; a point also takes the codes 10 and 20 above it.</summary>
internal sealed record DxfField(int Code, PropertyInfo Property, bool Degrees);

internal static class DxfSchema
{
	internal static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
	private static readonly string[] Text = { "10 InsertPoint", "11 AlignmentPoint", "40 Height", "1 Value", "50 Rotation deg", "41 WidthFactor", "51 ObliqueAngle deg", "7 Style", "39 Thickness", "210 Normal" };
	private static readonly string[] Dimension = { "3 Style", "1 Text", "11 TextMiddlePoint", "53 TextRotation deg", "210 Normal" };
	private static readonly string[] Aligned = { "10 DefinitionPoint", "13 FirstPoint", "14 SecondPoint" };
	private static readonly string[] Corners = { "10 FirstCorner", "11 SecondCorner", "12 ThirdCorner", "13 FourthCorner" };

	/// <summary>
	/// Angular three-point and ordinate dimensions map only their style code here, so their
	/// definition points are neither read nor written, unlike ACadSharp, which maps them.
	/// </summary>
	private static readonly Dictionary<Type, DxfField[]> Fields = new()
	{
		[typeof(Line)] = Of<Line>("10 StartPoint", "11 EndPoint", "39 Thickness", "210 Normal"),
		[typeof(Point)] = Of<Point>("10 Location", "39 Thickness", "210 Normal"),
		[typeof(Circle)] = Of<Circle>("10 Center", "40 Radius", "39 Thickness", "210 Normal"),
		[typeof(Arc)] = Of<Arc>("10 Center", "40 Radius", "50 StartAngle deg", "51 EndAngle deg", "39 Thickness", "210 Normal"),
		[typeof(Ellipse)] = Of<Ellipse>("10 Center", "11 MajorAxisEndPoint", "40 RadiusRatio", "41 StartParameter", "42 EndParameter", "210 Normal"),
		[typeof(LwPolyline)] = Of<LwPolyline>("43 ConstantWidth", "38 Elevation", "39 Thickness", "210 Normal"),
		[typeof(Polyline2D)] = Of<Polyline2D>("70 Flags", "210 Normal"),
		[typeof(Polyline3D)] = Of<Polyline3D>("70 Flags", "210 Normal"),
		[typeof(Spline)] = Of<Spline>("70 Flags", "71 Degree", "12 StartTangent", "13 EndTangent", "210 Normal"),
		[typeof(TextEntity)] = Of<TextEntity>(Text),
		[typeof(AttributeDefinition)] = Of<AttributeDefinition>(Text.Append("2 Tag").ToArray()),
		[typeof(AttributeEntity)] = Of<AttributeEntity>(Text.Append("2 Tag").ToArray()),
		[typeof(MText)] = Of<MText>("10 InsertPoint", "40 Height", "41 RectangleWidth", "50 Rotation deg", "7 Style", "1 Value", "210 Normal"),
		[typeof(Insert)] = Of<Insert>("2 Block", "10 InsertPoint", "41 XScale", "42 YScale", "43 ZScale", "50 Rotation deg", "70 ColumnCount", "71 RowCount", "44 ColumnSpacing", "45 RowSpacing", "210 Normal"),
		[typeof(MLine)] = Of<MLine>("2 Style", "40 ScaleFactor", "210 Normal"),
		[typeof(Solid)] = Of<Solid>(Corners.Append("39 Thickness").Append("210 Normal").ToArray()),
		[typeof(Face3D)] = Of<Face3D>(Corners.Append("70 Flags").ToArray()),
		[typeof(Ray)] = Of<Ray>("10 StartPoint", "11 Direction"),
		[typeof(Wipeout)] = Of<Wipeout>("10 InsertPoint", "11 UVector", "12 VVector", "13 Size", "280 ClippingState", "290 ClipMode"),
		[typeof(Region)] = Of<Region>("310 AcisData"),
		[typeof(Ole2Frame)] = Of<Ole2Frame>("70 Version", "3 SourceApplication", "10 UpperLeftCorner", "11 LowerRightCorner", "71 OleObjectType", "72 IsPaperSpace", "310 BinaryData"),
		[typeof(Viewport)] = Of<Viewport>("10 Center", "40 Width", "41 Height", "69 Id", "12 ViewCenter", "16 ViewDirection", "17 ViewTarget", "45 ViewHeight", "51 TwistAngle deg"),
		[typeof(DimensionAligned)] = Of<DimensionAligned>(Dimension.Concat(Aligned).ToArray()),
		[typeof(DimensionLinear)] = Of<DimensionLinear>(Dimension.Concat(Aligned).Append("50 Rotation deg").ToArray()),
		[typeof(DimensionRadius)] = Of<DimensionRadius>(Dimension.Append("10 AngleVertex").Append("15 DefinitionPoint").ToArray()),
		[typeof(DimensionDiameter)] = Of<DimensionDiameter>(Dimension.Append("10 DefinitionPoint").Append("15 AngleVertex").ToArray()),
		[typeof(DimensionAngular2Line)] = Of<DimensionAngular2Line>(Dimension.Concat(Aligned).Append("15 AngleVertex").Append("16 DimensionArc").ToArray()),
		[typeof(DimensionAngular3Point)] = Of<DimensionAngular3Point>("3 Style"),
		[typeof(DimensionOrdinate)] = Of<DimensionOrdinate>("3 Style"),
		[typeof(TextStyle)] = Of<TextStyle>("40 Height", "41 Width", "3 Filename", "4 BigFontFilename"),
		[typeof(DimensionStyle)] = Of<DimensionStyle>("3 PostFix", "40 ScaleFactor", "41 ArrowSize", "42 ExtensionLineOffset", "44 ExtensionLineExtension",
			"46 DimensionLineExtension", "140 TextHeight", "144 LinearScaleFactor", "147 DimensionLineGap", "75 SuppressFirstExtensionLine",
			"76 SuppressSecondExtensionLine", "73 TextInsideHorizontal", "74 TextOutsideHorizontal", "77 TextVerticalAlignment", "179 AngularDecimalPlaces",
			"176 DimensionLineColor", "177 ExtensionLineColor", "178 TextColor", "271 DecimalPlaces", "275 AngularUnit", "281 SuppressFirstDimensionLine",
			"282 SuppressSecondDimensionLine"),
	};

	/// <summary>The DIMENSION type codes (group 70, low bits); types 5 and 6 are kept as they came.</summary>
	internal static readonly Dictionary<Type, int> DimensionTypes = new()
	{
		[typeof(DimensionLinear)] = 0, [typeof(DimensionAligned)] = 1, [typeof(DimensionAngular2Line)] = 2,
		[typeof(DimensionDiameter)] = 3, [typeof(DimensionRadius)] = 4, [typeof(DimensionAngular3Point)] = 5, [typeof(DimensionOrdinate)] = 6,
	};

	private static DxfField[] Of<T>(params string[] specs) => specs.Select(spec =>
	{
		var parts = spec.Split(' ');
		return new DxfField(int.Parse(parts[0], Invariant), typeof(T).GetProperty(parts[1]) ?? throw new MissingMemberException(typeof(T).Name, parts[1]), parts.Length > 2);
	}).ToArray();

	internal static DxfField[] For(Type type) => Fields.GetValueOrDefault(type) ?? Array.Empty<DxfField>();

	/// <summary>True for a property that names another object (a style, block or linetype) by its Name.</summary>
	internal static bool IsReference(Type type) => typeof(CadObject).IsAssignableFrom(type) && type.GetProperty("Name") != null;

	/// <summary>The group codes and texts that carry a property's value.</summary>
	internal static IEnumerable<(int Code, object Value)> Encode(DxfField field, object value)
	{
		switch (value)
		{
			case null: yield break;
			case XYZ p: yield return (field.Code, p.X); yield return (field.Code + 10, p.Y); yield return (field.Code + 20, p.Z); break;
			case XY p: yield return (field.Code, p.X); yield return (field.Code + 10, p.Y); break;
			case double d: yield return (field.Code, field.Degrees ? d * 180 / Math.PI : d); break;
			case Color c: yield return (field.Code, c.Index); break;
			case byte[] bytes:
				for (int i = 0; i < bytes.Length; i += 127) yield return (field.Code, Convert.ToHexString(bytes, i, Math.Min(127, bytes.Length - i)));
				break;
			default:
				yield return (field.Code, IsReference(value.GetType()) ? value.GetType().GetProperty("Name")!.GetValue(value) : value);
				break;
		}
	}

	/// <summary>Sets a property from one group code (for a point, one of its coordinates).</summary>
	internal static void Assign(object target, DxfField field, int code, string text)
	{
		var type = field.Property.PropertyType;
		var current = field.Property.GetValue(target);
		object value = current switch
		{
			XYZ p => (code - field.Code) switch { 0 => new XYZ(Number(text), p.Y, p.Z), 10 => new XYZ(p.X, Number(text), p.Z), _ => new XYZ(p.X, p.Y, Number(text)) },
			XY p => code == field.Code ? new XY(Number(text), p.Y) : new XY(p.X, Number(text)),
			_ when type == typeof(double) => field.Degrees ? Number(text) * Math.PI / 180 : Number(text),
			_ when type == typeof(string) => text,
			_ when type == typeof(bool) => Integer(text) != 0,
			_ when type == typeof(Color) => new Color((short)Integer(text)),
			_ when type == typeof(byte[]) => ((byte[])current ?? Array.Empty<byte>()).Concat(Convert.FromHexString(text.Trim())).ToArray(),
			_ when type.IsEnum => Enum.ToObject(type, Integer(text)),
			_ when IsReference(type) => Activator.CreateInstance(type, text),
			_ => Convert.ChangeType(Integer(text), type, Invariant),
		};
		field.Property.SetValue(target, value);
	}

	/// <summary>The field that a group code sets, with the codes 10 and 20 above a point's code.</summary>
	internal static DxfField Find(Type type, int code) => For(type).FirstOrDefault(f =>
		f.Code == code || (f.Property.PropertyType == typeof(XYZ) || f.Property.PropertyType == typeof(XY)) && code == f.Code + 10 ||
		f.Property.PropertyType == typeof(XYZ) && code == f.Code + 20);

	internal static double Number(string text) => double.Parse(text, NumberStyles.Float, Invariant);
	internal static long Integer(string text) => long.Parse(text.Trim(), NumberStyles.Integer, Invariant);
	internal static ulong Handle(string text) => ulong.Parse(text.Trim(), NumberStyles.HexNumber, Invariant);
}

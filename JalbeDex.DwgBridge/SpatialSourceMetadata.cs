/*
 * Records, for one CAD entity, the 3D coordinates, scalars and text metrics that a flat view would
 * lose, and packs them into a binary payload inside an NCadSource. For each entity type,
 * reflection builds a Plan once and caches it in Plans. The Plan lists which known point, scalar
 * and vertex-collection properties exist on that type. Requires walks the Plan to decide whether
 * the entity leaves the XY plane. Capture then writes marker fields, polyline widths, text metrics
 * and every readable point, scalar and 3D collection. Non-finite plan values throw
 * InvalidDataException rather than being dropped.
 */
using System;
using System.Reflection;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace JalbeDex.DwgBridge;

/// <summary>
/// Strict neutral descriptor for coordinates reachable from one CAD instance.
/// </summary>
internal static class SpatialSourceMetadata
{
	/// <summary>
	/// Name keeps the casing from the name lists, not the property's own casing, because the lookup
	/// ignores case.
	/// </summary>
	private sealed record Field(string Name, PropertyInfo Property);

	/// <summary>
	/// IsXy marks collections whose elements are 2D; both Requires and Capture skip them.
	/// </summary>
	private sealed record CollectionField(Field Field, bool IsXy);

	private sealed record Plan(Field[] Points, Field[] Scalars, CollectionField[] Collections);

	/// <summary>
	/// Keyed by the entity's runtime type; Capture fills it through GetOrAdd before the later
	/// indexer lookups read it.
	/// </summary>
	private static readonly ConcurrentDictionary<Type, Plan> Plans = new ConcurrentDictionary<Type, Plan>();

	private static readonly string[] PointNames = new string[28]
	{
		"StartPoint", "EndPoint", "Location", "Position", "InsertPoint", "InsertionPoint", "Center", "Normal", "UVector", "VVector",
		"FirstCorner", "SecondCorner", "ThirdCorner", "FourthCorner", "AlignmentPoint", "FirstAlignmentPoint", "SecondAlignmentPoint", "FirstPoint", "SecondPoint", "DefinitionPoint",
		"AngleVertex", "DimensionArc", "TextMiddlePoint", "MajorAxisEndPoint", "MinorAxisEndPoint", "StartTangent", "EndTangent", "Direction"
	};

	private static readonly string[] ScalarNames = new string[10] { "Elevation", "Thickness", "ZScale", "XScale", "YScale", "Rotation", "ColumnSpacing", "RowSpacing", "ColumnCount", "RowCount" };

	/// <summary>
	/// Returns null when no property matches and also when GetProperty throws, such as on an
	/// ambiguous case-insensitive match.
	/// </summary>
	private static PropertyInfo Property(Type type, string name)
	{
		try
		{
			return type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Output follows the order of names, and that order becomes the order of fields in the
	/// payload; names the type lacks are dropped.
	/// </summary>
	private static Field[] Fields(Type type, string[] names)
	{
		return (from x in names.Select((string name) => (Name: name, Property: Property(type, name))).Where(((string Name, PropertyInfo Property) x) => x.Property != null)
			select new Field(x.Name, x.Property)).ToArray();
	}

	/// <summary>
	/// A getter that throws counts as an absent value.
	/// </summary>
	private static object Get(Field field, object instance)
	{
		try
		{
			return field.Property.GetValue(instance);
		}
		catch
		{
			return null;
		}
	}

	private static Plan MakePlan(Type type)
	{
		List<CollectionField> list = new List<CollectionField>();
		foreach (Field item in Fields(type, new string[3] { "Vertices", "ControlPoints", "FitPoints" }))
		{
			// Searches the property type and its interfaces for IEnumerable<T> and takes T from
			// the first match; elementType stays null if there is none.
			Type elementType = (from t in item.Property.PropertyType.GetInterfaces().Append(item.Property.PropertyType)
				where t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>)
				select t).FirstOrDefault()?.GetGenericArguments()[0];
			PropertyInfo coordinate = elementType == null ? null : (Property(elementType, "Location") ?? Property(elementType, "Position") ?? Property(elementType, "Point"));
			// A collection counts as 2D when its elements are XY or when their Location, Position
			// or Point property (tried in that order) is XY.
			list.Add(new CollectionField(item, elementType == typeof(CSMath.XY) || coordinate?.PropertyType == typeof(CSMath.XY)));
		}
		return new Plan(Fields(type, PointNames), Fields(type, ScalarNames), list.ToArray());
	}

	/// <summary>
	/// Accepts only 3D values: an XYZ, or any object with readable X and Z members. Null and XY
	/// return false. A non-finite XYZ throws, so one bad point fails the whole capture instead of
	/// being skipped.
	/// </summary>
	private static bool Point(object value, string name, out CadVec3 result)
	{
		result = default(CadVec3);
		if (value == null)
		{
			return false;
		}
		if (value is CSMath.XYZ xyz)
		{
			result = new CadVec3(xyz.X, xyz.Y, xyz.Z);
			if (!CadCoordinateTransform.Finite(result))
			{
				throw new InvalidDataException("invalid spatial source " + name);
			}
			return true;
		}
		if (value is CSMath.XY)
		{
			return false;
		}
		if (CadAccess.TryGet(value, "X") == null || CadAccess.TryGet(value, "Z") == null)
		{
			return false;
		}
		result = EntityNormalizer.ReadRequiredCoordinate(value, "spatial source " + name);
		return true;
	}

	internal static NCadSource Capture(object entity)
	{
		// GetOrAdd must run here because the loops below index Plans directly.
		bool requires = Requires(entity, Plans.GetOrAdd(entity.GetType(), MakePlan));
		bool isText = entity is TextEntity or MText;
		bool isEllipse = entity is Ellipse;
		object[] vertices = entity.GetType().Name.Contains("Polyline", StringComparison.OrdinalIgnoreCase) ? CadAccess.Enumerate(CadAccess.TryGet(entity, "Vertices")).ToArray() : Array.Empty<object>();
		double constantWidth = CadAccess.Double(CadAccess.TryGet(entity, "ConstantWidth"), 0.0);
		// A positive ConstantWidth overrides per-vertex widths, so ConstantWidth 2 with three
		// vertices gives [2, 2, 2] for both arrays; missing widths read as 0.
		double[] startWidths = vertices.Select(v => constantWidth > 0.0 ? constantWidth : CadAccess.Double(CadAccess.TryGet(v, "StartWidth"), 0.0)).ToArray();
		double[] endWidths = vertices.Select(v => constantWidth > 0.0 ? constantWidth : CadAccess.Double(CadAccess.TryGet(v, "EndWidth"), 0.0)).ToArray();
		bool hasWidths = startWidths.Any(w => w != 0.0) || endWidths.Any(w => w != 0.0);
		// !(w >= 0) rejects negative widths and also NaN.
		if (startWidths.Concat(endWidths).Any(w => !double.IsFinite(w) || !(w >= 0.0)))
		{
			throw new InvalidDataException("Invalid original polyline width");
		}
		// Null means the entity needs no side record at all.
		if (!requires && !isText && !isEllipse && !hasWidths)
		{
			return null;
		}
		List<(string Name, byte Type, double[] Values)> fields = new List<(string, byte, double[])>();
		// Non-text entities get a Planar marker here; text records its planarity in Text.Planar
		// instead.
		if (!requires && !isText)
		{
			fields.Add(("JalbeDex.Planar", 1, new double[1] { 1.0 }));
		}
		if (isEllipse)
		{
			fields.Add(("JalbeDex.Ellipse", 1, new double[1] { 1.0 }));
		}
		if (hasWidths)
		{
			fields.Add(("Polyline.StartWidths", 1, startWidths));
			fields.Add(("Polyline.EndWidths", 1, endWidths));
		}
		if (isText)
		{
			// Non-finite text values fall back silently, unlike plan scalars, which throw.
			void Scalar(string name, object value, double fallback)
			{
				double number = CadAccess.Double(value, fallback);
				if (!double.IsFinite(number))
				{
					number = fallback;
				}
				fields.Add((name, 1, new double[1] { number }));
			}
			object style = CadAccess.TryGet(entity, "Style") ?? CadAccess.TryGet(entity, "TextStyle");
			double widthFactor = CadAccess.Double(CadAccess.TryGet(entity, "WidthFactor"), 1.0);
			// Zero, negative, NaN or infinite width factors become 1.
			if (!(widthFactor > 0.0) || !double.IsFinite(widthFactor))
			{
				widthFactor = 1.0;
			}
			double rotation = CadCoordinateTransform.WorldRotation(CadCoordinateTransform.Basis(entity), CadAccess.Double(CadAccess.TryGet(entity, "Rotation"), 0.0), out var width, out var height);
			Scalar("Text.Height", CadAccess.TryGet(entity, "Height"), 0.0);
			Scalar("Text.StyleHeight", CadAccess.TryGet(style, "Height"), 0.0);
			Scalar("Text.StyleWidth", CadAccess.TryGet(style, "Width"), 1.0);
			Scalar("Text.WidthFactor", widthFactor, 1.0);
			// Scales the factor by height over width, so factor 0.8 with height 2 and width 1
			// gives 1.6; a width of 1e-18 or less keeps the factor unchanged.
			Scalar("Text.EffectiveWidth", width > 1E-18 ? widthFactor * height / width : widthFactor, 1.0);
			Scalar("Text.Oblique", CadAccess.TryGet(entity, "ObliqueAngle") ?? CadAccess.TryGet(entity, "Oblique"), 0.0);
			Scalar("Text.LineSpacing", CadAccess.TryGet(entity, "LineSpacingFactor"), 1.0);
			Scalar("Text.Rotation", rotation, 0.0);
			Scalar("Text.Planar", requires ? 0 : 1, 0.0);
		}
		// Points that are 2D or absent are skipped; type code 3 marks XYZ triples.
		foreach (Field item in Plans[entity.GetType()].Points)
		{
			if (Point(Get(item, entity), item.Name, out var result))
			{
				fields.Add((item.Name, 3, new double[3] { result.X, result.Y, result.Z }));
			}
		}
		foreach (Field scalar in Plans[entity.GetType()].Scalars)
		{
			object value = Get(scalar, entity);
			if (value != null)
			{
				double number = CadAccess.Double(value, double.NaN);
				if (!double.IsFinite(number))
				{
					throw new InvalidDataException("nonfinite source " + scalar.Name);
				}
				fields.Add((scalar.Name, 1, new double[1] { number }));
			}
		}
		// Each element supplies Location, Position or Point, or else is used itself, which is the
		// same rule Requires follows.
		foreach (CollectionField collection in Plans[entity.GetType()].Collections)
		{
			if (collection.IsXy)
			{
				continue;
			}
			List<double> list = new List<double>();
			foreach (object element in CadAccess.Enumerate(Get(collection.Field, entity)))
			{
				object value = element is CSMath.XYZ ? element : (CadAccess.TryGet(element, "Location") ?? CadAccess.TryGet(element, "Position") ?? CadAccess.TryGet(element, "Point") ?? element);
				if (Point(value, collection.Field.Name, out var point))
				{
					list.Add(point.X);
					list.Add(point.Y);
					list.Add(point.Z);
					// 6,000,000 doubles equals 2,000,000 points, the same limit that Requires
					// enforces.
					if (list.Count > 6000000)
					{
						throw new InvalidDataException("source coordinate count exceeds bound");
					}
				}
			}
			if (list.Count > 0)
			{
				fields.Add((collection.Field.Name, 3, list.ToArray()));
			}
		}
		// Layout: a uint field count, then for each field a uint byte length, the UTF-8 name, a
		// type byte, a uint value count and the doubles, written little-endian by BinaryWriter.
		byte[] payload = ExtendedEntityNormalizer.Encode(delegate(BinaryWriter w)
		{
			w.Write((uint)fields.Count);
			foreach (var (name, type, values) in fields)
			{
				byte[] bytes = Encoding.UTF8.GetBytes(name);
				w.Write((uint)bytes.Length);
				w.Write(bytes);
				w.Write(type);
				w.Write((uint)values.Length);
				foreach (double value in values)
				{
					w.Write(value);
				}
			}
		});
		// The size cap is checked only after the whole payload has been encoded.
		if (payload.Length > 67108864)
		{
			throw new InvalidDataException("spatial source bytes exceed bound");
		}
		return new NCadSource(6, payload, 0u, 0u, null);
	}

	/// <summary>
	/// Returns true at the first out-of-plane sign: a point with nonzero Z, a Normal other than
	/// (0,0,1), ZScale not 1, nonzero Elevation or Thickness, or a nonzero Z in a 3D collection. It
	/// can throw on non-finite data even though its job is only to decide.
	/// </summary>
	private static bool Requires(object entity, Plan plan)
	{
		foreach (Field point in plan.Points)
		{
			// Normal is compared with unit Z, so (0,0,-1) counts as spatial even though its Z is
			// nonzero either way.
			if (Point(Get(point, entity), point.Name, out var result) && (point.Name != "Normal" ? result.Z != 0.0 : result.X != 0.0 || result.Y != 0.0 || result.Z != 1.0))
			{
				return true;
			}
		}
		foreach (Field scalar in plan.Scalars)
		{
			object value = Get(scalar, entity);
			if (value == null)
			{
				continue;
			}
			double number = CadAccess.Double(value, double.NaN);
			if (!double.IsFinite(number))
			{
				throw new InvalidDataException("nonfinite source " + scalar.Name);
			}
			bool spatial;
			// Other scalars, such as Rotation, are checked for finiteness but never make the
			// entity spatial.
			if (scalar.Name == "ZScale")
			{
				spatial = number != 1.0;
			}
			else
			{
				string name = scalar.Name;
				spatial = (name == "Elevation" || name == "Thickness") && number != 0.0;
			}
			if (spatial)
			{
				return true;
			}
		}
		foreach (CollectionField collection in plan.Collections)
		{
			if (collection.IsXy)
			{
				continue;
			}
			int pointCount = 0;
			foreach (object item in CadAccess.Enumerate(Get(collection.Field, entity)))
			{
				object value = item is CSMath.XYZ ? item : (CadAccess.TryGet(item, "Location") ?? CadAccess.TryGet(item, "Position") ?? CadAccess.TryGet(item, "Point") ?? item);
				if (Point(value, collection.Field.Name, out var point))
				{
					// Only points that Point accepts count toward the limit.
					if (++pointCount > 2000000)
					{
						throw new InvalidDataException("source coordinate count exceeds bound");
					}
					if (point.Z != 0.0)
					{
						return true;
					}
				}
			}
		}
		return false;
	}
}

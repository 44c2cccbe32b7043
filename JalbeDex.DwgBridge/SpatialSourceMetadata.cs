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
	private sealed record Field(string Name, PropertyInfo Property);

	private sealed record CollectionField(Field Field, bool IsXy);

	private sealed record Plan(Field[] Points, Field[] Scalars, CollectionField[] Collections);

	/// <summary>
	/// Plans are cached per runtime type so the reflection lookups run once per entity class.
	/// </summary>
	private static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, Plan> Plans = new System.Collections.Concurrent.ConcurrentDictionary<Type, Plan>();

	private static readonly string[] PointNames = new string[28]
	{
		"StartPoint", "EndPoint", "Location", "Position", "InsertPoint", "InsertionPoint", "Center", "Normal", "UVector", "VVector",
		"FirstCorner", "SecondCorner", "ThirdCorner", "FourthCorner", "AlignmentPoint", "FirstAlignmentPoint", "SecondAlignmentPoint", "FirstPoint", "SecondPoint", "DefinitionPoint",
		"AngleVertex", "DimensionArc", "TextMiddlePoint", "MajorAxisEndPoint", "MinorAxisEndPoint", "StartTangent", "EndTangent", "Direction"
	};

	private static readonly string[] ScalarNames = new string[10] { "Elevation", "Thickness", "ZScale", "XScale", "YScale", "Rotation", "ColumnSpacing", "RowSpacing", "ColumnCount", "RowCount" };

	private static PropertyInfo Property(Type type, string name)
	{
		try
		{
			// IgnoreCase allows a lookup to match more than one property, which throws
			// AmbiguousMatchException; the catch then treats the name as missing.
			return type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
		}
		catch
		{
			return null;
		}
	}

	private static Field[] Fields(Type type, string[] names)
	{
		return (from x in names.Select((string name) => (Name: name, Property: Property(type, name))).Where(((string Name, PropertyInfo Property) x) => x.Property != null)
			select new Field(x.Name, x.Property)).ToArray();
	}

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
			Type type2 = (from t in item.Property.PropertyType.GetInterfaces().Append(item.Property.PropertyType)
				where t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>)
				select t).FirstOrDefault()?.GetGenericArguments()[0];
			PropertyInfo propertyInfo = ((!(type2 != null)) ? null : (Property(type2, "Location") ?? Property(type2, "Position") ?? Property(type2, "Point")));
			// Collections whose elements, or whose element coordinates, are 2D XY values can never
			// carry Z, so both Requires and Capture skip them.
			list.Add(new CollectionField(item, type2 == typeof(CSMath.XY) || propertyInfo?.PropertyType == typeof(CSMath.XY)));
		}
		return new Plan(Fields(type, PointNames), Fields(type, ScalarNames), list.ToArray());
	}

	private static bool Point(object value, string name, out CadVec3 result)
	{
		result = default(CadVec3);
		if (value == null)
		{
			return false;
		}
		if (value is CSMath.XYZ xYZ)
		{
			result = new CadVec3(xYZ.X, xYZ.Y, xYZ.Z);
			if (!CadCoordinateTransform.Finite(result))
			{
				throw new InvalidDataException("invalid spatial source " + name);
			}
			return true;
		}
		// 2D XY values are treated as absent rather than as points with Z = 0.
		if (value is CSMath.XY)
		{
			return false;
		}
		// Only objects exposing both X and Z members are read as 3D coordinates; anything else is
		// ignored.
		if (CadAccess.TryGet(value, "X") == null || CadAccess.TryGet(value, "Z") == null)
		{
			return false;
		}
		result = EntityNormalizer.ReadRequiredCoordinate(value, "spatial source " + name);
		return true;
	}

	internal static NCadSource Capture(object entity)
	{
		// Requires also validates scalars and throws on non-finite values, so a malformed entity
		// fails here even when it would otherwise be skipped.
		bool requires = Requires(entity, Plans.GetOrAdd(entity.GetType(), MakePlan));
		bool flag = entity is TextEntity or MText;
		bool flag2 = entity is Ellipse;
		// Only types whose name contains "Polyline" are read for per-vertex widths; other entities
		// get empty width arrays.
		object[] array = (entity.GetType().Name.Contains("Polyline", StringComparison.OrdinalIgnoreCase) ? CadAccess.Enumerate(CadAccess.TryGet(entity, "Vertices")).ToArray() : Array.Empty<object>());
		double constantWidth = CadAccess.Double(CadAccess.TryGet(entity, "ConstantWidth"), 0.0);
		// A positive ConstantWidth overrides every per-vertex start and end width, so the two
		// arrays stay the same length as the vertex list.
		double[] array2 = array.Select((object v) => (constantWidth > 0.0) ? constantWidth : CadAccess.Double(CadAccess.TryGet(v, "StartWidth"), 0.0)).ToArray();
		double[] array3 = array.Select((object v) => (constantWidth > 0.0) ? constantWidth : CadAccess.Double(CadAccess.TryGet(v, "EndWidth"), 0.0)).ToArray();
		bool flag3 = array2.Any((double w) => w != 0.0) || array3.Any((double w) => w != 0.0);
		// Widths must be finite and non-negative; !(w >= 0) also rejects NaN.
		if (array2.Concat(array3).Any((double w) => !double.IsFinite(w) || !(w >= 0.0)))
		{
			throw new InvalidDataException("Invalid original polyline width");
		}
		// A planar entity with no text, no ellipse and no non-zero width produces no block, and
		// the caller receives null.
		if (!requires && !flag && !flag2 && !flag3)
		{
			return null;
		}
		List<(string Name, byte Type, double[] Values)> fields = new List<(string, byte, double[])>();
		// The Planar marker is written only for non-text entities; text records planarity as the
		// Text.Planar scalar instead.
		if (!requires && !flag)
		{
			fields.Add(("JalbeDex.Planar", 1, new double[1] { 1.0 }));
		}
		if (flag2)
		{
			fields.Add(("JalbeDex.Ellipse", 1, new double[1] { 1.0 }));
		}
		if (flag3)
		{
			fields.Add(("Polyline.StartWidths", 1, array2));
			fields.Add(("Polyline.EndWidths", 1, array3));
		}
		if (flag)
		{
			void Scalar(string name, object value, double fallback)
			{
				double num = CadAccess.Double(value, fallback);
				if (!double.IsFinite(num))
				{
					num = fallback;
				}
				fields.Add((name, 1, new double[1] { num }));
			}
			object obj = CadAccess.TryGet(entity, "Style") ?? CadAccess.TryGet(entity, "TextStyle");
			double num2 = CadAccess.Double(CadAccess.TryGet(entity, "WidthFactor"), 1.0);
			// A non-positive or non-finite width factor falls back to 1 so the derived effective
			// width stays finite.
			if (!(num2 > 0.0) || !double.IsFinite(num2))
			{
				num2 = 1.0;
			}
			double num3 = CadCoordinateTransform.WorldRotation(CadCoordinateTransform.Basis(entity), CadAccess.Double(CadAccess.TryGet(entity, "Rotation"), 0.0), out var width, out var height);
			Scalar("Text.Height", CadAccess.TryGet(entity, "Height"), 0.0);
			Scalar("Text.StyleHeight", CadAccess.TryGet(obj, "Height"), 0.0);
			Scalar("Text.StyleWidth", CadAccess.TryGet(obj, "Width"), 1.0);
			Scalar("Text.WidthFactor", num2, 1.0);
			// Effective width scales the factor by the basis aspect, e.g. factor 0.8 with height 2
			// and width 1 gives 1.6; a near-zero width keeps the plain factor.
			Scalar("Text.EffectiveWidth", (width > 1E-18) ? (num2 * height / width) : num2, 1.0);
			Scalar("Text.Oblique", CadAccess.TryGet(entity, "ObliqueAngle") ?? CadAccess.TryGet(entity, "Oblique"), 0.0);
			Scalar("Text.LineSpacing", CadAccess.TryGet(entity, "LineSpacingFactor"), 1.0);
			Scalar("Text.Rotation", num3, 0.0);
			Scalar("Text.Planar", requires ? 0 : 1, 0.0);
		}
		foreach (Field item in Plans[entity.GetType()].Points)
		{
			if (Point(Get(item, entity), item.Name, out var result))
			{
				fields.Add((item.Name, 3, new double[3] { result.X, result.Y, result.Z }));
			}
		}
		foreach (Field item2 in Plans[entity.GetType()].Scalars)
		{
			object obj2 = Get(item2, entity);
			if (obj2 != null)
			{
				double num4 = CadAccess.Double(obj2, double.NaN);
				if (!double.IsFinite(num4))
				{
					throw new InvalidDataException("nonfinite source " + item2.Name);
				}
				fields.Add((item2.Name, 1, new double[1] { num4 }));
			}
		}
		foreach (CollectionField item3 in Plans[entity.GetType()].Collections)
		{
			if (item3.IsXy)
			{
				continue;
			}
			List<double> list = new List<double>();
			foreach (object item4 in CadAccess.Enumerate(Get(item3.Field, entity)))
			{
				// Vertex objects expose their coordinate through Location, Position or Point; when
				// none of these exists, the item itself is tried as a point.
				object value = ((item4 is CSMath.XYZ) ? item4 : (CadAccess.TryGet(item4, "Location") ?? CadAccess.TryGet(item4, "Position") ?? CadAccess.TryGet(item4, "Point") ?? item4));
				if (Point(value, item3.Field.Name, out var result2))
				{
					list.Add(result2.X);
					list.Add(result2.Y);
					list.Add(result2.Z);
					// The list holds X, Y and Z per point, so 6,000,000 doubles are 2,000,000
					// points, the same bound Requires enforces.
					if (list.Count > 6000000)
					{
						throw new InvalidDataException("source coordinate count exceeds bound");
					}
				}
			}
			if (list.Count > 0)
			{
				fields.Add((item3.Field.Name, 3, list.ToArray()));
			}
		}
		// Layout: field count, then per field the UTF-8 name length and bytes, a type byte (1
		// scalar, 3 point triples), the value count and the doubles, all little-endian via
		// BinaryWriter.
		byte[] array4 = ExtendedEntityNormalizer.Encode(delegate(BinaryWriter w)
		{
			w.Write((uint)fields.Count);
			foreach (var (text, b, array5) in fields)
			{
				byte[] bytes = Encoding.UTF8.GetBytes(text);
				w.Write((uint)bytes.Length);
				w.Write(bytes);
				w.Write(b);
				w.Write((uint)array5.Length);
				double[] array6 = array5;
				foreach (double value2 in array6)
				{
					w.Write(value2);
				}
			}
		});
		// 67,108,864 bytes is 64 MiB, the upper bound on an encoded block.
		if (array4.Length > 67108864)
		{
			throw new InvalidDataException("spatial source bytes exceed bound");
		}
		return new NCadSource(6, array4, 0u, 0u, null);
	}

	private static bool Requires(object entity, Plan plan)
	{
		foreach (Field point in plan.Points)
		{
			// Normal counts as non-planar unless it is exactly (0,0,1); every other named point
			// counts only when its Z is non-zero, so a point at Z = 0 leaves the entity planar.
			if (Point(Get(point, entity), point.Name, out var result) && ((!(point.Name == "Normal")) ? (result.Z != 0.0) : (result.X != 0.0 || result.Y != 0.0 || result.Z != 1.0)))
			{
				return true;
			}
		}
		foreach (Field scalar in plan.Scalars)
		{
			object obj = Get(scalar, entity);
			if (obj == null)
			{
				continue;
			}
			double num = CadAccess.Double(obj, double.NaN);
			if (!double.IsFinite(num))
			{
				throw new InvalidDataException("nonfinite source " + scalar.Name);
			}
			bool num2;
			if (scalar.Name == "ZScale")
			{
				num2 = num != 1.0;
			}
			else
			{
				string name = scalar.Name;
				num2 = (name == "Elevation" || name == "Thickness") && num != 0.0;
			}
			if (num2)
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
			int num3 = 0;
			foreach (object item in CadAccess.Enumerate(Get(collection.Field, entity)))
			{
				object value = ((item is CSMath.XYZ) ? item : (CadAccess.TryGet(item, "Location") ?? CadAccess.TryGet(item, "Position") ?? CadAccess.TryGet(item, "Point") ?? item));
				if (Point(value, collection.Field.Name, out var result2))
				{
					// This caps the count at 2,000,000 points, which matches the 6,000,000-double
					// limit in Capture (three values per point).
					if (++num3 > 2000000)
					{
						throw new InvalidDataException("source coordinate count exceeds bound");
					}
					if (result2.Z != 0.0)
					{
						return true;
					}
				}
			}
		}
		return false;
	}
}

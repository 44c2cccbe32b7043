// Part of the stand-in for the ACadSharp library: non-graphical objects and XData.
using System.Collections;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Objects
{
	public class Group : CadObject
	{
		public override string ObjectName => "GROUP";
		public string Name { get; set; } = string.Empty;
		public List<Entity> Entities { get; } = new();
	}

	public class MLineStyle : CadObject
	{
		public class Element { public double Offset { get; set; } }
		public MLineStyle(string name) { Name = name; }
		public override string ObjectName => "MLINESTYLE";
		public string Name { get; set; }
		public List<Element> Elements { get; } = new();
		/// <summary>The Standard style: two elements offset by +0.5 and -0.5.</summary>
		public static MLineStyle Default
		{
			get
			{
				var style = new MLineStyle("Standard");
				style.Elements.Add(new Element { Offset = 0.5 });
				style.Elements.Add(new Element { Offset = -0.5 });
				return style;
			}
		}
	}

	/// <summary>The ACAD_MLINESTYLE dictionary.</summary>
	public class MLineStyleCollection : IEnumerable<MLineStyle>
	{
		private readonly Dictionary<string, MLineStyle> styles = new(StringComparer.OrdinalIgnoreCase);
		private readonly CadDocument document;
		internal MLineStyleCollection(CadDocument document) { this.document = document; }
		public MLineStyle this[string name] => styles.TryGetValue(name ?? string.Empty, out var style) ? style : throw new KeyNotFoundException(name);
		public bool ContainsKey(string name) => styles.ContainsKey(name ?? string.Empty);
		public bool TryGetValue(string name, out MLineStyle style) => styles.TryGetValue(name ?? string.Empty, out style);
		public void Add(MLineStyle style) { styles.Add(style.Name, style); document.Register(style); }
		public void Clear() => styles.Clear();
		/// <summary>Adds the Standard style when it is missing.</summary>
		public void CreateDefaults() { if (!ContainsKey("Standard")) Add(MLineStyle.Default); }
		public IEnumerator<MLineStyle> GetEnumerator() => styles.Values.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	/// <summary>The draw order of a block record's entities (SORTENTSTABLE).</summary>
	public class SortEntitiesTable : CadObject
	{
		public class Sorter
		{
			internal Sorter(Entity entity, ulong sortHandle) { Entity = entity; SortHandle = sortHandle; }
			public Entity Entity { get; }
			public ulong SortHandle { get; }
		}
		private readonly List<Sorter> _sorters = new();
		private readonly Dictionary<Entity, ulong> keys = new(ReferenceEqualityComparer.Instance);
		internal SortEntitiesTable(BlockRecord block) { Owner = block; }
		internal IEnumerable<Sorter> Entries => _sorters;
		public override string ObjectName => "SORTENTSTABLE";
		/// <summary>Gives an entity its sort key; an entity that has one keeps its first.</summary>
		public void Add(Entity entity, ulong sortHandle)
		{
			if (keys.TryAdd(entity, sortHandle)) _sorters.Add(new Sorter(entity, sortHandle));
		}
		/// <summary>The entity's sort key, or its own handle when it has none.</summary>
		public ulong GetSorterHandle(Entity entity) => keys.TryGetValue(entity, out var key) ? key : entity.Handle;
	}

	/// <summary>An INSERT's clip boundary (SPATIAL_FILTER), in the block's clip coordinates.</summary>
	public class SpatialFilter : CadObject
	{
		public override string ObjectName => "SPATIAL_FILTER";
		public List<XY> BoundaryPoints { get; } = new();
		public Matrix4 InsertTransform { get; set; } = new();
		public Matrix4 InverseInsertTransform { get; set; } = new();
	}
}

namespace ACadSharp.XData
{
	public class ExtendedDataRecord
	{
		public ExtendedDataRecord(int code, object value) { Code = code; Value = value; }
		public int Code { get; }
		public object Value { get; }
	}

	/// <summary>The XData records of one application.</summary>
	public class ExtendedData
	{
		public List<ExtendedDataRecord> Records { get; } = new();
	}
}

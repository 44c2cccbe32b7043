// Part of the stand-in for the ACadSharp library: the symbol tables and block records.
using System.Collections;
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.Objects;
using CSMath;

namespace ACadSharp.Tables.Collections
{
	/// <summary>A symbol table: entries unique by name, compared without regard to case.</summary>
	public class Table<T> : IEnumerable<T> where T : TableEntry
	{
		private readonly List<T> items = new();
		private readonly Dictionary<string, T> byName = new(StringComparer.OrdinalIgnoreCase);
		private readonly CadDocument document;
		internal Table(CadDocument document) { this.document = document; }
		public T this[string name] => byName.TryGetValue(name, out var entry) ? entry : throw new KeyNotFoundException(name);
		public bool TryGetValue(string name, out T entry) => byName.TryGetValue(name ?? string.Empty, out entry);
		public void Add(T entry)
		{
			if (!byName.TryAdd(entry.Name, entry)) throw new ArgumentException($"{entry.ObjectName} {entry.Name} already exists");
			items.Add(entry);
			document.Register(entry);
		}
		public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}

namespace ACadSharp.Tables
{
	public abstract class TableEntry : CadObject
	{
		protected TableEntry(string name) { Name = name; }
		public string Name { get; set; }
	}

	public class LineType : TableEntry
	{
		public LineType(string name) : base(name) { }
		public override string ObjectName => "LTYPE";
	}

	public class Layer : TableEntry
	{
		public Layer(string name) : base(name) { }
		public override string ObjectName => "LAYER";
		public Color Color { get; set; } = new(7);
		public LineType LineType { get; set; } = new("Continuous");
		public bool IsOff { get; set; }
		public bool IsFrozen { get; set; }
		public bool IsLocked { get; set; }
		/// <summary>Hundredths of a millimetre; -1 ByLayer, -2 ByBlock, -3 default.</summary>
		public short LineWeight { get; set; } = -3;
		public bool IsPlottable { get; set; } = true;
	}

	public class TextStyle : TableEntry
	{
		public TextStyle(string name) : base(name) { }
		public override string ObjectName => "STYLE";
		public string Filename { get; set; } = string.Empty;
		public string BigFontFilename { get; set; } = string.Empty;
		/// <summary>A fixed text height; 0 leaves the height to each text.</summary>
		public double Height { get; set; }
		public double Width { get; set; } = 1;
	}

	public class DimensionStyle : TableEntry
	{
		public DimensionStyle(string name) : base(name) { }
		public override string ObjectName => "DIMSTYLE";
		public string PostFix { get; set; } = string.Empty;
		public double ScaleFactor { get; set; } = 1;
		public double ArrowSize { get; set; } = 0.18;
		public double ExtensionLineOffset { get; set; } = 0.0625;
		public double ExtensionLineExtension { get; set; } = 0.18;
		public double DimensionLineExtension { get; set; }
		public double TextHeight { get; set; } = 0.18;
		public double LinearScaleFactor { get; set; } = 1;
		public double DimensionLineGap { get; set; } = 0.09;
		public bool SuppressFirstExtensionLine { get; set; }
		public bool SuppressSecondExtensionLine { get; set; }
		public bool TextInsideHorizontal { get; set; } = true;
		public bool TextOutsideHorizontal { get; set; } = true;
		public short TextVerticalAlignment { get; set; }
		public short AngularDecimalPlaces { get; set; }
		public Color DimensionLineColor { get; set; } = Color.ByBlock;
		public Color ExtensionLineColor { get; set; } = Color.ByBlock;
		public Color TextColor { get; set; } = Color.ByBlock;
		public short DecimalPlaces { get; set; } = 4;
		public short AngularUnit { get; set; }
		public bool SuppressFirstDimensionLine { get; set; }
		public bool SuppressSecondDimensionLine { get; set; }
		/// <summary>The text style of the dimension text.</summary>
		public TextStyle Style { get; set; } = new("Standard");
	}

	public class BlockRecord : TableEntry
	{
		public const string ModelSpaceName = "*Model_Space";
		public const string PaperSpaceName = "*Paper_Space";
		public BlockRecord(string name) : base(name) { BlockEntity = new Block(this); Entities = new EntityCollection(this); }
		public override string ObjectName => "BLOCK_RECORD";
		public static BlockRecord ModelSpace => new(ModelSpaceName);
		public static BlockRecord PaperSpace => new(PaperSpaceName);
		public Block BlockEntity { get; }
		/// <summary>Bit 4 an xref, 8 an overlay.</summary>
		public short Flags { get; set; }
		public EntityCollection Entities { get; }
		public SortEntitiesTable SortEntitiesTable { get; internal set; }

		public SortEntitiesTable CreateSortEntitiesTable()
		{
			SortEntitiesTable ??= new SortEntitiesTable(this);
			Document?.Register(SortEntitiesTable);
			return SortEntitiesTable;
		}

		/// <summary>Entities by sort key; one without a key sorts by its own handle, ties keep entity order.</summary>
		public IEnumerable<Entity> GetSortedEntities() =>
			SortEntitiesTable is { } table ? Entities.OrderBy(e => table.GetSorterHandle(e)) : Entities.OrderBy(e => e.Handle);
	}

	/// <summary>The entities of a block record; adding one sets its owner and, in a document, its handle.</summary>
	public class EntityCollection : IEnumerable<Entity>
	{
		private readonly List<Entity> items = new();
		private readonly BlockRecord owner;
		internal EntityCollection(BlockRecord owner) { this.owner = owner; }
		public int Count => items.Count;
		public void Add(Entity entity)
		{
			items.Add(entity);
			entity.Owner = owner;
			owner.Document?.Register(entity);
		}
		public bool Remove(Entity entity)
		{
			if (!items.Remove(entity)) return false;
			entity.Owner = null;
			return true;
		}
		public IEnumerator<Entity> GetEnumerator() => items.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}

namespace ACadSharp.Blocks
{
	/// <summary>The BLOCK entity of a block record: its base point and, for an xref, its path.</summary>
	public class Block : CadObject
	{
		internal Block(ACadSharp.Tables.BlockRecord record) { Owner = record; }
		public override string ObjectName => "BLOCK";
		public XYZ BasePoint { get; set; }
		public string XrefPath { get; set; } = string.Empty;
	}
}

// Part of the stand-in for the ACadSharp library: documents, objects, colours and collections.
using System.Collections;
using ACadSharp.Entities;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using ACadSharp.XData;

namespace ACadSharp;

public enum ACadVersion { AC1009, AC1012, AC1014, AC1015, AC1018, AC1021, AC1024, AC1027, AC1032 }

public abstract class CadObject
{
	public ulong Handle { get; internal set; }
	public CadObject Owner { get; internal set; }
	public CadDocument Document { get; internal set; }
	/// <summary>Application name to its XData records.</summary>
	public Dictionary<string, ExtendedData> ExtendedData { get; private set; } = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>The DXF name of the object.</summary>
	public abstract string ObjectName { get; }

	/// <summary>A detached copy: no handle, owner or document.</summary>
	public virtual CadObject Clone()
	{
		var copy = (CadObject)MemberwiseClone();
		copy.Handle = 0; copy.Owner = null; copy.Document = null;
		copy.ExtendedData = new(ExtendedData, StringComparer.OrdinalIgnoreCase);
		return copy;
	}
}

/// <summary>An ACI index (0 ByBlock, 1-255, 256 ByLayer) or a true colour.</summary>
public readonly struct Color
{
	private readonly int rgb;
	public short Index { get; }
	public bool IsTrueColor => rgb >= 0 && Index < 0;
	public Color(short index) { Index = index; rgb = -1; }
	private Color(int trueColor, bool _) { Index = -1; rgb = trueColor & 0xffffff; }
	public static Color ByLayer => new(256);
	public static Color ByBlock => new(0);
	public static Color FromTrueColor(int rgb) => new(rgb, true);
	public bool IsByLayer => Index == 256;
	/// <summary>The true colour as 0xRRGGBB, or -1 for an ACI colour.</summary>
	public int TrueColor => IsTrueColor ? rgb : -1;
	private int Rgb => IsTrueColor ? rgb : Palette[Index is > 0 and < 256 ? Index : 7];
	public byte R => (byte)(Rgb >> 16);
	public byte G => (byte)(Rgb >> 8);
	public byte B => (byte)Rgb;

	private static readonly int[] Palette = BuildPalette();
	/// <summary>
	/// The ACI palette: 1-9 named colours, 10-249 in 24 hues of 10 shades (even shades full, odd
	/// shades half saturated, darker in pairs), 250-255 greys.
	/// </summary>
	private static int[] BuildPalette()
	{
		var p = new int[256];
		int[] named = { 0, 0xff0000, 0xffff00, 0x00ff00, 0x00ffff, 0x0000ff, 0xff00ff, 0xffffff, 0x808080, 0xc0c0c0 };
		Array.Copy(named, p, named.Length);
		double[] value = { 1.0, 0.8, 0.6, 0.5, 0.3 };
		for (int i = 10; i < 250; i++)
		{
			double hue = (i - 10) / 10 * 15.0, v = value[(i % 10) / 2], s = i % 2 == 0 ? 1.0 : 0.5;
			double c = v * s, x = c * (1 - Math.Abs(hue / 60 % 2 - 1)), m = v - c;
			(double r, double g, double b) = (hue / 60) switch { < 1 => (c, x, 0.0), < 2 => (x, c, 0.0), < 3 => (0.0, c, x), < 4 => (0.0, x, c), < 5 => (x, 0.0, c), _ => (c, 0.0, x) };
			p[i] = ((int)Math.Round((r + m) * 255) << 16) | ((int)Math.Round((g + m) * 255) << 8) | (int)Math.Round((b + m) * 255);
		}
		for (int i = 250; i < 256; i++) { int g = 51 + (i - 250) * 204 / 5; p[i] = (g << 16) | (g << 8) | g; }
		return p;
	}
}

public class CadHeader
{
	private readonly CadDocument document;
	internal CadHeader(CadDocument document) { this.document = document; }
	public ACadVersion Version { get; set; } = ACadVersion.AC1032;
	public double LinetypeScale { get; set; } = 1;
	public double CurrentEntityLinetypeScale { get; set; } = 1;
	public string CurrentDimensionStyleName { get; set; } = "Standard";
	public string CurrentMLineStyleName { get; set; } = "Standard";
	/// <summary>The MLINE style named by CurrentMLineStyleName; KeyNotFoundException when it is missing.</summary>
	public MLineStyle CurrentMLineStyle => document.MLineStyles?[CurrentMLineStyleName] ?? throw new KeyNotFoundException(CurrentMLineStyleName);
}

/// <summary>Binary data (ACDSDATA records) keyed by the handle of the entity it belongs to.</summary>
public class DataStorage
{
	internal readonly Dictionary<ulong, byte[]> Records = new();
	public bool TryGetDataByHandle(ulong handle, out byte[] data) => Records.TryGetValue(handle, out data);
	public void Add(ulong handle, byte[] data) => Records[handle] = data;
}

public class CadDocument
{
	private ulong nextHandle = 1;
	private readonly Dictionary<ulong, CadObject> objects = new();
	public CadHeader Header { get; }
	public Table<Layer> Layers { get; }
	public Table<LineType> LineTypes { get; }
	public Table<TextStyle> TextStyles { get; }
	public Table<DimensionStyle> DimensionStyles { get; }
	public Table<BlockRecord> BlockRecords { get; }
	public MLineStyleCollection MLineStyles { get; private set; }
	public ObjectCollection<Group> Groups { get; }
	public DataStorage DataStorage { get; } = new();

	public CadDocument() : this(true) { }

	/// <summary>A document with no entries when <paramref name="defaults"/> is false; readers fill it, then add the defaults that the file lacked.</summary>
	internal CadDocument(bool defaults)
	{
		Header = new CadHeader(this);
		LineTypes = new Table<LineType>(this); Layers = new Table<Layer>(this); TextStyles = new Table<TextStyle>(this);
		DimensionStyles = new Table<DimensionStyle>(this); BlockRecords = new Table<BlockRecord>(this);
		Groups = new ObjectCollection<Group>(this);
		MLineStyles = new MLineStyleCollection(this);
		if (defaults) AddMissingDefaults();
	}

	internal void AddMissingDefaults()
	{
		foreach (var name in new[] { "ByBlock", "ByLayer", "Continuous" }) Join(LineTypes, new LineType(name));
		Join(Layers, new Layer("0"));
		Join(TextStyles, new TextStyle("Standard"));
		Join(DimensionStyles, new DimensionStyle("Standard"));
		Join(BlockRecords, BlockRecord.ModelSpace);
		Join(BlockRecords, BlockRecord.PaperSpace);
		MLineStyles.CreateDefaults();
	}

	/// <summary>Handles up to <paramref name="last"/> are left to the file being read.</summary>
	internal void ReserveHandles(ulong last) => nextHandle = Math.Max(nextHandle, last + 1);
	internal ulong NextFreeHandle => nextHandle;

	public BlockRecord ModelSpace => BlockRecords.TryGetValue(BlockRecord.ModelSpaceName, out var b) ? b : null;
	public BlockRecord PaperSpace => BlockRecords.TryGetValue(BlockRecord.PaperSpaceName, out var b) ? b : null;
	/// <summary>The model space's entities.</summary>
	public EntityCollection Entities => ModelSpace.Entities;

	/// <summary>Creates the object dictionaries that are missing; a new MLINE style dictionary holds Standard.</summary>
	public void UpdateCollections(bool createDictionaries, bool updateReferences)
	{
		if (createDictionaries && MLineStyles == null) { MLineStyles = new MLineStyleCollection(this); MLineStyles.CreateDefaults(); }
	}

	internal IEnumerable<CadObject> Objects => objects.Values;

	/// <summary>
	/// Adds an object to the document: it keeps its handle when that is free, else gets a new one;
	/// an entity's layer, linetype and styles are joined to the document's tables by name.
	/// </summary>
	internal void Register(CadObject item)
	{
		if (item.Document == this && objects.TryGetValue(item.Handle, out var known) && ReferenceEquals(known, item)) return;
		if (item.Handle == 0 || objects.ContainsKey(item.Handle)) item.Handle = nextHandle;
		objects[item.Handle] = item;
		nextHandle = Math.Max(nextHandle, item.Handle + 1);
		item.Document = this;
		switch (item)
		{
			case Entity entity: entity.JoinDocument(this); break;
			case BlockRecord record:
				Register(record.BlockEntity);
				foreach (var entity in record.Entities) Register(entity);
				break;
			case Layer layer: layer.LineType = Join(LineTypes, layer.LineType); break;
			case DimensionStyle style: style.Style = Join(TextStyles, style.Style); break;
		}
	}

	internal T Join<T>(Table<T> table, T entry) where T : TableEntry
	{
		if (entry == null) return null;
		if (table.TryGetValue(entry.Name, out var existing)) return existing;
		table.Add(entry);
		return entry;
	}
}

/// <summary>Objects owned by a document, such as its GROUPs.</summary>
public class ObjectCollection<T> : IEnumerable<T> where T : CadObject
{
	private readonly List<T> items = new();
	private readonly CadDocument document;
	internal ObjectCollection(CadDocument document) { this.document = document; }
	public void Add(T item) { items.Add(item); document.Register(item); }
	public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
